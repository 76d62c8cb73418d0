/*
 * Runs a pipeline script through the PowerShell host with a variable passed in by name, and checks
 * that each output object, as a string, comes back in order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using obsaLin.ITSMPortal.Helpers.PSH;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    public class PSSCSMHostTests
    {
        [Fact]
        public void ExecuteScriptReturnsTheScriptsOutput()
        {
            var host = new PSSCSMHost(new StringBuilder());

            var output = host.ExecuteScript("$names | ForEach-Object { \"Hello $_\" }", new Dictionary<string, object> { { "names", new[] { "Ann", "Bob" } } });

            Assert.Equal(new[] { "Hello Ann", "Hello Bob" }, output.Select(o => o.ToString()).ToArray());
        }
    }
}
