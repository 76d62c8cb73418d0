using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Xml.Linq;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// Base for question control settings that round-trip through XML.
    /// </summary>
    public abstract class FieldConfiguration
    {
        /// <summary>
        /// The default Value of a control
        /// </summary>
        protected object defaultValue;
        public virtual object DefaultValue
        {
            get
            {
                return defaultValue;
            }
            set
            {
                defaultValue = value;
            }
        }
        /// <summary>
        /// A Contructor without parameters for running time instanciation
        /// </summary>
        public FieldConfiguration()
        {

        }
        /// <summary>
        /// A XML Constructor to create the object from XML Source
        /// </summary>
        /// <param name="xSource">The XML Source element</param>
        public FieldConfiguration(XElement xSource)
        {
        }
        /// <summary>
        /// A method to create a XML elemement from the object
        /// </summary>
        /// <returns>The XML Element</returns>
        public virtual XElement ToXml()
        {
            // Always returns a Details element. DefaultValue is added only when it is not null.
            XElement config = new XElement(XName.Get("Details"));

            if (this.DefaultValue != null) { 
                // ToString gives culture-dependent text for numbers and dates.
                config.Add(new XElement(XName.Get("DefaultValue"), DefaultValue.ToString()));
            }

            return config;
        }
    }
}
