/*
 * Checks how ROExtensionsHelper matches an offering to its extension record by display name, and
 * how it names a new record. The offering is loaded through its projection, so the helper sees the
 * same bindable item the wizard uses. The test then rewrites the offering's ID in memory to a path
 * that has no record. The lookup then returns null, and CreateExtensionObject builds an unsaved
 * item whose name comes from that ID.
 */
using System;
using Jaldania.ITSMPortal.Console.UI;
using Jaldania.ITSMPortal.Console.UI.ROWizard;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Xunit;

namespace ITSMPortal.Tests.Console
{
    public class ROExtensionsHelperTests : ConsoleTest
    {
        static readonly Guid WizardOfferingExtension = new Guid("6a1e0c3a-0000-4000-8000-0000000001ff");

        /// <summary>An offering's extension record is the one named ITSMPortal_ and the first path segment of the offering's ID.</summary>
        [Fact]
        public void FindsTheRecordOfAnOfferingAndNamesANewOneAfterIt()
        {
            var mg = Group;
            var offering = ConsoleContextHelper.Instance.GetProjectionInstance(
                mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(new EnterpriseManagementObjectCriteria("Path = 'OfferingWizardTest'", mg.EntityTypes.GetClass(Constants.Class_System_RequestOffering)), ObjectQueryOptions.Default).GetData(0).Id,
                Constants.TP_System_RequestOffering_ProjectionType);

            var record = ROExtensionsHelper.GetExtensionObject(offering);
            // The seeded record for OfferingWizardTest is found; its display name is ITSMPortal_
            // followed by the path.
            Assert.Equal(WizardOfferingExtension, record["$Id$"]);
            Assert.Equal("ITSMPortal_OfferingWizardTest", record["DisplayName"]);

            // Worked example: the fourth pipe-separated field is OfferingCopy/Printer, and its
            // segment before the slash gives the name ITSMPortal_OfferingCopy.
            offering["ID"] = "1|Contoso.ServiceManager.Configuration|1.0.0.0|OfferingCopy/Printer||";
            Assert.Null(ROExtensionsHelper.GetExtensionObject(offering));
            var created = ROExtensionsHelper.CreateExtensionObject(offering);
            // $IsNew$ true shows the record exists only in memory and is not yet committed.
            Assert.True((bool)created["$IsNew$"]);
            Assert.Equal("ITSMPortal_OfferingCopy", created["DisplayName"]);
            Assert.Equal("obsaLin.Extensions.ITSMPortalCMDB", ((IDataItem)created["$Class$"])["Name"]);
        }
    }
}
