/*
 * Renders an itx-formtabs block as a nav that wraps an unstyled ul. Each child itx-tab becomes an
 * li holding a tab-toggle anchor whose data-target points at the pane with the same id. The parent
 * renders its children first and then edits the resulting HTML so that the first li is marked
 * active.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.AspNetCore.Html;

namespace obsaLin.ITSMPortal.Helpers.MVC.TagHelpers
{
    [RestrictChildren("itx-tab")]
    [HtmlTargetElement("itx-formtabs", TagStructure = TagStructure.NormalOrSelfClosing)]
    public class FormTabsTagHelper : TagHelper
    {
        public override async System.Threading.Tasks.Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
        {            
            output.TagName = "nav";
            // The opening ul is appended before the child content so that the list wraps the tabs.
            output.Content.AppendHtml("<ul class=\"list-unstyled items\">");

            // This call runs FormTabTagHelper for each child, so the li markup exists as a string
            // when it returns.
            var content = await output.GetChildContentAsync();
            var contenct2 = content.GetContent();
            //We set First LI to active
            var index = contenct2.IndexOf("<li>");
            if(index >= 0)
            {
                contenct2 = contenct2.Remove(index, 4);
                contenct2 = contenct2.Insert(index, "<li class=\"active\">");
            }

            output.Content.AppendHtml(contenct2);
            output.Content.AppendHtml("</ul>");
        }
    }

    [HtmlTargetElement("itx-tab", ParentTag = "itx-formtabs")]
    public class FormTabTagHelper : TagHelper
    {
        public string Header { get; set; }
        public string Id { get; set; }
        public bool Delayed { get; set; }

        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            output.TagName = "li";
            // The id is compared to "history" case-insensitively, and a missing Id throws here.
            // The history tab calls loadHistory(), delayed tabs call updateDelayTab with their id,
            // and all others call tabTitleClicked().
            if(Id.Equals("history", System.StringComparison.InvariantCultureIgnoreCase))
            {
                output.Content.AppendHtml("<a href aria-controls=\"" + Id + "\" role=\"tab\" data-toggle=\"tab\" data-target=\"#" + Id + "\" ng-click=\"loadHistory()\">" + Header + "</a>");
            }
            else if(!Delayed)
            {
                output.Content.AppendHtml("<a href aria-controls=\"" + Id + "\" role=\"tab\" data-toggle=\"tab\" data-target=\"#" + Id + "\" ng-click=\"tabTitleClicked()\">" + Header + "</a>");
            }
            else
            {
                output.Content.AppendHtml("<a href aria-controls=\"" + Id + "\" role=\"tab\" data-toggle=\"tab\" data-target=\"#" + Id + "\" ng-click=\"updateDelayTab('" + Id + "')\">" + Header + "</a>");
            }    
            // Forces both tags, so a self-closing itx-tab still renders as an li with its anchor
            // inside.
            output.TagMode = TagMode.StartTagAndEndTag;
        }
    }
}
