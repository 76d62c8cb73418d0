/*
 * Drives the end-user request endpoints of one in-memory portal over HTTP as the signed-in end
 * user. After each change it reads the work item back through GetFormContext (the Context helper)
 * rather than relying on the action's answer. Expected values come from the data set's JSON files
 * under Instances, or from literals that match that data. xUnit hands every test the same
 * PortalHost, so whatever one test commits stays in the data for the tests that run after it: a
 * comment, a removed attachment or a cancelled item.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using obsaLin.ITSMPortal.Shared.Helpers;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>
    /// The end user's requests, acting on them, saving them and their attachments,
    /// on the work items of the data set, each change read back through the form context.
    /// </summary>
    public class MyRequestsTests : IClassFixture<PortalHost>
    {
        /// <summary>
        /// The data set's files inside the portal's build output; tests read from it the values the
        /// portal should answer with.
        /// </summary>
        private static readonly string Instances = Path.Combine(PortalHost.Output, "ScsmData", "Instances");
        private readonly PortalHost portal;

        public MyRequestsTests(PortalHost portal)
        {
            this.portal = portal;
        }

        [Fact]
        public async Task MyRequestsViewListsTheUsersWorkItemsAndSearchFindsThemByText()
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");
            var data = JObject.Parse(File.ReadAllText(Path.Combine(Instances, "workitems.instances.json")));
            // Ids of the work items linked to enduser as affected user or as creator. Distinct
            // keeps an item with both links once. The ordinal descending sort matches the view's
            // $orderby, because the Assert.Equal below compares the two sequences in order.
            var mine = data["relationships"].Where(r => (string)r["target"] == "enduser" && new[] { "System.WorkItemAffectedUser", "System.WorkItemCreatedByUser" }.Contains((string)r["relationship"]))
                .Select(r => (string)r["source"]).Distinct().OrderByDescending(id => id, StringComparer.Ordinal).ToList();

            // The free-mode folder "My Requests" (an id the code holds) lists its view.
            var folder = await Page(client, "EndUser/Items/GetViews/02736d52-9b2a-cf42-d9cb-8130db28ac0e");
            // Takes the GUID from the first GetView link in the folder's markup; with no link the
            // group is empty and the next assertion fails.
            var viewId = Regex.Match(folder, "/EndUser/Items/GetView/([0-9a-f-]{36})").Groups[1].Value;
            Assert.Contains("data-source=\"/ViewAPI/GetViewData/" + viewId, await Page(client, "EndUser/Items/GetView/" + viewId));

            var items = JObject.Parse(await client.GetStringAsync($"ViewAPI/GetViewData/{viewId}?$orderby=Id/Value desc"))["Items"];
            Assert.Equal(mine, items.Select(i => (string)i["Id"]["Value"]));

            // An OData substringof filter on the title; only SR1's title is expected to contain
            // the text.
            var found = JObject.Parse(await client.GetStringAsync("api/SDK/SearchWIs?$filter=substringof('laptop',Title/Value)"));
            Assert.Equal(new[] { "SR1" }, found["Items"].Select(i => (string)i["Id"]["Value"]));
        }

        [Fact]
        public async Task CommentWithAnUploadedFileIsAddedToTheIncidentAndAnUnknownItemAnswersNotFound()
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");
            var ir1 = await client.IdOf("IR1");
            // One multipart part named files, with file name job.log. Its UTF-8 body is 22 bytes
            // (5+1+2+1+3+1+5+1+3), the size checked below.
            var upload = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("trace of the print job")), "files", "job.log" } };
            // UploadFiles answers a JSON array of ids; Single requires exactly one, and the
            // comment then refers to that id.
            var fileId = (string)JArray.Parse(await (await client.PostAsync("api/Upload/UploadFiles", upload)).Content.ReadAsStringAsync()).Single();

            var answer = await Post(client, "api/EndUser/Forms/AddCommentWithAttachments", new { objectId = ir1, commentText = "The log of a failed job", fileList = new[] { new { name = "job.log", fileId } } });

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            var item = await Context(client, ir1);
            Assert.Contains(item["UserComments"], c => (string)c["Comment"]["Value"] == "The log of a failed job");
            Assert.Contains(item["FileAttachments"], a => (string)a["DisplayName"]["Value"] == "job.log" && (long)a["Size"]["Value"] == 22);
            Assert.Contains(item["ActionLogs"], l => (string)l["ActionType"]["EnumName"] == "System.WorkItem.ActionLogEnum.FileAttached" && (string)l["Description"]["Value"] == "job.log");
            // Once attached, the temporary file named by the upload id must no longer be in
            // App_Data/upload.
            Assert.False(File.Exists(Path.Combine(PortalHost.Output, "wwwroot", "App_Data", "upload", fileId)));

            // A fresh random Guid matches no object, so the action fails; the test expects status
            // 500 with the error page's heading.
            var unknown = await Post(client, "api/EndUser/Forms/CloseRequest", new { objectId = Guid.NewGuid() });
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
            Assert.Contains("<h2>The object was not found.</h2>", await unknown.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SavedChangeRequestKeepsTheChangedProperty()
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");
            var cr1 = await client.IdOf("CR1");
            var item = await Context(client, cr1);
            // Only the title changes; IsDirty is set with it so the posted form context flags that
            // property as changed.
            item["Title"]["Value"] = "Replace the print server in March";
            item["Title"]["IsDirty"] = true;

            var answer = await Post(client, "api/EndUser/Forms/CommitObject", item);

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            // Reads a fresh context, so the title must come from the saved item.
            Assert.Equal("Replace the print server in March", (string)(await Context(client, cr1))["Title"]["Value"]);
        }

        [Fact]
        public async Task AttachmentIsDownloadedWithItsBytesAndMimeTypeThenRemovedWithAnActionLog()
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");
            var ir1 = await client.IdOf("IR1");
            // Single requires IR1 to hold exactly one attachment of that name; its $Id$ serves
            // both the download and the removal.
            var attachment = (await Context(client, ir1))["FileAttachments"].Single(a => (string)a["DisplayName"]["Value"] == "printer-error.txt");
            var attachmentId = (string)attachment["$Id$"]["Value"];

            var download = await client.GetAsync("api/SDK/DownloadAttachment/" + attachmentId);

            Assert.Equal("text/plain", download.Content.Headers.ContentType.MediaType);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Instances, "files", "printer-error.txt")), await download.Content.ReadAsByteArrayAsync());

            var removed = await client.PostAsync($"api/EndUser/Forms/RemoveAttachment?objectId={attachmentId}&wiId={ir1}", new StringContent(""));

            Assert.Equal(HttpStatusCode.OK, removed.StatusCode);
            var item = await Context(client, ir1);
            Assert.DoesNotContain(item["FileAttachments"], a => (string)a["$Id$"]["Value"] == attachmentId);
            Assert.Contains(item["ActionLogs"], l => (string)l["ActionType"]["EnumName"] == "System.WorkItem.ActionLogEnum.FileDeleted" && (string)l["Description"]["Value"] == "printer-error.txt");
        }

        /// <summary>
        /// Each row gives the item, its cancel status, the property holding the result, the result
        /// value and the property that must carry the comment.
        /// </summary>
        [Theory]
        [InlineData("IR1", "IncidentStatusEnum.Resolved", "ResolutionCategory", "IncidentResolutionCategoryEnum.Cancelled", "UserComments")]
        [InlineData("SR1", "ServiceRequestStatusEnum.Canceled", "ImplementationResults", "ServiceRequestImplementationResultsEnum.Canceled", "Comments")]
        [InlineData("CR1", "ChangeStatusEnum.Cancelled", "ImplementationResults", "ChangeImplementationResultsEnum.Cancelled", "Notes")]
        public async Task CancelSetsTheCancelStatusAndResultOfTheItemsClassAndKeepsTheComment(string workItem, string status, string result, string resultValue, string comment)
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");
            var id = await client.IdOf(workItem);

            var answer = await Post(client, "api/EndUser/Forms/CancelRequest", new { objectId = id, commentText = "No longer needed" });

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            var item = await Context(client, id);
            Assert.Equal(status, (string)item["Status"]["EnumName"]);
            Assert.Equal(resultValue, (string)item[result]["EnumName"]);
            // ToString serializes the whole token, so the text is found whether the property is a
            // string or a collection.
            Assert.Contains("No longer needed", item[comment].ToString());
        }

        [Fact]
        public async Task CommittedProjectionRemovesTheComponentMarkedRemovedAndAddsTheNewOne()
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");
            var ir1 = await client.IdOf("IR1");
            var item = await Context(client, ir1);
            // Marks the single related configuration item for removal; Single requires IR1 to have
            // exactly one.
            item["RelatedConfigItems"].Single()["$Removed$"] = new JObject { ["Value"] = true };
            // Cloning an existing comment gives the new one every property the projection expects;
            // it is then marked new, with an empty $Id$.
            var comment = (JObject)item["UserComments"].First.DeepClone();
            comment["$IsNew$"]["Value"] = true;
            comment["$Id$"]["Value"] = Guid.Empty;
            comment["Id"]["Value"] = "c6d2a1f0-0000-4000-8000-0000000000aa";
            comment["Comment"]["Value"] = "Added with the form";
            ((JArray)item["UserComments"]).Add(comment);

            var answer = await Post(client, "api/SDK/CommitObject", item);

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            var saved = await Context(client, ir1);
            Assert.Empty(saved["RelatedConfigItems"]);
            Assert.Contains(saved["UserComments"], c => (string)c["Id"]["Value"] == "c6d2a1f0-0000-4000-8000-0000000000aa" && (string)c["Comment"]["Value"] == "Added with the form");
        }

        /// <summary>
        /// Class ids are passed by constant name and read back by reflection, because InlineData
        /// takes only compile-time values.
        /// </summary>
        [Theory]
        [InlineData(nameof(Constants.Class_System_WorkItem_Incident), "System.WorkItem.Incident.GeneralSetting", "MaxAttachments", "MaxAttachmentSize")]
        [InlineData(nameof(Constants.Class_System_WorkItem_ChangeRequest), "System.GlobalSetting.ChangeSettings", "MaxFileAttachmentsCount", "MaxFileAttachmentSizeinKB")]
        [InlineData(nameof(Constants.Class_System_Domain_User), null, null, null)]
        public async Task AttachmentLimitsComeFromTheSettingsObjectOfTheWorkItemClass(string classConstant, string settingsClass, string count, string size)
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");
            // Properties of the settings object of the given class; for the user row settingsClass
            // is null.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(Instances, "settings.instances.json")))["objects"].SingleOrDefault(o => (string)o["class"] == settingsClass)?["properties"];

            var limits = JObject.Parse(await client.GetStringAsync("api/SDK/GetAttachmentSettings?classId=" + typeof(Constants).GetField(classConstant).GetValue(null)));

            Assert.Equal(settings == null ? new JObject() : new JObject { ["maxAttachmentSize"] = settings[size], ["maxAttachmentCount"] = settings[count] }, limits);
        }

        private static async Task<string> Page(HttpClient client, string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Sends the header of the portal's script client, as the request-offering page
            // requests do too.
            request.Headers.Add("X-RequestedBy", "angularjs");
            return await (await client.SendAsync(request)).Content.ReadAsStringAsync();
        }

        /// <summary>
        /// GetStringAsync throws on a non-success status, so a failing context read fails the test
        /// there.
        /// </summary>
        private static async Task<JObject> Context(HttpClient client, Guid id) =>
            JObject.Parse(await client.GetStringAsync("api/EndUser/Forms/GetFormContext?objectId=" + id));

        /// <summary>
        /// Serializes any body with Json.NET as UTF-8 JSON and leaves the status for the caller to
        /// assert.
        /// </summary>
        private static Task<HttpResponseMessage> Post(HttpClient client, string url, object body) =>
            client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
    }
}
