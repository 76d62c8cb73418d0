using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using obsaLin.ITSMPortal.Shared.Helpers;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>The generic SDK API; the enumeration trees and class families it answers from the packs.</summary>
    public class SdkApiTests : IClassFixture<PortalHost>
    {
        private readonly PortalHost portal;

        public SdkApiTests(PortalHost portal)
        {
            this.portal = portal;
        }

        [Fact]
        public async Task AnalystFindsAUserAndTheMailAddressesOfTheUsersAffectedByIncidents()
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");

            var users = JArray.Parse(await client.GetStringAsync($"api/SDK/GetObjects?classId={Constants.Class_System_Domain_User}&searchString=Ann"));

            Assert.Equal("Anna Analyst", (string)Assert.Single(users)["$DisplayName$"]["Value"]);
            Assert.Equal("enduser@contoso.com", await client.GetStringAsync("api/SDK/GetAffectedUserEmails?instanceId=" + await client.IdOf("IR1")));
        }

        [Fact]
        public async Task EnumerationTreeNestsEachValueUnderItsParent()
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");
            var category = Constants.Enum_System_Knowledge_CategoryEnum;

            var tree = JArray.Parse(await client.GetStringAsync($"api/SDK/GetEnums?enumId={category}"));
            var paths = JArray.Parse(await client.GetStringAsync($"api/SDK/GetChildEnums?enumId={category}&showFullPath=true&sortByDisplayName=true&showRootName=true"));
            var flat = JArray.Parse(await client.GetStringAsync($"api/SDK/GetEjEnums?enumId={category}"));

            Assert.Equal(new[] { "Hardware", "Software" }, tree.Select(n => (string)n["text"]));
            Assert.Equal("Printers", (string)Assert.Single(tree[0]["children"])["text"]);
            Assert.Equal(new[] { @"Knowledge Category\Hardware", @"Knowledge Category\Hardware\Printers", @"Knowledge Category\Software" }, paths.Select(e => (string)e["DisplayName"]));
            Assert.Equal(flat.Single(e => (string)e["text"] == "Hardware")["id"], flat.Single(e => (string)e["text"] == "Printers")["parentId"]);
        }

        [Theory]
        [InlineData("System.WorkItem.Incident", "System.WorkItem", true)]
        [InlineData("a604b942-4c7b-2fb2-28dc-61dc6f465c68", "a604b942-4c7b-2fb2-28dc-61dc6f465c68", true)]
        [InlineData("System.WorkItem", "System.WorkItem.Incident", false)]
        public async Task ClassIsInTheFamilyOfItselfAndItsBaseClasses(string targetClass, string family, bool inFamily)
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");

            Assert.Equal(inFamily, bool.Parse(await client.GetStringAsync($"api/SDK/IsClassInFamily?targetClassNameOrId={targetClass}&classNameOrId={family}")));
        }

        [Fact]
        public async Task ANewProjectionRelatesTheObjectOfANestedPathUnderItsParentComponent()
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");
            var reviewer = JArray.Parse(await client.GetStringAsync($"api/SDK/GetObjects?classId={Constants.Class_System_Reviewer}"))[0]["$Id$"]["Value"];
            var user = JArray.Parse(await client.GetStringAsync($"api/SDK/GetObjects?classId={Constants.Class_System_Domain_User}&searchString=Ann"))[0]["$Id$"]["Value"];
            var body = new JObject { ["Title"] = "Review", ["Reviewers"] = reviewer, ["Reviewers.User"] = user };

            var response = await client.PostAsync("api/SDK/CreateNewProjectionObject?typeProjectionName=Jaldania.ITSMPortalSupporting.Objects.ReviewActivity.ProjectionType",
                new StringContent(body.ToString(), Encoding.UTF8, "application/json"));

            var created = JObject.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
            Assert.Equal("Anna Analyst", (string)created["Reviewers"][0]["User"]["$DisplayName$"]["Value"]);
        }

        [Fact]
        public async Task ParentClassesOfAnIncidentAreItsBaseClasses()
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");

            var parents = JArray.Parse(await client.GetStringAsync($"api/SDK/GetParentClasses?classId={Constants.Class_System_WorkItem_Incident}"));

            Assert.Equal(new[] { "System.WorkItem.TroubleTicket", "System.WorkItem", "System.Entity" }, parents.Select(c => (string)c["Name"]));
        }
    }

    internal static class PortalObjects
    {
        /// <summary>The id of the work item of that id (its display name starts with it), found through api/SDK/GetObjects.</summary>
        public static async Task<Guid> IdOf(this HttpClient client, string workItem)
        {
            var found = JArray.Parse(await client.GetStringAsync($"api/SDK/GetObjects?classId={Constants.Class_System_WorkItem}&searchString={workItem}"));
            return (Guid)found.Single(o => ((string)o["$DisplayName$"]["Value"]).StartsWith(workItem + " ", StringComparison.Ordinal))["$Id$"]["Value"];
        }
    }
}
