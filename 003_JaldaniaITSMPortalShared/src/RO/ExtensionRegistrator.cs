/*
 * Registers, unregisters and detects the ITSMPortalElement extension type in a management group's
 * registry. Each registration pairs the type identifier with a path in management pack XML, the
 * schema embedded in this assembly and ManagementPackPortalElement as the CLR type. The overloads
 * that take a server name build a connection with the language set to "ENU" and delegate to the
 * overloads that take a group. GetStream copies the embedded schema into a memory stream, rewound
 * to the start, for the registration to read.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Configuration.Verification;

namespace Jaldania.ITSMPortal.Shared.RO
{
    public class ExtensionRegistrator
    {
        public static void RegisterExtension(EnterpriseManagementGroup mg)
        {
            // The path is where the extension's XML sits inside a management pack, and
            // ManagementPackPortalElement is the class that XML maps onto.
            ExtensionRegistration registration = new ExtensionRegistration(ExtensionIdentifier.CreateTypeIdentifier("ITSMPortalElement"),
                                                              "/ManagementPack/Extensions/ITSMPortalElement",
                                                              GetStream("Jaldania.ITSMPortal.Shared.RO.Extensions.xsd"),
                                                              typeof(ManagementPackPortalElement));

            mg.Registry.RegisterExtension(registration);
        }

        public static void RegisterExtension(string mgServerName)
        {
            EnterpriseManagementConnectionSettings settings = new EnterpriseManagementConnectionSettings(mgServerName);
            settings.ThreeLetterWindowsLanguageName = "ENU";

            RegisterExtension(new EnterpriseManagementGroup(settings));
        }

        public static void UnregisterExtension(EnterpriseManagementGroup mg)
        {
            // Built with the same identifier, path, schema and type as in RegisterExtension, so a
            // change to one method has to be made in the other as well.
            ExtensionRegistration registration = new ExtensionRegistration(ExtensionIdentifier.CreateTypeIdentifier("ITSMPortalElement"),
                                                              "/ManagementPack/Extensions/ITSMPortalElement",
                                                              GetStream("Jaldania.ITSMPortal.Shared.RO.Extensions.xsd"),
                                                              typeof(ManagementPackPortalElement));

            mg.Registry.UnregisterExtension(registration);
        }

        public static void UnregisterExtension(string mgServerName)
        {
            EnterpriseManagementConnectionSettings settings = new EnterpriseManagementConnectionSettings(mgServerName);
            settings.ThreeLetterWindowsLanguageName = "ENU";

            UnregisterExtension(new EnterpriseManagementGroup(settings));
        }

        public static bool CheckExtensionInstalled(string mgServerName)
        {
            EnterpriseManagementConnectionSettings settings = new EnterpriseManagementConnectionSettings(mgServerName);
            settings.ThreeLetterWindowsLanguageName = "ENU";

            return CheckExtensionInstalled(new EnterpriseManagementGroup(settings));
        }

        public static bool CheckExtensionInstalled(EnterpriseManagementGroup mg)
        {
            ExtensionIdentifier managementPackElementExtentionId = ExtensionIdentifier.CreateTypeIdentifier("ITSMPortalElement");

            // Matches on the string form of each registered extension's type identifier against a
            // fixed literal, and returns true as soon as one matches.
            return mg.Registry.GetExtensions().Where(ext => ext.TypeIdentifier.ToString() == "3|||ITSMPortalElement||").FirstOrDefault() != null;
        }

        public static object GetExtensionsForced(EnterpriseManagementGroup mg)
        {
            // Looks up a non-public instance GetExtensions overload taking one bool on the
            // registry's runtime type. If no such method is found, the result is null rather than
            // an exception.
            MethodInfo mi = mg.Registry.GetType().GetMethod("GetExtensions", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(bool) }, null);
            if (mi != null)
            {
                return mi.Invoke(mg.Registry, new object[] { true });
            }

            return null;
        }

        /// <summary>
        /// The resource name must match a resource embedded in the assembly that defines
        /// ManagementPackPortalElement. The returned stream is not disposed here, so it belongs to
        /// the caller.
        /// </summary>
        internal static Stream GetStream(string resourceName)
        {
            MemoryStream memStm = new MemoryStream();
            using (Stream resStm = typeof(ManagementPackPortalElement).Assembly.GetManifestResourceStream(resourceName))
            {
                // Copies in 4096-byte chunks until Read returns 0, so a resource of any length is
                // copied in full.
                byte[] buffer = new byte[4096];
                int bytesRead;
                while ((bytesRead = resStm.Read(buffer, 0, buffer.Length)) != 0)
                {
                    memStm.Write(buffer, 0, bytesRead);
                }
                memStm.Flush();
            }
            // Rewinding is required because the writes leave the position at the end, and a reader
            // would otherwise find no bytes.
            memStm.Position = 0;
            return memStm;
        }
    }
}
