using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>The ids in Constants are those of the elements in the management packs the portal runs on.</summary>
    public class ConstantsTests
    {
        [Fact]
        public void EachKindOfElementIsFoundByItsConstantsId()
        {
            var mg = PortalData.Connect();
            var cache = new MPCache(mg);

            Assert.Equal("System.WorkItem.Incident", cache.ClassCache[Constants.Class_System_WorkItem_Incident].Name);
            Assert.Equal("System.WorkItemAffectedUser", cache.RelationshipCache[Constants.Rel_System_WorkItemAffectedUser].Name);
            Assert.Equal("obsaLin.Extensions.ITSMPortalCMDB", cache.ClassCache[Constants.Class_obsaLin_Extensions_ITSMPortalCMDB].Name);
            Assert.Equal("obsaLin.ITSMPortal.Analyst.UserWithAddress.Projection", cache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortal_Analyst_UserWithAddress_Projection].Name);
            Assert.Equal("System.Offering.StatusEnum.Published", cache.EnumerationCache[Constants.Enum_System_Offering_StatusEnum_Published].Name);
            Assert.Equal("ServiceManager.Console.RootFolder", mg.Presentation.GetFolder(Constants.Folder_ServiceManager_Console_RootFolder).Name);
            Assert.Equal("ServiceManager.ActivityManagement.Library", mg.ManagementPacks.GetManagementPack(Constants.MP_ServiceManager_ActivityManagement_Library).Name);

            ManagementPackClass dismissed = cache.ClassCache["obsaLin.UserPreference.AnnouncementDismissed"];
            Assert.Equal("User", dismissed[Constants.PropertyId_obsaLin_UserPreference_AnnouncementDismissed_User].Name);
            // The id the portal computes for a user is the id of that user's object in the data.
            Assert.Equal("enduser", mg.EntityObjects.GetObject<Microsoft.EnterpriseManagement.Common.EnterpriseManagementObject>(IdUtils.GetUserInstanceId("CONTOSO", "enduser"), Microsoft.EnterpriseManagement.Common.ObjectQueryOptions.Default)[null, "UserName"].Value);
        }
    }
}
