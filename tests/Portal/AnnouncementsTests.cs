/*
 * Checks the end user's announcements, grouped by the last segment of the priority name, against
 * the knowledge data file the portal runs on. It also checks that a dismissal marks only the
 * dismissing user's entry. Each test starts and disposes a host of its own, because a stored
 * dismissal would show up in later reads. The second test reads the dismissal records back through
 * the management SDK to count them and check their id.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Newtonsoft.Json.Linq;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>The signed-in user's announcements by priority, and their dismissal.</summary>
    public class AnnouncementsTests
    {
        [Fact]
        public async Task EndUserReadsTheAnnouncementsOfItsLanguageOrOfNoneByPriorityAndDismissesOne()
        {
            using (var portal = new PortalHost())
            {
                var client = await portal.SignInAsync("enduser", "EndUser1");
                // The user's language is English (en-US); announcements in German are left out.
                var expected = string.Join("|", KnowledgeData.Objects("System.Announcement.Item")
                    .Where(a => a["Language"] == null || new CultureInfo((int)a["Language"]).TwoLetterISOLanguageName == "en")
                    .GroupBy(a => ((string)a["Priority"]).Split('.').Last()).OrderBy(g => g.Key)
                    .Select(g => g.Key + ":" + string.Join(",", g.Select(a => (string)a["Id"]).OrderBy(i => i))));

                // Both sides are flattened to the same text, with groups in key order and ids
                // sorted within each group, for example 'Critical:A1,A2|Low:A3'. The response's
                // groups must therefore come in that order as well.
                var groups = await Announcements(client);
                Assert.Equal(expected, string.Join("|", groups.Properties().Select(p => p.Name + ":" + string.Join(",", p.Value.Select(a => (string)a["Id"]["Value"]).OrderBy(i => i)))));
                // No announcement starts out dismissed for this user.
                Assert.All(groups.Properties().SelectMany(p => p.Value), a => Assert.False((bool)a["_dismissed"]));

                // Takes the first Critical announcement. It is dismissed by its internal $Id$,
                // while the lists are compared by its Id.
                var critical = groups["Critical"][0];
                await Dismiss(client, (string)critical["$Id$"]["Value"]);

                // Exactly the dismissed announcement now carries _dismissed; every other one stays
                // false.
                var dismissed = (await Announcements(client)).Properties().SelectMany(p => p.Value).Where(a => (bool)a["_dismissed"]);
                Assert.Equal(new[] { (string)critical["Id"]["Value"] }, dismissed.Select(a => (string)a["Id"]["Value"]));
            }
        }

        [Fact]
        public async Task ADismissalIsOneRecordPerUserAndAnnouncementUnderTheIdUtilsKeyAndLeavesOtherUsersAlone()
        {
            using (var portal = new PortalHost())
            {
                var enduser = await portal.SignInAsync("enduser", "EndUser1");
                // The internal id is taken as a Guid, because it is needed both for the dismissal
                // call and to derive the record's key.
                var announcement = (await Announcements(enduser))["Critical"][0]["$Id$"]["Value"].ToObject<System.Guid>();
                await Dismiss(enduser, announcement.ToString());
                // A second dismissal of the same announcement must not add a second record.
                await Dismiss(enduser, announcement.ToString());

                var analyst = await portal.SignInAsync("analyst", "Analyst1");
                // Another user still sees the announcement as not dismissed.
                Assert.False((bool)(await Announcements(analyst))["Critical"][0]["_dismissed"]);

                // The host's store, read back through the SDK.
                var mg = new EnterpriseManagementGroup(new EnterpriseManagementConnectionSettings("localhost"));
                // The user's instance id, built from domain and user name, is the first key
                // property of the record.
                var user = IdUtils.GetUserInstanceId("CONTOSO", "enduser");
                // The expected record id is derived from the class and both key values in D
                // format, so one user and one announcement map to exactly one id.
                var key = IdUtils.GetManagedEntityInstanceIdAsGuid(Constants.Class_obsaLin_UserPreference_AnnouncementDismissed, new ReadOnlyCollection<IdUtils.KeyProperty>(new List<IdUtils.KeyProperty>
                {
                    new IdUtils.KeyProperty(Constants.PropertyId_obsaLin_UserPreference_AnnouncementDismissed_User, false, user.ToString("D")),
                    new IdUtils.KeyProperty(Constants.PropertyId_obsaLin_UserPreference_AnnouncementDismissed_Announcement, false, announcement.ToString("D"))
                }));
                // Reads every record of the dismissal class in the store, not just this user's.
                var records = mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(mg.EntityTypes.GetClass(Constants.Class_obsaLin_UserPreference_AnnouncementDismissed), ObjectQueryOptions.Default).ToList();
                // There is exactly one record with the derived id: the repeated dismissal did not
                // duplicate it, and the analyst has none.
                Assert.Equal(new[] { key }, records.Select(r => r.Id));
            }
        }

        private static async Task<JObject> Announcements(HttpClient client) =>
            JObject.Parse(await client.GetStringAsync("api/EndUser/Announcements/GetAnnouncements"));

        /// <summary>
        /// EnsureSuccessStatusCode throws when the dismissal fails, which fails the test at the
        /// call.
        /// </summary>
        private static async Task Dismiss(HttpClient client, string announcementId) =>
            (await client.PostAsync("api/EndUser/Announcements/DismissAnnouncements?announcementIds=" + announcementId, new StringContent(""))).EnsureSuccessStatusCode();
    }

    /// <summary>The knowledge articles and announcements of the data the portal runs on (ScsmData of its build output).</summary>
    internal static class KnowledgeData
    {
        /// <summary>The properties of the objects of a class, by name.</summary>
        public static IEnumerable<JObject> Objects(string className) =>
            JObject.Parse(File.ReadAllText(Path.Combine(PortalHost.Output, "ScsmData", "Instances", "knowledge.instances.json")))["objects"]
                .Where(o => (string)o["class"] == className).Select(o => (JObject)o["properties"]);
    }
}
