// Stands in for Microsoft.Web.Administration.ServerManager, Configuration and ConfigurationSection (IIS
// configuration): a section of the applicationHost.config beside this assembly, as AnonymousUserContextFilter
// reads the anonymous account of the portal's site.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(XDocument.Load(Path.Combine(Path.GetDirectoryName(typeof(ServerManager).Assembly.Location), "applicationHost.config")));
        }

        public void Dispose()
        {
        }
    }

    public class Configuration
    {
        private readonly XDocument document;

        internal Configuration(XDocument document)
        {
            this.document = document;
        }

        /// <summary>
        /// The section (a path such as "system.webServer/security/...") as the location (a site) sets it,
        /// else as the server sets it outside any location; null if neither sets it.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement location = document.Root.Elements("location")
                .FirstOrDefault(l => string.Equals((string)l.Attribute("path"), locationPath, StringComparison.OrdinalIgnoreCase));
            XElement section = Find(location, sectionPath) ?? Find(document.Root, sectionPath);
            return section == null ? null : new ConfigurationSection(section);
        }

        private static XElement Find(XElement parent, string sectionPath)
        {
            return sectionPath.Split('/').Aggregate(parent, (element, name) => element?.Element(name));
        }
    }

    public class ConfigurationSection
    {
        private readonly XElement element;

        internal ConfigurationSection(XElement element)
        {
            this.element = element;
        }

        /// <summary>The attribute's text; null for an attribute the section does not set.</summary>
        public object this[string attributeName] => (string)element.Attribute(attributeName);
    }
}
