using System;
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
            Assert.False(LicensingHelper.CheckAllLicenses(out DateTime expiration));
            Assert.Equal(DateTime.MinValue, expiration);
        }
    }
}
