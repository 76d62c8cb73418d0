/*
 * Loads request offerings through ROWizardData and checks that the questions and settings kept in
 * an offering's extension record come through, then that AcceptChanges writes them back. The
 * sample printer offering is only loaded and verified. The OfferingWizardTest offering is loaded,
 * two of its flags are changed, and it is saved in EditExisting mode. Its record is then reread
 * from the management group. There, Configuration holds the settings that
 * RequestOfferingConfiguration parses, and Questions holds XML with one element per question.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Jaldania.ITSMPortal.Console.UI;
using Jaldania.ITSMPortal.Console.UI.ROWizard;
using Jaldania.ITSMPortal.Shared.RO;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using Xunit;

namespace ITSMPortal.Tests.Console
{
    public class ROWizardDataTests : ConsoleTest
    {
        static readonly Guid WizardOfferingExtension = new Guid("6a1e0c3a-0000-4000-8000-0000000001ff");

        /// <summary>
        /// The edit wizard's data loads the offering's questions with their settings from its extension record, and
        /// the wizard's finish writes the offering's settings and questions back into the record. The sample printer
        /// offering loads with its instance picker, whose unchanged class asks for no template reset.
        /// </summary>
        [Fact]
        public void LoadsAndSavesTheExtensionRecordOfAnOffering()
        {
            var printer = new ROWizardData(ConsoleContextHelper.Instance.GetProjectionInstance(new Guid("2a4c6e80-1b3d-4f5a-8c7e-9d0f1a2b3c01"), Constants.TP_System_RequestOffering_ProjectionType));
            // GetPortalEnumValue gives each base question's portal control kind; the printer
            // offering must include an instance picker.
            Assert.Contains(PortalControlsEnum.InstancePicker, printer.ExtendedQuestions.Select(q => q.BaseQuestion.GetPortalEnumValue()));
            // Verify must finish without throwing for the freshly loaded data.
            printer.Verify();

            var mg = Group;
            var offeringId = mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(
                new EnterpriseManagementObjectCriteria("Path = 'OfferingWizardTest'", mg.EntityTypes.GetClass(Constants.Class_System_RequestOffering)), ObjectQueryOptions.Default).GetData(0).Id;
            var data = new ROWizardData(ConsoleContextHelper.Instance.GetProjectionInstance(offeringId, Constants.TP_System_RequestOffering_ProjectionType));

            // Seeded values are open directly and no summary; both are flipped below so that the
            // write-back shows.
            Assert.True(data.IsOpenRODirectly);
            Assert.False(data.IsUseSummary);
            // Questions come in SequenceId order: a string question with a default value, then a
            // boolean one that starts a page.
            Assert.Equal(new[] { 1, 2 }, data.ExtendedQuestions.Select(q => q.BaseQuestion.SequenceId));
            Assert.Equal(new[] { PortalControlsEnum.String, PortalControlsEnum.Boolean }, data.ExtendedQuestions.Select(q => q.BaseQuestion.GetPortalEnumValue()).ToArray());
            Assert.Equal("Laser 3", data.ExtendedQuestions[0].Configuration.GetValue<string>("DefaultValue"));
            var page = data.ExtendedQuestions[1];
            // The page settings sit on the second question: a page break titled Working, auto
            // forward, page number 1.
            Assert.Equal((true, "Working", true, 1), (page.IsPageBreak, page.PageTitle, page.IsAutoForward, page.PageNmbr));

            data.IsOpenRODirectly = false;
            data.IsUseSummary = true;
            // In EditExisting mode the existing extension record is updated, which is why it is
            // reread below by its fixed id.
            data.AcceptChanges(WizardMode.EditExisting);

            Assert.Equal(WizardResult.Success, data.WizardResult);
            var record = mg.EntityObjects.GetObject<EnterpriseManagementObject>(WizardOfferingExtension, ObjectQueryOptions.Default);
            // Configuration is a string property holding the serialised offering settings.
            var configuration = new RequestOfferingConfiguration((string)record[null, "Configuration"].Value);
            Assert.False(configuration.IsOpenRODirectly);
            Assert.True(configuration.IsUseSummary);
            // The Questions XML nests root, Data, Questions, with one element per question
            // carrying its Ordinal and page attributes.
            var questions = XDocument.Parse((string)record[null, "Questions"].Value).Root.Element("Data").Element("Questions").Elements().ToList();
            Assert.Equal(new[] { "1", "2" }, questions.Select(q => (string)q.Attribute("Ordinal")));
            Assert.Equal("Laser 3", (string)questions[0].Element("Configuration").Element("Data").Element("DefaultValue"));
            // Booleans are written as the strings True and False.
            Assert.Equal(("True", "Working", "True"), ((string)questions[1].Attribute("IsPageBreak"), (string)questions[1].Attribute("PageTitle"), (string)questions[1].Attribute("IsAutoForward")));
        }
    }
}
