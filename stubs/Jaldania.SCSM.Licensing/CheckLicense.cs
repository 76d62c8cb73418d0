// Stands in for the licence server's licence checks (Jaldania.SCSM.Licensing.CheckLicenseNonStatic,
// used by the portal, and CheckLicense.GetLicenseState, loaded by reflection by the console
// extension). There is no licence server here: every product is refused (not valid, no date, no
// owner), whatever the product id, the management group or any setting.
using Microsoft.EnterpriseManagement;

namespace Jaldania.SCSM.Licensing
{
    public class CheckLicenseNonStatic
    {
        private readonly EnterpriseManagementGroup managementGroup;

        public CheckLicenseNonStatic(EnterpriseManagementGroup managementGroup)
        {
            this.managementGroup = managementGroup;
        }

        public LicenseInfo GetLicenseStateNew(string productId)
        {
            return LicenseInfo.Refused();
        }
    }

    public static class CheckLicense
    {
        public static LicenseInfo GetLicenseState(string productId)
        {
            return LicenseInfo.Refused();
        }
    }
}
