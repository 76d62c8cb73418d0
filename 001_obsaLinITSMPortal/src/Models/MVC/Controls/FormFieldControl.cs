using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;

namespace obsaLin.ITSMPortal.Models.MVC.Controls
{
    /// <summary>
    /// Renders one form field through a partial view named after its control type, for example
    /// "_StringControl".
    /// </summary>
    public class FormFieldControl : PortalControl
    {
        public string PropertyName { get; set; }

        public string ControlType { get; set; }

        public bool IsReadOnly { get; set; }

        public FormFieldControl(string propertyName, string contolType, bool isReadOnly = false)

        {
            PropertyName = propertyName;
            ControlType = contolType;
            IsReadOnly = isReadOnly;
        }

        public FormFieldControl(string propertyName, EMOPropertyTypeEnum contolType, bool isReadOnly = false) : this(propertyName, contolType.ToString(), isReadOnly)
        {
        }

        public override string ToHtmlString()
        {
            // Names starting with "_" pass through unchanged; others are wrapped in single quotes,
            // so "Title" becomes "'Title'". This mutates the property, so a second render quotes
            // it again.
            if (!PropertyName.StartsWith("_"))
            { 
                PropertyName = String.Format("'{0}'", PropertyName);
            }

            var viewName = String.Format("_{0}Control", ControlType);

            var tag = this.RenderView(viewName);
            tag.TagRenderMode = TagRenderMode.Normal;
            tag.MergeAttributes(this.HtmlAttributes);
            // Appends the portal classes after any caller-supplied class instead of replacing it;
            // for type "String" this adds "formcontrol stringcontrol".
            if (tag.Attributes.ContainsKey("class"))
            {
                tag.Attributes["class"] = tag.Attributes["class"] + " formcontrol " + ControlType.ToLower() + "control";
            }
            else
            {
                tag.Attributes.Add("class", "formcontrol " + ControlType.ToLower() + "control");
            }
            return ToMarkup(tag);
        }
    }
}
