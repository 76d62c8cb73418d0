/*
 * Registers the portal extension in a connected group, then reads the single portal element of the
 * Test.Offerings pack and checks its configuration, questions and mapping.
 */
using System.Linq;
using Jaldania.ITSMPortal.Shared.RO;
using Xunit;

namespace ITSMPortal.Tests.Shared
{
    public class ManagementPackPortalElementTests
    {
        [Fact]
        public void ReadsTheOfferingsPortalElementOnceTheExtensionIsRegistered()
        {
            var mg = ScsmTestData.Connect();
            // Registration comes first, and the element type is retrieved from the pack's
            // extensions only after it.
            ExtensionRegistrator.RegisterExtension(mg);
            Assert.True(ExtensionRegistrator.CheckExtensionInstalled(mg));

            var mp = mg.ManagementPacks.GetManagementPacks().Single(m => m.Name == "Test.Offerings");
            var element = mp.Extensions.Retrieve<ManagementPackPortalElement>().Single();

            Assert.Equal("ITSMPortal_Offering1", element.Name);
            var config = new RequestOfferingConfiguration(element.Configuration);
            Assert.True(config.IsOpenRODirectly);
            Assert.False(config.IsUseSummary);

            // Sorting by Ordinal makes indexes 0 and 1 stable.
            var questions = element.Questions.OrderBy(q => q.Ordinal).ToList();
            Assert.Equal(new[] { "Printer", "Details" }, questions.Select(q => q.PageTitle));
            Assert.Null(questions[0].Sources);
            Assert.True(questions[1].IsPageBreak);
            // The second question depends on question 0 being Equal to Laser; the tuple checks all
            // four fields in one assertion.
            var depend = questions[1].Sources.DependFromValue.Single();
            Assert.Equal((0, "Equal", "Laser", true), (depend.DependFrom, depend.Operator, depend.Value, depend.Enabled));
            // Configuration.Data holds the raw XML fragment as text.
            Assert.Equal("<UsePaging>True</UsePaging>", questions[1].Configuration.Data);

            var mapping = element.MultiMappings.Single();
            Assert.Equal("{0} - {1}", mapping.Template);
            Assert.Equal("$Context/Property[Type='System!System.Entity']/DisplayName$", mapping.Path);
        }
    }
}
