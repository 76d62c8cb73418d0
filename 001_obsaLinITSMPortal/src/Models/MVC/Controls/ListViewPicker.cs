using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;

namespace obsaLin.ITSMPortal.Models.MVC.Controls
{
    /// <summary>
    /// Renders the ListViewPicker view and binds it through the listViewPicker Knockout binding.
    /// </summary>
    public class ListViewPicker : PortalControl
    {
        public string CollectionName { get; set; }

        public string KOContext { get; set; }

        public override string ToHtmlString()
        {
            var tag = this.RenderView();

            tag.TagRenderMode = TagRenderMode.Normal;
            // KOContext is called as a function, so it must name an observable; "vm" and "Items"
            // give "collection: vm().Items".
            tag.MergeAttribute("data-bind", String.Format("listViewPicker: {{ collection: {0}().{1} }}", KOContext, CollectionName));

            return ToMarkup(tag);
        }
    }
}
