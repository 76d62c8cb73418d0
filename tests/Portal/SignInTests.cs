using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>Sign in through the real Startup and read the current user; the logon results the sign-in answers.</summary>
    public class SignInTests : IClassFixture<PortalHost>
    {
        private readonly PortalHost portal;

        public SignInTests(PortalHost portal)
        {
            this.portal = portal;
        }

        [Fact]
        public async Task SignedInUserReadsItsOwnScsmUser()
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");

            var user = JObject.Parse(await client.GetStringAsync("api/SDK/GetCurrentUser"));

            Assert.Equal("CONTOSO", (string)user["Domain"]["Value"]);
            Assert.Equal("enduser", (string)user["UserName"]["Value"]);
            Assert.Equal("enduser", (string)JObject.Parse(await client.GetStringAsync("api/SDK/KeepAlive"))["UserName"]);

            // A sign-in posted before any request started the session keeps the user signed in too.
            var direct = portal.Client();
            (await direct.PostAsync("api/Auth/Login", new FormUrlEncodedContent(new Dictionary<string, string> { { "userName", "enduser" }, { "password", "EndUser1" } }))).EnsureSuccessStatusCode();
            Assert.Equal("enduser", (string)JObject.Parse(await direct.GetStringAsync("api/SDK/KeepAlive"))["UserName"]);
        }

        [Theory]
        [InlineData("enduser", "wrong", "LogonErrorGeneral")]
        [InlineData("nosuchuser", "EndUser1", "LogonErrorNoSuchUser")]
        public async Task FailedLogonAnswers500WithTheLocalizedTextAndSignsNobodyIn(string userName, string password, string message)
        {
            var client = portal.Client();
            await client.GetAsync("api/Auth/Login");

            var response = await client.PostAsync("api/Auth/Login", new FormUrlEncodedContent(new Dictionary<string, string> { { "userName", userName }, { "password", password } }));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal(English(message), await response.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/SDK/KeepAlive")).StatusCode);
        }

        [Fact]
        public async Task AnonymousVisitorRunsAsTheSitesAnonymousAccountWithOrWithoutItsDomain()
        {
            // The IIS configuration stand-in reads the file beside its assembly, here the tests' output.
            var config = Path.Combine(Path.GetDirectoryName(typeof(SignInTests).Assembly.Location), "applicationHost.config");
            var original = File.ReadAllText(config);
            try
            {
                using (var anonymous = new PortalHost("--ITSMPortalSettings:EndUserPortalSettings:EnableAnonymousAccess=true"))
                {
                    foreach (var account in new[] { @"CONTOSO\portalanon", "portalanon" })
                    {
                        File.WriteAllText(config, original.Replace(@"CONTOSO\portalanon", account));

                        var user = JObject.Parse(await anonymous.Client().GetStringAsync("api/SDK/GetCurrentUser"));

                        Assert.Equal("portalanon", (string)user["UserName"]["Value"]);
                    }
                }
            }
            finally
            {
                File.WriteAllText(config, original);
            }
        }

        private static string English(string key) =>
            (string)XDocument.Load(Path.Combine(PortalHost.Output, "Resources", "GlobalStrings.en.resx")).Root
                .Elements("data").Single(d => (string)d.Attribute("name") == key).Element("value");
    }
}
