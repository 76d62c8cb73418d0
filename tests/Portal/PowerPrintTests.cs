/*
 * Signs in as analyst and drives the PowerPrint endpoints with incidents from the data set.
 * Templates are listed per instance and languages per template. Pdf and Print take the template,
 * one instanceId query parameter per instance, and a language name. The first test checks the
 * listings and the PDF file; the second checks the HTML page where placeholders are filled for
 * each instance.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using obsaLin.ITSMPortal.Shared.Helpers;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>PowerPrint lists the notification templates of an instance and prints them; the template's placeholders resolved per instance and language.</summary>
    public class PowerPrintTests : IClassFixture<PortalHost>
    {
        private readonly PortalHost portal;

        public PowerPrintTests(PortalHost portal)
        {
            this.portal = portal;
        }

        [Fact]
        public async Task IncidentsPrintTemplateInItsLanguagesGivesAPdfOfTheIncidents()
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");
            var ir1 = await client.IdOf("IR1");
            var ir2 = await client.IdOf("IR2");
            var sr1 = await client.IdOf("SR1");

            // Assert.Single both requires exactly one template for IR1 and returns it; an SR
            // instance gets none.
            var template = Assert.Single(JArray.Parse(await client.GetStringAsync($"api/PowerPrint/GetTemplates?instanceId={ir1}")));
            var languages = JArray.Parse(await client.GetStringAsync($"api/PowerPrint/GetLanguages?templateId={template["Id"]}"));
            // Repeating instanceId puts both incidents into one file, named from their ids in the
            // order given: PowerPrint_IR1_IR2.pdf.
            var pdf = await client.GetAsync($"api/PowerPrint/Pdf?templateId={template["Id"]}&instanceId={ir1}&instanceId={ir2}&languageName=en-US");

            Assert.Equal("Contoso.Template.Notification.IncidentPrint", (string)template["Name"]);
            Assert.Empty(JArray.Parse(await client.GetStringAsync($"api/PowerPrint/GetTemplates?instanceId={sr1}")));
            Assert.Equal(new[] { "en-US", "de-DE" }, languages.Select(l => (string)l["Name"]));
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
            Assert.Equal("PowerPrint_IR1_IR2.pdf", pdf.Content.Headers.ContentDisposition.FileName);
        }

        /// <summary>
        /// fr-FR is not among the template's languages (en-US and de-DE), so its title and body
        /// come out empty.
        /// </summary>
        [Theory]
        [InlineData("en-US", "<title>Incident IR1;Incident IR2</title>", "<h1>Incident IR1</h1><p>Printer on floor 2 does not print</p>", "<h1>Incident IR2</h1><p>Many printers fail</p>")]
        [InlineData("fr-FR", "<title></title>", "<body></body>", "<body></body>")]
        public async Task PrintResolvesTheTemplatesPlaceholdersAgainstEachInstanceInTheLanguage(string language, string title, string first, string second)
        {
            var client = await portal.SignInAsync("analyst", "Analyst1");
            var ir1 = await client.IdOf("IR1");
            var ir2 = await client.IdOf("IR2");
            var template = JArray.Parse(await client.GetStringAsync($"api/PowerPrint/GetTemplates?instanceId={ir1}"))[0]["Id"];

            // Each instance gets its own heading and paragraph, and the title joins the instances'
            // titles with a semicolon.
            var page = await client.GetStringAsync($"api/PowerPrint/Print?templateId={template}&instanceId={ir1}&instanceId={ir2}&languageName={language}");

            Assert.Contains(title, page);
            Assert.Contains(first, page);
            Assert.Contains(second, page);
        }
    }
}
