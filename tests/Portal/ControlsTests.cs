/*
 * Requests a control's partial view as a signed-in analyst and checks its markup for the layout
 * column and the control's default input.
 */
using System.Threading.Tasks;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>Controls/Get/{controlType} answers the control's partial view, with no model.</summary>
    public class ControlsTests : IClassFixture<PortalHost>
    {
        private readonly PortalHost portal;

        public ControlsTests(PortalHost portal)
        {
            this.portal = portal;
        }

        [Theory]
        [InlineData("stringControl", "<input type=\"text\" maxlength=\"2048\" />")]
        public async Task ControlPartialIsAnsweredWithTheControlsDefaults(string controlType, string field)
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");

            // The control type is taken from the last segment of the URL path.
            var partial = await client.GetStringAsync("Controls/Get/" + controlType);

            Assert.Contains("<div class=\"col-md-6\">", partial);
            Assert.Contains(field, partial);
        }
    }
}
