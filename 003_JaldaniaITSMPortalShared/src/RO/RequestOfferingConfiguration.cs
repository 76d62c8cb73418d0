/*
 * Reads the request offering settings from an XML string when it is constructed. Each known child
 * of the root is read only if it exists. Booleans are set only when parsing succeeds, so a missing
 * or unparsable value leaves the default false. The external validation fields are set only here
 * and are read inside a try block that ignores any failure.
 */
using System;
using System.Xml.Linq;

namespace Jaldania.ITSMPortal.Shared.RO
{
    public class RequestOfferingConfiguration
    {
        /// <summary>
        /// Kept as a field but used only inside the constructor.
        /// </summary>
        private XDocument xDoc;

        public bool IsRedirectRO { get; set; }
        public bool IsRedirectToNewTab { get; set; }
        public string RedirectROUrl { get; set; }

        public bool IsOpenRODirectly { get; set; }

        public bool IsUseSummary { get; set; }

        /// <summary>
        /// Getter-only, so these two can be assigned only in the constructor.
        /// </summary>
        public Guid? ExternalValidationScriptId { get; }
        public string ExternalValidationMessage { get; }

        public RequestOfferingConfiguration(string configurationData)
        {
            // With null or empty input every property keeps its default: false, null or no Guid.
            if (!String.IsNullOrEmpty(configurationData))
            {
                // Malformed XML makes Parse throw, and that exception is not caught here.
                xDoc = XDocument.Parse(configurationData);
                if (xDoc?.Root == null)
                {
                    return;
                }

                if (xDoc.Root.Element("IsRedirectRO") != null)
                {
                    // Boolean.TryParse accepts "true" or "True", with surrounding whitespace, but
                    // not "1", so a value of "1" leaves the property false.
                    if (Boolean.TryParse(xDoc.Root.Element("IsRedirectRO")?.Value, out var result))
                    {
                        IsRedirectRO = result;
                    }
                }
                if (xDoc.Root.Element("IsRedirectToNewTab") != null)
                {
                    if (Boolean.TryParse(xDoc.Root.Element("IsRedirectToNewTab")?.Value, out var result))
                    {
                        IsRedirectToNewTab = result;
                    }
                }
                if (xDoc.Root.Element("RedirectROUrl") != null)
                {
                    // Taken as the raw element text, which is an empty string for an empty
                    // element.
                    RedirectROUrl = xDoc.Root.Element("RedirectROUrl")?.Value;
                }

                if (xDoc.Root.Element("IsOpenRODirectly") != null)
                {
                    if (Boolean.TryParse(xDoc.Root.Element("IsOpenRODirectly")?.Value, out var result))
                    {
                        this.IsOpenRODirectly = result;
                    }
                }

                if (xDoc.Root.Element("IsUseSummary") != null)
                {
                    if (Boolean.TryParse(xDoc.Root.Element("IsUseSummary")?.Value, out var result))
                    {
                        this.IsUseSummary = result;
                    }
                }

                // A value that is not a valid Guid makes the constructor throw inside this try.
                // The exception is swallowed, so ExternalValidationScriptId stays null and
                // ExternalValidationMessage is never read.
                try
                {
                    if (xDoc.Root.Element("ExternalValidationScriptId") != null)
                    {
                        var guid = xDoc.Root.Element("ExternalValidationScriptId").Value;
                        ExternalValidationScriptId = new Guid(guid);
                        // The message is read only when a script id element is present and parses,
                        // otherwise it stays null.
                        ExternalValidationMessage = xDoc.Root.Element("ExternalValidationMessage")?.Value;

                    }
                }
                catch { }
            }

        }
    }
}
