/*
 * Generic fluent wrapper around a PortalControl. The attribute methods return the builder so calls
 * can be chained, and ToHtmlString hands off to the control, so a builder can be written straight
 * into a view.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System.Web;
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Models.MVC.Controls
{
    public abstract class PortalControlBuilder<T> : IHtmlString where T : PortalControl
    {
        protected T Control;

        public PortalControlBuilder()
        {}

        public PortalControlBuilder(T control)
        {
            Control = control;
        }


        public virtual PortalControlBuilder<T> SetHtmlAttributes(object attributes)
        {
            // Replaces all existing attributes. Underscores in the anonymous object's property
            // names become hyphens, so data_bind gives data-bind.
            this.Control.HtmlAttributes = new Dictionary<string, object>(HtmlHelper.AnonymousObjectToHtmlAttributes(attributes));
            return this;
        }

        public virtual PortalControlBuilder<T> UpdateHtmlAttributes(object attributes)
        {
            var dict = HtmlHelper.AnonymousObjectToHtmlAttributes(attributes);
            if (this.Control.HtmlAttributes == null)
            {
                this.Control.HtmlAttributes = new Dictionary<string, object>();
            }
            // Merges into the existing attributes: a new value overwrites one with the same key,
            // and other keys stay as they are.
            foreach (var key in dict.Keys)
            {
                if (this.Control.HtmlAttributes.ContainsKey(key))
                {
                    this.Control.HtmlAttributes[key] = dict[key];
                }
                else
                {
                    this.Control.HtmlAttributes.Add(key, dict[key]);
                }
            }

            return this;
        }

        public string ToHtmlString()
        {
            return Control.ToHtmlString();
        }
    }
}
