/*
 * Factory that creates portal controls bound to one HtmlHelper and returns each inside its
 * builder. Binding the helper here is what lets a control reach the view context later, when it
 * renders.
 */
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace obsaLin.ITSMPortal.Models.MVC.Controls
{
    public class PortalControlsManager
    {
        private HtmlHelper htmlHelper;

        public PortalControlsManager(HtmlHelper htmlHelper)
        {
            this.htmlHelper = htmlHelper;
        }

        public FormFieldControlBuilder FormFieldControl(string propertyName, EMOPropertyTypeEnum contolType, bool isReadOnly = false)
        {
            // The FormFieldControl constructor turns the enum value into its name, and that name
            // selects the partial view.
            var control = new FormFieldControl(propertyName, contolType, isReadOnly) { HtmlHelper = htmlHelper };
            return new FormFieldControlBuilder(control);
        }

        public ListViewPickerBuilder ListViewPicker(string koContext, string collectionName)
        {
            var control = new ListViewPicker() { CollectionName = collectionName, HtmlHelper = htmlHelper, KOContext = koContext};
            return new ListViewPickerBuilder(control);
        }
    }
}
