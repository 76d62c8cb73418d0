/*
 * Base for question field settings that serialize to a Details XML element; the base writes a
 * DefaultValue child, using ToString, only when a default is set.
 */
using System.Xml.Linq;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// A base class for configuration fields
    /// </summary>
    public abstract class FieldConfiguration
    {
        protected object defaultValue;
        public virtual object DefaultValue { get => defaultValue; set => defaultValue = value; }

        /// <summary>
        /// Reads nothing from the element; parsing is left to derived classes.
        /// </summary>
        public FieldConfiguration(XElement xSource)
        {
        }
        public FieldConfiguration()
        {
        }
        public virtual XElement ToXml()
        {
            XElement result = new XElement(XName.Get("Details"));
            if (DefaultValue != null)
            {
                result.Add(new XElement(XName.Get("DefaultValue"), DefaultValue.ToString()));
            }

            return result;
        }
    }
}
