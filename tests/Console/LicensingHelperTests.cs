using System;
using System.Reflection;
using obsaLin.Licensing;
using Xunit;

namespace ITSMPortal.Tests.Console
{
    public class LicensingHelperTests
    {
        /// <summary>The check the request offering wizard task runs first: the licence server refuses both products.</summary>
        [Fact]
        public void RefusesTheRequestOfferingWizardWithoutALicence()
        {
            // The refusal is the licence library's, found as the helper looks it up.
            Assert.NotNull(Assembly.Load("Jaldania.SCSM.Licensing").GetType("Jaldania.SCSM.Licensing.CheckLicense", false, true)?.GetMethod("GetLicenseState", BindingFlags.Static | BindingFlags.Public));
            Assert.False(LicensingHelper.CheckAllLicenses(out DateTime expiration));
            Assert.Equal(DateTime.MinValue, expiration);
        }
    }
}
