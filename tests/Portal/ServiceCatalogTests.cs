/*
 * Drives the end-user service catalogue through the portal's HTTP API and one rendered list page,
 * checking which service and request offerings appear. Catalogue flattens the category list into
 * "category: offering titles" strings and Titles reads request offering titles, so most assertions
 * compare plain string sequences. Most tests share one PortalHost. The language test starts its
 * own host with a German default UI culture, and the favourite test relies on its second toggle
 * undoing the first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>
    /// An end user browses the service catalogue of the data set (ScsmData/Instances/catalog.instances.json);
    /// the rules it rests on: published offerings only, the user's language, the favourite toggle.
    /// </summary>
    public class ServiceCatalogTests : IClassFixture<PortalHost>
    {
        /// <summary>
        /// Ids of the Workplace service offering and its new-computer request offering; both go
        /// into URLs and into the expected markup.
        /// </summary>
        private const string Workplace = "3b5d7f91-2c4e-4a6b-9d8f-0e1a2b3c4d01";
        private const string NewComputer = "2a4c6e80-1b3d-4f5a-8c7e-9d0f1a2b3c02";
        private readonly PortalHost portal;

        public ServiceCatalogTests(PortalHost portal)
        {
            this.portal = portal;
        }

        [Fact]
        public async Task EndUserBrowsesTheCatalogueByCategoryDownToTheRequestOfferingsAndSearchesThem()
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");

            Assert.Equal(new[] { "General: General", "Hardware and Devices: Workplace" }, await Catalogue(client));

            // A custom X-RequestedBy header has to be sent, so this uses HttpRequestMessage with
            // SendAsync instead of GetStringAsync, and the answer is read as raw HTML.
            var list = new HttpRequestMessage(HttpMethod.Get, "EndUser/ServiceCatalog/List/" + Workplace);
            list.Headers.Add("X-RequestedBy", "angularjs");
            var page = await (await client.SendAsync(list)).Content.ReadAsStringAsync();
            // The page HTML-encodes the quotes around the id as &#x27;, and the doubled braces in
            // the interpolated string yield one literal closing brace.
            Assert.Contains($"roId: &#x27;{NewComputer}&#x27;}})\">Request a new computer</a>", page);

            // substringof keeps offerings whose title contains help, $top caps the page, and
            // $expand asks for the redirect fields that are asserted below.
            var found = JObject.Parse(await client.GetStringAsync("api/SDK/SearchROs?$filter=substringof('help',Title/Value)&$top=5&$expand=IsRedirect,RedirectURL,IsRedirectToNewTab"));
            var helpdesk = Assert.Single(found["Items"]);
            Assert.Equal("External help desk", (string)helpdesk["Title"]["Value"]);
            Assert.Equal("http://localhost/helpdesk", (string)helpdesk["RedirectURL"]);
            Assert.True((bool)helpdesk["IsRedirect"] && (bool)helpdesk["IsRedirectToNewTab"]);
            // The redirecting offering comes back without a Path.
            Assert.Null(helpdesk["Path"]);
        }

        [Fact]
        public async Task DraftServiceAndRequestOfferingsAreNotListed()
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");

            // Checked on the raw response text, so no title containing (draft) may appear anywhere
            // in it.
            Assert.DoesNotContain("(draft)", await client.GetStringAsync("api/EndUser/ServiceCatalog/GetServiceOfferings"));
            var published = new[] { "Report a printer problem", "Request a new computer", "Request software" };
            // Two different endpoints must return the same published offerings for Workplace, in
            // the same order.
            Assert.Equal(published, Titles(JArray.Parse(await client.GetStringAsync("api/EndUser/ServiceCatalog/GetRequestOfferingsByServiceOffering?soId=" + Workplace))));
            Assert.Equal(published, Titles(JArray.Parse(await client.GetStringAsync("api/ServiceCatalogAPI/GetRequestOfferings?serviceRequestId=" + Workplace))));

            var found = JObject.Parse(await client.GetStringAsync("api/SDK/SearchROs?$filter=substringof('request',Title/Value)&$top=2"));
            // Count is the total number of matches (4), while Items is cut to the $top of 2, so
            // paging leaves the reported total unchanged.
            Assert.Equal(4, (int)found["Count"]);
            Assert.Equal(2, found["Items"].Count());
        }

        [Fact]
        public async Task OfferingsOfTheUsersLanguageAndOfNoLanguageAreListed()
        {
            // A separate host whose default UI culture is configured as de-DE; it is disposed when
            // the block ends.
            using (var german = new PortalHost("--ITSMPortalSettings:LocalizationSettings:DefaultUICulture=de-DE"))
            {
                var client = await german.SignInAsync("enduser", "EndUser1");

                // Under the German culture the Workplace offering shows its German title, while
                // the General category is unchanged.
                Assert.Equal(new[] { "General: General", "Hardware and Devices: Arbeitsplatz" }, await Catalogue(client));
                var found = JObject.Parse(await client.GetStringAsync("api/SDK/SearchROs?$top=10"));
                // $top=10 exceeds the four expected hits, and the titles are sorted first, so only
                // the set is compared and not the search order.
                Assert.Equal(new[] { "External help desk", "Generic request", "Generic request (English)", "Report a printer problem" }, Titles(found["Items"]).OrderBy(t => t));
            }
        }

        [Fact]
        public async Task ToggleFavoriteRoMakesAFavouriteAndASecondCallTakesItBack()
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");

            // The first toggle adds the favourite and answers true, and the featured list then
            // holds it next to the offering that was already featured.
            Assert.True(await Toggle(client, NewComputer));
            Assert.Equal(new[] { "Report a printer problem", "Request a new computer" }, Titles(JArray.Parse(await client.GetStringAsync("api/EndUser/ServiceCatalog/GetFeaturedRequestOfferings"))).OrderBy(t => t));
            // The second toggle removes it and answers false, which restores the earlier featured
            // list for the other tests on the shared host.
            Assert.False(await Toggle(client, NewComputer));
            Assert.Equal(new[] { "Report a printer problem" }, Titles(JArray.Parse(await client.GetStringAsync("api/EndUser/ServiceCatalog/GetFeaturedRequestOfferings"))));
        }

        /// <summary>
        /// Formats each category as "name: title1, title2", for example "Hardware and Devices:
        /// Workplace". Here an offering's Title is a plain string, unlike the Title.Value that
        /// Titles reads.
        /// </summary>
        private static async Task<IEnumerable<string>> Catalogue(HttpClient client) =>
            JArray.Parse(await client.GetStringAsync("api/EndUser/ServiceCatalog/GetServiceOfferings"))
                .Select(c => $"{c["DisplayName"]}: {string.Join(", ", c["Offerings"].Select(o => (string)o["Title"]))}");

        private static IEnumerable<string> Titles(IEnumerable<JToken> offerings) => offerings.Select(o => (string)o["Title"]["Value"]);

        /// <summary>
        /// Posts an empty body; the answer text is the favourite state after the toggle.
        /// </summary>
        private static async Task<bool> Toggle(HttpClient client, string id) =>
            bool.Parse(await (await client.PostAsync("api/EndUser/ServiceCatalog/ToggleFavoriteRo?id=" + id, new StringContent(""))).Content.ReadAsStringAsync());
    }
}
