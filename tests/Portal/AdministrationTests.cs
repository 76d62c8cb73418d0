/*
 * Drives the portal's admin API over HTTP, with clients signed in through the shared PortalHost
 * fixture. Results are read back from both the API and the files the portal writes. The settings
 * tests keep the file's bytes first and write them back in finally, so a failing assert still
 * leaves the fixture's files unchanged. The publishing tests use the console data's folder and
 * view ids. They compare the sorted root folder list through RootFolders and each item's flag
 * through IsPublished.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using obsaLin.ITSMPortal.Shared.Helpers;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>
    /// Administration through the real Startup as an SCSM administrator; publishing console folders and
    /// views with their parents, the settings update's required server, the analyst form settings, the SMAdmins policy
    /// refusing a non-admin. The settings files the portal writes are the build output's, so each test that writes one
    /// puts it back.
    /// </summary>
    public class AdministrationTests : IClassFixture<PortalHost>
    {
        /// <summary>
        /// ServiceDesk is the published root folder whose published views are AllWorkItems and
        /// IncidentsAssignedToMe; Unpublished is a root folder that starts unpublished.
        /// </summary>
        private const string ServiceDesk = "9d027f88-6225-6581-ed4f-5fce67f8bc9b";
        private const string Unpublished = "5bad55fb-74c6-5e2e-97df-4b9c80a4668a";
        private const string AllWorkItems = "b5ec705a-cd2c-ff39-c324-b2c9dcdaa316";
        private const string IncidentsAssignedToMe = "0ccaf545-7602-9c51-8eca-ed1bad3919c7";

        /// <summary>
        /// The build output's appsettings.json, which UpdateSettings rewrites in place and the
        /// tests restore byte for byte.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(PortalHost.Output, "appsettings.json");

        private readonly PortalHost portal;

        public AdministrationTests(PortalHost portal)
        {
            this.portal = portal;
        }

        [Fact]
        public async Task AdministratorUpdatesTheSettingsFileAndTheLiveSettings()
        {
            var client = await portal.SignInAsync("scsmadmin", "ScsmAdmin1");
            // The raw bytes are kept so the finally block puts the file back exactly, formatting
            // included.
            var original = File.ReadAllBytes(SettingsFile);
            try
            {
                var settings = JObject.Parse(await client.GetStringAsync("api/Admin/Admin/GetSettings"));
                Assert.Equal("localhost", (string)settings["ScsmServerNameOrIP"]);
                // The old value is posted back below, so the shared host's live settings return to
                // where they were; restoring the file alone would not undo them.
                var keepAlive = settings["KeepAliveInterval"];
                settings["KeepAliveInterval"] = 25;

                var response = await client.PostAsync("api/Admin/Admin/UpdateSettings", Json(settings));

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(25, (int)JObject.Parse(await client.GetStringAsync("api/Admin/Admin/GetSettings"))["KeepAliveInterval"]);
                var written = JObject.Parse(File.ReadAllText(SettingsFile));
                // The written file holds just the ITSMPortalSettings and Logging sections, in that
                // order.
                Assert.Equal(new[] { "ITSMPortalSettings", "Logging" }, written.Properties().Select(p => p.Name));
                Assert.Equal(25, (int)written["ITSMPortalSettings"]["KeepAliveInterval"]);
                settings["KeepAliveInterval"] = keepAlive;
                (await client.PostAsync("api/Admin/Admin/UpdateSettings", Json(settings))).EnsureSuccessStatusCode();
            }
            finally
            {
                // Runs even when an assert fails, so later tests see the original file.
                File.WriteAllBytes(SettingsFile, original);
            }
        }

        /// <summary>
        /// A null server gives the empty-name message, with its apostrophe HTML-encoded as
        /// &amp;#x27; in the error body; a name under the reserved .invalid domain does not resolve
        /// and gives the connection message.
        /// </summary>
        [Theory]
        [InlineData(null, "Server name can&#x27;t be empty")]
        [InlineData("nosuchhost.invalid", "Unable to connect to server nosuchhost.invalid")]
        public async Task SettingsWithoutAReachableServerAreRefusedAndNotWritten(string server, string message)
        {
            var client = await portal.SignInAsync("scsmadmin", "ScsmAdmin1");
            var original = File.ReadAllBytes(SettingsFile);
            try
            {
                var settings = JObject.Parse(await client.GetStringAsync("api/Admin/Admin/GetSettings"));
                settings["ScsmServerNameOrIP"] = server;

                var response = await client.PostAsync("api/Admin/Admin/UpdateSettings", Json(settings));

                // The refusal is a 500 whose body holds the message, and neither the file nor the
                // live server setting changes.
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains(message, await response.Content.ReadAsStringAsync());
                Assert.Equal(original, File.ReadAllBytes(SettingsFile));
                Assert.Equal("localhost", (string)JObject.Parse(await client.GetStringAsync("api/Admin/Admin/GetSettings"))["ScsmServerNameOrIP"]);
            }
            finally
            {
                File.WriteAllBytes(SettingsFile, original);
            }
        }

        [Fact]
        public async Task PublishingAFolderOrAViewPublishesItsParentsAndUnpublishingTheLastViewUnpublishesTheFolder()
        {
            var client = await portal.SignInAsync("scsmadmin", "ScsmAdmin1");
            // Starting state of the data: apart from Favorites, ServiceDesk is the only published
            // root folder.
            Assert.Equal(new[] { ServiceDesk }, await RootFolders(client));

            // Publishing Unpublished makes it a root folder; RootFolders sorts ids, so it lists
            // first.
            await Publish(client, new[] { Unpublished }, new string[0]);
            Assert.Equal(new[] { Unpublished, ServiceDesk }, await RootFolders(client));
            Assert.True(await IsPublished(client, Unpublished));
            await Publish(client, new string[0], new[] { Unpublished });
            Assert.Equal(new[] { ServiceDesk }, await RootFolders(client));

            // Unpublishing one of ServiceDesk's two views keeps the folder published; unpublishing
            // the second leaves it no published view, so the folder drops out and no root folder
            // is left.
            await Publish(client, new string[0], new[] { AllWorkItems });
            Assert.True(await IsPublished(client, ServiceDesk));
            await Publish(client, new string[0], new[] { IncidentsAssignedToMe });
            Assert.False(await IsPublished(client, ServiceDesk));
            Assert.Empty(await RootFolders(client));

            // Publishing both views again republishes their parent, which restores the starting
            // state for the other tests.
            await Publish(client, new[] { AllWorkItems, IncidentsAssignedToMe }, new string[0]);
            Assert.True(await IsPublished(client, ServiceDesk));
            Assert.Equal(new[] { ServiceDesk }, await RootFolders(client));
        }

        [Fact]
        public async Task FormSettingsKeepTheClassAndGroupNamesAndTheHistoryViewIsNoForm()
        {
            var client = await portal.SignInAsync("scsmadmin", "ScsmAdmin1");
            // AnalystForms.json under wwwroot/Settings is the file that AddFormSettings writes for
            // viewMode=Analyst.
            var formsFile = Path.Combine(PortalHost.Output, "wwwroot", "Settings", "AnalystForms.json");
            var original = File.ReadAllBytes(formsFile);
            try
            {
                // Fields bind by name: DefaultFormData.FormName sets the class's default form, and
                // Groups[CONTOSO\analysts].FormName adds a group entry keyed by the group name.
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "TargetClassName", "System.WorkItem.Problem" }, { "DefaultFormData.FormName", "GenericForm" }, { @"Groups[CONTOSO\analysts].FormName", "IncidentForm" } });
                (await client.PostAsync("api/Admin/Admin/AddFormSettings?viewMode=Analyst", form)).EnsureSuccessStatusCode();

                var written = JObject.Parse(File.ReadAllText(formsFile));
                // The new class is appended after the two classes already in the file, and the
                // group key keeps its backslash.
                Assert.Equal(new[] { "System.WorkItem.Incident", "System.WorkItem.ServiceRequest", "System.WorkItem.Problem" }, written.Properties().Select(p => p.Name));
                Assert.Equal("IncidentForm", (string)written["System.WorkItem.Problem"]["groups"][@"CONTOSO\analysts"]["formName"]);
                (await client.PostAsync("api/Admin/Admin/RemoveFormGroup?viewMode=Analyst&formName=System.WorkItem.Problem&groupName=CONTOSO%5Canalysts", null)).EnsureSuccessStatusCode();
                // RemoveFormGroup, with the backslash sent as %5C, leaves the class with an empty
                // groups object.
                Assert.Empty(JObject.Parse(File.ReadAllText(formsFile))["System.WorkItem.Problem"]["groups"]);

                var page = new HttpRequestMessage(HttpMethod.Get, "Admin/Admin/AnalystForms");
                // The page is requested with the header the portal's AngularJS client sends.
                page.Headers.Add("X-RequestedBy", "angularjs");
                var forms = await (await client.SendAsync(page)).Content.ReadAsStringAsync();
                // GenericForm is offered as a form choice, while History is not.
                Assert.Contains("<option>GenericForm</option>", forms);
                Assert.DoesNotContain("<option>History</option>", forms);
            }
            finally
            {
                File.WriteAllBytes(formsFile, original);
            }
        }

        [Fact]
        public async Task TheAdminPolicyRefusesAUserOutsideTheAdministratorsRole()
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");

            // The end user gets 403 both when reading settings and when publishing.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("api/Admin/Admin/GetSettings")).StatusCode);
            var publish = await client.PostAsync("api/Admin/Admin/PublishViews", Json(JObject.FromObject(new { publishedViews = new[] { Unpublished }, unpublishedViews = new string[0] })));
            Assert.Equal(HttpStatusCode.Forbidden, publish.StatusCode);
            var admin = await portal.SignInAsync("scsmadmin", "ScsmAdmin1");
            // An admin client confirms that the refused publish changed nothing.
            Assert.False(await IsPublished(admin, Unpublished));
        }

        /// <summary>
        /// Fails the test on any non-success status.
        /// </summary>
        private static async Task Publish(HttpClient client, string[] published, string[] unpublished)
        {
            var response = await client.PostAsync("api/Admin/Admin/PublishViews", Json(JObject.FromObject(new { publishedViews = published, unpublishedViews = unpublished })));
            response.EnsureSuccessStatusCode();
        }

        /// <summary>The console folders the analyst tree shows, favourites aside.</summary>
        private static async Task<IEnumerable<string>> RootFolders(HttpClient client) =>
            JArray.Parse(await client.GetStringAsync("api/NavigationAPI/LoadRootFolders")).Select(f => (string)f["Id"]).Where(id => id != Constants.Folder_Favorites.ToString()).OrderBy(id => id).ToList();

        /// <summary>
        /// Single throws unless GetFolderTree lists the id exactly once.
        /// </summary>
        private static async Task<bool> IsPublished(HttpClient client, string id) =>
            (bool)JArray.Parse(await client.GetStringAsync("api/Admin/Admin/GetFolderTree")).Single(e => (string)e["Id"] == id)["IsPublished"];

        /// <summary>
        /// Sends the body as UTF-8 application/json, so the API binds it as JSON.
        /// </summary>
        private static StringContent Json(JObject body) => new StringContent(body.ToString(), Encoding.UTF8, "application/json");
    }
}
