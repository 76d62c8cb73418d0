/*
 * Imports management packs into the management group reached through the given server name,
 * opening a new connection with the language set to "ENU" on each call. A single pack file is
 * imported unconditionally. A bundle is read against the group, and each pack in it is compared
 * with any installed copy. The bundle is imported only if no pack would be a same or lower
 * version.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Packaging;
using System;

namespace Jaldania.ITSMPortal.Shared.Helpers
{
    public class MPHelper
    {
        public static void ImportManagementPack(string path, string scsmServer)
        {
            EnterpriseManagementConnectionSettings settings = new EnterpriseManagementConnectionSettings(scsmServer);
            settings.ThreeLetterWindowsLanguageName = "ENU";

            EnterpriseManagementGroup mg = new EnterpriseManagementGroup(settings);
            ManagementPack mp = new ManagementPack(path);
            mg.ManagementPacks.ImportManagementPack(mp);
        }

        public static bool ImportManagementPackBundle(string path, string scsmServer)
        {
            EnterpriseManagementConnectionSettings settings = new EnterpriseManagementConnectionSettings(scsmServer);
            settings.ThreeLetterWindowsLanguageName = "ENU";

            EnterpriseManagementGroup mg = new EnterpriseManagementGroup(settings);
            var mpBundle = ManagementPackBundleFactory.CreateBundleReader()
                    .Read(path, mg);

            foreach(var pack in mpBundle.ManagementPacks)
            {
                ManagementPack existingPack = null;
                try
                {
                    // Any exception from the lookup is swallowed and leaves existingPack null, so
                    // such a pack counts as not installed.
                    existingPack = mg.ManagementPacks.GetManagementPack(pack.Id);
                }
                catch (Exception)
                { }


                if (existingPack != null && existingPack.Version >= pack.Version)
                {
                    return false;
                }
            }

            // Reached only after every pack in the bundle has passed the version check, so the
            // bundle is imported as a whole or not at all.
            mg.ManagementPacks.ImportBundle(mpBundle);
            return true;
        }
    }
}
