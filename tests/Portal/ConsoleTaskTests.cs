/*
 * Fetches the command-line console tasks of an incident through the portal's API and follows the
 * $Context/...$ seed paths of their arguments to related objects. FollowAsync posts one path
 * element for an object id and returns what it reached. A path taken from the task list and a path
 * resolved locally by PathElementUtility therefore go through the same call.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>The command-line console tasks of an object; the $Context/...$ paths of their arguments.</summary>
    public class ConsoleTaskTests : IClassFixture<PortalHost>
    {
        private readonly PortalHost portal;

        public ConsoleTaskTests(PortalHost portal)
        {
            this.portal = portal;
        }

        [Fact]
        public async Task IncidentGetsItsCommandLineTaskWhoseSeedPathLeadsToTheIncidentsId()
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");
            var ir1 = await client.IdOf("IR1");

            // The incident has exactly one command-line task, and that task has exactly one seed
            // path.
            var task = Assert.Single(JArray.Parse(await client.GetStringAsync($"api/ConsoleTaskAPI/GetCommandLineTasks?emoId={ir1}")));
            var seedPath = Assert.Single(task["Parameters"]["CommandParametersSeedPaths"]);
            // Following the seed path from IR1 must reach IR1 itself.
            var followed = await FollowAsync(client, ir1, seedPath);

            Assert.Equal("Contoso.Task.PingAffectedComputer", (string)task["Name"]);
            Assert.Equal("explorer.exe", (string)task["Parameters"]["Application"]);
            Assert.Equal("IR1", (string)Assert.Single(followed)["Id"]["Value"]);
        }

        [Theory]
        [InlineData("$Context/Property[Type='WorkItem!System.WorkItem']/Title$", "Title", "Printer on floor 2 does not print")]
        [InlineData("$Context/Path[Relationship='WorkItem!System.WorkItemAffectedUser']/Property[Type='System!System.Domain.User']/UserName$", "UserName", "enduser")]
        public async Task SeedPathOfATaskArgumentResolvesAgainstThePackAndLeadsToTheRelatedObjects(string path, string property, string value)
        {
            var mg = PortalData.Connect();
            var pack = mg.ManagementPacks.GetManagementPacks().Single(p => p.Name == "Contoso.ServiceManager.Configuration");
            var client = await portal.SignInAsync("analyst", "Analyst1");
            var ir1 = await client.IdOf("IR1");

            // The text mixes plain command-line characters with two $...$ paths. Each path found
            // becomes one element in order, resolved with the pack's WorkItem! and System!
            // aliases.
            var elements = PathElementUtility.ProcessPathStrings(@"\\share\" + path + @"\$Context/Property[Type='WorkItem!System.WorkItem']/NoSuchProperty$", pack, mg);

            // The path naming a property the class lacks resolves to null, and it keeps its place
            // in the list.
            Assert.Null(elements[1]);
            // The resolved element keeps the path text without the characters around it.
            Assert.Equal(path, elements[0]["FullPath"]);
            // The element is serialised to JSON and followed from IR1, and exactly one object must
            // be reached.
            var related = Assert.Single(await FollowAsync(client, ir1, JToken.FromObject(elements[0])));
            Assert.Equal(value, (string)related[property]["Value"]);
        }

        private static async Task<JArray> FollowAsync(HttpClient client, Guid id, JToken pathElement)
        {
            // The body wraps the single element in a pathElements array.
            var body = new StringContent(new JObject { ["pathElements"] = new JArray(pathElement) }.ToString(Formatting.None), Encoding.UTF8, "application/json");
            var answer = await client.PostAsync($"api/ConsoleTaskAPI/GetRelatedObjectByPaths?id={id}", body);
            // Only the first result is read, matching the single element sent.
            return (JArray)JArray.Parse(await answer.Content.ReadAsStringAsync())[0]["RelatedObjects"];
        }
    }
}
