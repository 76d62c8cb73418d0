/*
 * Checks the end user's knowledge base against the knowledge data file: the tree, the recent,
 * featured and category lists, one article's details, its view counter, ratings, and both the
 * full-text and property searches. Readable is the expected set, filtered from that data. Every
 * test starts and disposes a host of its own, because counting views, voting and the search
 * setting change what later reads return.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>The knowledge base of an end user: tree, lists, article, rating, views and search.</summary>
    public class KnowledgeBaseTests
    {
        /// <summary>Published, not pending delete, of no language or of the user's (English).</summary>
        private static readonly List<JObject> Readable = KnowledgeData.Objects("System.Knowledge.Article")
            .Where(a => (string)a["Status"] == "System.Knowledge.StatusEnum.Published" && (string)a["ObjectStatus"] != "System.ConfigItem.ObjectStatusEnum.PendingDelete"
                && ((int)a["PrimaryLocaleID"] == 0 || new CultureInfo((int)a["PrimaryLocaleID"]).TwoLetterISOLanguageName == "en")).ToList();

        [Fact]
        public async Task EndUserBrowsesReadsCountsAndSearchesThePublishedArticlesOfItsLanguage()
        {
            using (var portal = new PortalHost())
            {
                var client = await portal.SignInAsync("enduser", "EndUser1");
                // The ids are sorted, since the lists are compared as sets of article ids.
                var readable = Readable.Select(a => (string)a["ArticleId"]).OrderBy(i => i).ToList();

                var tree = JArray.Parse(await client.GetStringAsync("api/EndUser/KB/GetKBTree"));
                // Collects the article ids of every node at any depth of the tree.
                Assert.Equal(readable, tree.SelectTokens("$..Articles[*].ArticleId.Value").Select(t => (string)t).OrderBy(i => i));
                // Recent lists every readable article.
                Assert.Equal(readable, Ids(await client.GetStringAsync("api/EndUser/KB/GetKBRecent")));
                // Featured articles carry a tag whose name ends in .Featured; an article with no
                // tag counts as not featured.
                Assert.Equal(Readable.Where(a => ((string)a["Tag"] ?? "").EndsWith(".Featured")).Select(a => (string)a["ArticleId"]), Ids(await client.GetStringAsync("api/EndUser/KB/GetKBFeatured")));
                // Under a category: the articles of the category and of the categories below it.
                var hardware = tree.Single(c => (string)c["DisplayName"] == "Hardware");
                // The category check matches on the category's enum name, so articles in
                // subcategories of Hardware count too.
                Assert.Equal(Readable.Where(a => ((string)a["Category"]).Contains(".Hardware")).Select(a => (string)a["ArticleId"]), Ids(await client.GetStringAsync("api/EndUser/KB/GetKBArticles?articleId=" + hardware["Id"])));

                // Takes the first article of the first subcategory under Hardware.
                var article = hardware.SelectToken("Categories[0].Articles[0]");
                // The internal $Id$ addresses the article in the detail, counter and rating calls,
                // while ArticleId is the readable id.
                var id = (string)article["$Id$"]["Value"];
                var data = Readable.Single(a => (string)a["ArticleId"] == (string)article["ArticleId"]["Value"]);
                var details = JObject.Parse(await client.GetStringAsync("api/EndUser/KB/GetKBDetails?id=" + id));
                // The article's content is an RTF file named in the data.
                var rtf = File.ReadAllText(Path.Combine(PortalHost.Output, "ScsmData", "Instances", (string)data["EndUserContent"]["file"]));
                // The text of the first run set at \fs20, up to its \par, must appear in the
                // content as parsed for the end user.
                Assert.Contains(Regex.Match(rtf, @"\\fs20 (.*?)\\par").Groups[1].Value, (string)details["ParsedEndUserContent"]);
                Assert.Equal("printer-error.txt", (string)details["FileAttachments"][0]["DisplayName"]["Value"]);
                // The data already holds a vote of 4 stars by this user.
                Assert.Equal(4, (int)details["UserHasVote"]);

                (await client.PostAsync("api/EndUser/KB/IncreaseViewsCounter?kbId=" + id, new StringContent(""))).EnsureSuccessStatusCode();
                // One call to the counter adds exactly one view to the count held in the data.
                Assert.Equal((int)data["ViewsCount"] + 1, (int)JObject.Parse(await client.GetStringAsync("api/EndUser/KB/GetKBDetails?id=" + id))["ViewsCount"]["Value"]);

                // The draft about the VPN is not found, the published one is.
                Assert.Equal(new[] { "KA3" }, Ids(await client.GetStringAsync("api/EndUser/KB/SearchKb?searchString=vpn")));
                // Within the user's languages: the German article about the printer is not found.
                Assert.Equal(new[] { "KA1" }, Ids(await client.GetStringAsync("api/EndUser/KB/SearchKb?searchString=printer")));
                // The SDK search without a search string counts every readable article.
                Assert.Equal(readable.Count, (int)JObject.Parse(await client.GetStringAsync("api/SDK/SearchKBs"))["Count"]);
            }
        }

        [Fact]
        public async Task ARatingKeepsTheRoundedAverageAndCountAndTheUsersLastVote()
        {
            using (var portal = new PortalHost())
            {
                var client = await portal.SignInAsync("enduser", "EndUser1");
                // KA1 is found by its ArticleId and then addressed by its internal $Id$.
                var id = (string)JArray.Parse(await client.GetStringAsync("api/EndUser/KB/SearchKb?searchString=KA1"))[0]["$Id$"]["Value"];

                // The data has 4 stars from 1 vote (the user's): (4 * 1 + 1) / 2 = 2.5 rounds to even, 2.
                var rating = await Rate(client, id, 1);
                // The values are compared in the order stars, count, then the user's vote.
                Assert.Equal(new[] { 2, 2, 1 }, new[] { (int)rating["Rating"]["TotalRatingStars"]["Value"], (int)rating["Rating"]["TotalRatingCount"]["Value"], (int)rating["UserHasVote"] });
                // Each vote appends a line to the article's comment log with the user's display
                // name, the stars and the comment.
                Assert.EndsWith("User: End User, Rating: 1\r\nComments: \r\nrated 1\r\n\r\n", (string)rating["Rating"]["RatingComments"]["Value"]);

                // An article with no rating gets one: the first vote is the average.
                var unrated = (string)JArray.Parse(await client.GetStringAsync("api/EndUser/KB/SearchKb?searchString=KA3"))[0]["$Id$"]["Value"];
                rating = await Rate(client, unrated, 3);
                Assert.Equal(new[] { 3, 1, 3 }, new[] { (int)rating["Rating"]["TotalRatingStars"]["Value"], (int)rating["Rating"]["TotalRatingCount"]["Value"], (int)rating["UserHasVote"] });
            }
        }

        [Fact]
        public async Task WithoutFullTextTheSearchMatchesTheConfiguredPropertiesElseArticleIdTitleAbstractAndKeywords()
        {
            using (var portal = new PortalHost())
            {
                var client = await portal.SignInAsync("enduser", "EndUser1");
                // With full text off, the default search finds KA3 by its ArticleId.
                Assert.Equal(new[] { "KA3" }, Ids(await client.GetStringAsync("api/EndUser/KB/SearchKb?disableFullSearch=true&searchString=KA3")));
                // 'remote' is found in one of the default fields other than ArticleId.
                Assert.Equal(new[] { "KA3" }, Ids(await client.GetStringAsync("api/EndUser/KB/SearchKb?disableFullSearch=true&searchString=remote")));
                // Within the user's languages: the German article is not found.
                Assert.Empty(Ids(await client.GetStringAsync("api/EndUser/KB/SearchKb?disableFullSearch=true&searchString=Papierstau")));
            }
            // This setting, passed to the host as a configuration argument, limits the searched
            // properties to Title alone.
            using (var portal = new PortalHost("--ITSMPortalSettings:EndUserPortalSettings:KBNonFullTextSearchProperties:0=Title"))
            {
                var client = await portal.SignInAsync("enduser", "EndUser1");
                // ArticleId is no longer searched, so KA3 is not found by its id.
                Assert.Empty(Ids(await client.GetStringAsync("api/EndUser/KB/SearchKb?disableFullSearch=true&searchString=KA3")));
                // KA3's title still matches VPN.
                Assert.Equal(new[] { "KA3" }, Ids(await client.GetStringAsync("api/EndUser/KB/SearchKb?disableFullSearch=true&searchString=VPN")));
            }
        }

        /// <summary>
        /// Extracts the ArticleId values of a result array and sorts them, so the order of the
        /// answer does not matter.
        /// </summary>
        private static List<string> Ids(string articles) =>
            JArray.Parse(articles).Select(a => (string)a["ArticleId"]["Value"]).OrderBy(i => i).ToList();

        /// <summary>
        /// Posts the vote and returns the article's details as they read afterwards.
        /// </summary>
        private static async Task<JObject> Rate(HttpClient client, string id, int stars)
        {
            var body = new JObject { ["KbId"] = id, ["Rating"] = stars, ["CommentText"] = "rated " + stars };
            var response = await client.PostAsync("api/EndUser/KB/SetKBRating", new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            // A refused vote fails the test here rather than in the later read.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(await client.GetStringAsync("api/EndUser/KB/GetKBDetails?id=" + id));
        }
    }
}
