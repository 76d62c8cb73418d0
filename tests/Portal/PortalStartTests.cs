/*
 * Uses a client that is not signed in against the class's shared host and checks four answers in
 * turn. These are the end-user shell at the root, a redirect from the analyst area to the
 * no-licence page, the not-found error page and the localized strings script.
 */
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>The portal started as the README says answers its shells, its error pages and its scripts.</summary>
    public class PortalStartTests : IClassFixture<PortalHost>
    {
        private readonly PortalHost portal;

        public PortalStartTests(PortalHost portal)
        {
            this.portal = portal;
        }

        [Fact]
        public async Task StartedPortalAnswersTheEndUserShellTheNoLicensePageTheErrorPagesAndTheLocalizedStrings()
        {
            var client = portal.Client();

            var root = await client.GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, root.StatusCode);
            Assert.Contains("<title>Self-service portal</title>", await root.Content.ReadAsStringAsync());

            // Without a licence the analyst area is not served; the Location is compared as the
            // raw relative path the portal sends.
            var analyst = await client.GetAsync("/Analyst");
            Assert.Equal(HttpStatusCode.Redirect, analyst.StatusCode);
            Assert.Equal("/Error/NoLicense", analyst.Headers.Location.OriginalString);

            var notFound = await client.GetAsync("/Error/NotFound");
            Assert.Equal(HttpStatusCode.OK, notFound.StatusCode);
            Assert.Contains("Not found", await notFound.Content.ReadAsStringAsync());

            var strings = await client.GetAsync("/DynamicScripts/LocalizedStrings");
            Assert.Equal(HttpStatusCode.OK, strings.StatusCode);
            Assert.Equal("application/javascript", strings.Content.Headers.ContentType.MediaType);
            // Matches an exact JSON key and value, so a changed message or a different
            // serialization fails.
            Assert.Contains("\"LogonErrorGeneral\":\"The user name or password is not correct.\"", await strings.Content.ReadAsStringAsync());
        }
    }
}
