using System;
using System.IO;
using Microsoft.EnterpriseManagement;

namespace ITSMPortal.Tests.Shared
{
    /// <summary>Points the SCSM stand-in at the tests' data folder (one folder for the whole test run).</summary>
    public static class ScsmTestData
    {
        public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

        public static EnterpriseManagementGroup Connect()
        {
            Environment.SetEnvironmentVariable("SCSM_STANDIN_DATA", Folder);
            return new EnterpriseManagementGroup(new EnterpriseManagementConnectionSettings("localhost") { ThreeLetterWindowsLanguageName = "ENU" });
        }
    }
}
