using System;
using System.IO;
using ITSMPortal.Tests.Portal;
using ITSMPortal.Tests.Shared;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.UI.Core.Connection;

namespace ITSMPortal.Tests.Console
{
    /// <summary>
    /// Base of the console tests: points the SCSM stand-in at the data they run on, the packs and instances of the
    /// build output's ScsmData (the console pack among them) and the test offerings of Data/Console. The console's
    /// session opens its management group over them once for the test run, when the console is first used; under Mono
    /// that can be as soon as a test method that names the extension's Constants is compiled, so it is set up here,
    /// before the test method runs.
    /// </summary>
    public abstract class ConsoleTest
    {
        protected ConsoleTest()
        {
            Environment.SetEnvironmentVariable("SCSM_STANDIN_DATA", PortalData.Folder + Path.PathSeparator + Path.Combine(ScsmTestData.Folder, "Console"));
        }

        /// <summary>The management group of the console's session.</summary>
        protected static EnterpriseManagementGroup Group => FrameworkServices.GetService<IManagementGroupSession>().ManagementGroup;
    }
}
