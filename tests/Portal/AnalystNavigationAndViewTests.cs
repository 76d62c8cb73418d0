/*
 * Runs the analyst side of the portal over HTTP. It covers the navigation tree and its favourites
 * folder, turning a view's favourite on and off, and reading a view's items through its criteria,
 * an OData filter, ordering and paging. Most tests share the class fixture host. A test that needs
 * the image cache files read fresh, or that would change a view's cached columns, starts a
 * PortalHost of its own and disposes it. The view page is opened by calling ViewController.Open on
 * a signed-in request and rendering the result to a string.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using obsaLin.ITSMPortal.Controllers.Shared;
using obsaLin.ITSMPortal.Shared.Helpers;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>
    /// The analyst's navigation tree, favourites and view data through the real Startup,
    /// the view page through its code behind the licence gate (AnalystArea).
    /// </summary>
    public class AnalystNavigationAndViewTests : IClassFixture<PortalHost>
    {
        // Elements of the data's Contoso.ServiceManager.Configuration pack (ids by the SCSM id rule).
        private static readonly Guid ServiceDesk = new Guid("9d027f88-6225-6581-ed4f-5fce67f8bc9b");
        private static readonly Guid IncidentsAssignedToMe = new Guid("0ccaf545-7602-9c51-8eca-ed1bad3919c7");
        private static readonly Guid AllWorkItems = new Guid("b5ec705a-cd2c-ff39-c324-b2c9dcdaa316");

        /// <summary>
        /// Comes from the class fixture, so every test here uses this one host, and favourites
        /// written through it stay visible to the other tests.
        /// </summary>
        private readonly PortalHost portal;

        public AnalystNavigationAndViewTests(PortalHost portal)
        {
            this.portal = portal;
        }

        [Fact]
        public async Task NavigationTreeHoldsTheFavoritesAndTheFoldersAndViewsPublishedToThePortal()
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");

            var root = JArray.Parse(await client.GetStringAsync("api/NavigationAPI/LoadRootFolders"));
            // Order matters: the favourites folder comes first, ahead of the folder published to
            // the portal.
            Assert.Equal(new[] { Constants.Folder_Favorites, ServiceDesk }, root.Select(f => (Guid)f["Id"]));
            var desk = JObject.Parse(await client.GetStringAsync("api/NavigationAPI/LoadFolders/" + ServiceDesk));
            // The folder's views are compared by display name, in the order the API lists them.
            Assert.Equal(new[] { "All work items", "Incidents assigned to me" }, desk["Views"].Select(v => (string)v["DisplayName"]));
            var favorites = JObject.Parse(await client.GetStringAsync("api/NavigationAPI/LoadFolders/" + Constants.Folder_Favorites));
            // The data holds one favourite view. This assertion holds only because the favourite
            // toggle test, which shares this host, ends with that list restored.
            Assert.Equal(new[] { IncidentsAssignedToMe }, favorites["Views"].Select(v => (Guid)v["Id"]));

            // Every host of the run shares the image cache files, and a host that reads them while another writes them
            // keeps an element's image ids without the images; a host of its own without those files reads them anew.
            foreach (var file in Directory.GetFiles(Path.Combine(PortalHost.Output, "wwwroot", "App_Data", "cache"), "*.json"))
            {
                File.Delete(file);
            }
            // The using block disposes the new host at its end, so the shared fixture is left
            // running as it was.
            using (var own = new PortalHost())
            {
                // The image is read through the new host, not the fixture, and must equal the
                // pack's PNG file byte for byte.
                var image = await (await own.SignInAsync("analyst", "Analyst1")).GetAsync("api/NavigationAPI/GetViewImage/" + AllWorkItems);
                Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
                Assert.Equal(File.ReadAllBytes(Path.Combine(PortalHost.Output, "ScsmData", "ManagementPacks", "contoso.view16.png")), await image.Content.ReadAsByteArrayAsync());
            }
        }

        [Fact]
        public async Task ChangeViewFavoriteAddsTheViewAndTheNextCallRemovesIt()
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");
            // One URL serves both directions: each post toggles the view's favourite state, so the
            // same request is posted twice.
            var change = "api/ViewAPI/ChangeViewFavorite?viewId=" + AllWorkItems + "&ordinal=2";

            // 201 Created means the view was added to the favourites.
            Assert.Equal(HttpStatusCode.Created, (await client.PostAsync(change, new StringContent(""))).StatusCode);
            Assert.Equal("true", await client.GetStringAsync("api/ViewAPI/IsFavoriteView?viewId=" + AllWorkItems));
            Assert.Contains(JArray.Parse(await client.GetStringAsync("api/ViewAPI/FavoriteViews")), v => (Guid)v["Id"] == AllWorkItems);

            // A second post on a view that is now a favourite removes it and answers 204 No
            // Content.
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync(change, new StringContent(""))).StatusCode);
            Assert.Equal("false", await client.GetStringAsync("api/ViewAPI/IsFavoriteView?viewId=" + AllWorkItems));
            // The list is back to the single favourite of the data, which the navigation test on
            // the shared host also expects.
            Assert.Equal(new[] { IncidentsAssignedToMe }, JArray.Parse(await client.GetStringAsync("api/ViewAPI/FavoriteViews")).Select(v => (Guid)v["Id"]));
        }

        [Fact]
        public async Task ViewDataComesFromTheViewsTargetAndCriteriaAndItsPageFromItsColumns()
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");

            // A class view whose criteria is [me]: the incidents assigned to the analyst.
            var mine = JObject.Parse(await client.GetStringAsync("ViewAPI/GetViewData/" + IncidentsAssignedToMe));
            // Only IR1 is assigned to the analyst, so the [me] criteria resolves to the signed-in
            // user.
            Assert.Equal(new[] { "IR1" }, mine["Items"].Select(i => (string)i["Id"]["Value"]));
            Assert.Equal("Active", (string)mine["Items"][0]["Status"]["Value"]);
            // A projection view: each item with its components.
            var sr1 = JObject.Parse(await client.GetStringAsync("ViewAPI/GetViewData/" + AllWorkItems + "?$filter=Id/Value eq 'SR1'"));
            // The $filter narrows the projection to SR1, whose AssignedTo component carries the
            // analyst's user name.
            Assert.Equal("analyst", (string)sr1["Items"].Single()["AssignedTo"]["UserName"]["Value"]);
            Assert.Equal("GridViewType", await client.GetStringAsync("api/ViewAPI/GetViewType/" + AllWorkItems));
            // LoadView asks for up to 60 rows starting at index 0, and it answers the view's
            // column definitions along with its objects.
            var loaded = JObject.Parse(await client.GetStringAsync("api/ViewAPI/LoadView?id=" + AllWorkItems + "&index=0&counToFetch=60"));
            // The columns come back in the view's order, with $LastModified$ named as it stands.
            Assert.Equal(new[] { "Id", "Title", "$LastModified$" }, loaded["ColumnList"].Select(c => (string)c["Property"]));

            // Skips HTTP: the controller is built for a signed-in analyst, so Open can be called
            // directly and its result rendered.
            var view = portal.SignedInRequest("analyst", "Analyst1").Controller<ViewController>("Open");
            var page = Assert.IsType<ViewResult>(view.Open(IncidentsAssignedToMe));
            // The page's view is chosen by the view type, the same name GetViewType returns over
            // HTTP.
            Assert.Equal("GridViewType", page.ViewName);
            // The rendered markup carries the grid's column bindings as e-field attributes.
            Assert.Contains("e-field=\"Status.Value\"", view.Render(page));

            // LoadView reads as the user too: [me] is the analyst. (A host of its own: loading a view changes the
            // columns of its cached parser.)
            using (var own = new PortalHost())
            {
                var analyst = await own.SignInAsync("analyst", "Analyst1");
                // Called without paging arguments, LoadView still returns only the analyst's
                // incident.
                Assert.Equal(new[] { "IR1" }, JObject.Parse(await analyst.GetStringAsync("api/ViewAPI/LoadView?id=" + IncidentsAssignedToMe))["ObjectList"].Select(i => (string)i["Id"]["Value"]));
            }
        }

        [Fact]
        public async Task AFilterNarrowsTheViewsCriteriaAndAFilterOnAPropertyTheClassLacksIsRefused()
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");
            // 'rinter' matches both 'Printer' and 'printer' whatever the case of the first letter,
            // and ordering by Id keeps the expected lists stable.
            var printers = "?$filter=substringof('rinter',Title/Value)&$orderby=Id/Value";

            var all = JObject.Parse(await client.GetStringAsync("ViewAPI/GetViewData/" + AllWorkItems + printers));
            // Across all work items, two titles contain the text.
            Assert.Equal(new[] { "IR1", "IR2" }, all["Items"].Select(i => (string)i["Id"]["Value"]));
            var mine = JObject.Parse(await client.GetStringAsync("ViewAPI/GetViewData/" + IncidentsAssignedToMe + printers));
            // The filter is added to the view's own [me] criteria rather than replacing it: IR2
            // matches the text but is not assigned to the analyst.
            Assert.Equal(new[] { "IR1" }, mine["Items"].Select(i => (string)i["Id"]["Value"]));
            // Comparing the substringof call with true must select the same items as the bare
            // call.
            var comparedWithTrue = JObject.Parse(await client.GetStringAsync("ViewAPI/GetViewData/" + AllWorkItems + "?$filter=substringof('rinter',Title/Value) eq true&$orderby=Id/Value"));
            Assert.Equal(new[] { "IR1", "IR2" }, comparedWithTrue["Items"].Select(i => (string)i["Id"]["Value"]));

            // Cost is not a property of the incident class, so the query cannot be built.
            var lacking = await client.GetAsync("ViewAPI/GetViewData/" + IncidentsAssignedToMe + "?$filter=Cost/Value eq 1");
            // The parse failure comes back as a server error whose body carries the message.
            Assert.Equal(HttpStatusCode.InternalServerError, lacking.StatusCode);
            // The body is HTML-decoded so that the quotes in the message can be matched literally.
            Assert.Contains("Unable to parse filter value 'Cost/Value eq 1' for type System.WorkItem.Incident", WebUtility.HtmlDecode(await lacking.Content.ReadAsStringAsync()));
        }

        [Fact]
        public async Task PagingSkipsAndTakesInTheOrderAskedAndCountsTheWholeView()
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");
            // The full ordered id list is the reference the page is checked against.
            var ordered = JObject.Parse(await client.GetStringAsync("ViewAPI/GetViewData/" + AllWorkItems + "?$orderby=Id/Value"))["Items"].Select(i => (string)i["Id"]["Value"]).ToList();

            var page = JObject.Parse(await client.GetStringAsync($"ViewAPI/GetViewData/{AllWorkItems}?$orderby=Id/Value&$skip=2&$top=3"));
            // Count is the size of the whole view, not of the page. With six items A to F, the
            // page holds C, D and E, but Count is 6.
            Assert.Equal(ordered.Count, (int)page["Count"]);
            // Skip 2 and take 3 must give the same slice of the same order as the reference list.
            Assert.Equal(ordered.Skip(2).Take(3), page["Items"].Select(i => (string)i["Id"]["Value"]));
        }
    }
}
