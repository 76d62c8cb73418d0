/*
 * Imports a management pack bundle from the test data folder twice, then reads a class through the
 * connected group.
 */
using System;
using System.IO;
using Jaldania.ITSMPortal.Shared.Helpers;
using Xunit;

namespace ITSMPortal.Tests.Shared
{
    public class MPHelperTests
    {
        [Fact]
        public void ImportsABundleOnceAndItsClassGetsTheIdOfTheScsmRule()
        {
            var bundle = Path.Combine(ScsmTestData.Folder, "Bundle");
            // Connect also sets the data-folder environment variable, so it is called before the
            // import.
            var mg = ScsmTestData.Connect();

            Assert.True(MPHelper.ImportManagementPackBundle(bundle, "localhost"));
            // Importing the same bundle a second time answers false.
            Assert.False(MPHelper.ImportManagementPackBundle(bundle, "localhost"));

            // System.WorkItem.Incident of the sealed System.WorkItem.Incident.Library (key token 31bf3856ad364e35).
            var incident = mg.EntityTypes.GetClass(new Guid("a604b942-4c7b-2fb2-28dc-61dc6f465c68"));
            Assert.Equal("System.WorkItem.Incident", incident.Name);
        }
    }
}
