/*
 * Looks up localized display strings stored as string resources in one management pack. The
 * constructor gets the console's management group session and loads the pack once. Both indexers
 * build the resource name from the prefix, a dot and the key, then read its display text. If no
 * session was available at construction, mp stays null and each lookup returns the key in square
 * brackets, for example [Title], instead of throwing.
 */
using System;
using System.Globalization;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.UI.Core.Connection;

namespace Jaldania.ITSMPortal.Console.UI
{
  public  class LocalizationHelper
    {
        private String displayStringPrefix = "";
        private Guid managementPackId;
        private ManagementPack mp;
        private IManagementGroupSession session;

        public LocalizationHelper(String displayStringPrefix, Guid managementPackId)
        {
            this.displayStringPrefix = displayStringPrefix;
            this.managementPackId = managementPackId;
            session = FrameworkServices.GetService<IManagementGroupSession>();
            if (session != null)
            {
                // Runs only when a session exists; the pack fetched here is reused by every later
                // lookup.
                mp = session.ManagementGroup.ManagementPacks.GetManagementPack(this.managementPackId);
            }
        }

        public String this[String index]
        {
            get
            {
                if (mp != null)
                {
                    // With the prefix passed in Constants and the key Title, this yields
                    // Jaldania.ITSMPortalSupporting.GeneralStrings.Title.
                    string displayString = String.Format("{0}.{1}", displayStringPrefix, index);
                    try
                    {
                        return mp.GetStringResource(displayString).GetDisplayString(CultureInfo.CurrentUICulture).Name;
                    }
                    catch
                    {
                        // Any failure to read the text for the current UI culture falls back to
                        // the resource's default DisplayName.
                        try
                        {
                            return mp.GetStringResource(displayString).DisplayName;
                        }
                        catch (ObjectNotFoundException e)
                        {
                            // Only ObjectNotFoundException is rethrown, now naming the full
                            // resource key and the pack's default language code; any other
                            // exception from the fallback propagates unchanged.
                            throw new ObjectNotFoundException(displayString + " (" + mp.DefaultLanguageCode + ")", e);
                        }
                    }
                }
                else
                    return String.Format("[{0}]", index);
            }
        }

        /// <summary>
        /// Same lookup as the indexer above, but for a given culture instead of CurrentUICulture.
        /// </summary>
        public String this[String index, CultureInfo cultureInfo]
        {
            get
            {
                if (mp != null)
                {
                    string displayString = String.Format("{0}.{1}", displayStringPrefix, index);
                    // This resource lookup sits outside the try, so if it throws, the exception
                    // leaves the getter without the key and language wrapping below.
                    var displayStringResource = mp.GetStringResource(displayString);
                    try
                    {
                        return displayStringResource.GetDisplayString(cultureInfo).Name;
                    }
                    catch
                    {
                        try
                        {
                            return mp.GetStringResource(displayString).DisplayName;
                        }
                        catch (ObjectNotFoundException e)
                        {
                            throw new ObjectNotFoundException(displayString + " (" + mp.DefaultLanguageCode + ")", e);
                        }
                    }
                }
                else
                    return String.Format("[{0}]", index);
            }
        }
    }
}
