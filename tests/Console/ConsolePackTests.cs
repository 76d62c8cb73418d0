using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using Jaldania.ITSMPortal.Console.UI;
using Jaldania.ITSMPortal.Console.UI.ROWizard;
using Jaldania.ITSMPortal.Console.UI.Tasks;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using Xunit;

namespace ITSMPortal.Tests.Console
{
    public class ConsolePackTests : ConsoleTest
    {
        /// <summary>The console finds each task's handler and each form by the assembly and class its pack names.</summary>
        [Fact]
        public void RegistersTheExtensionsTasksAndFormsByAssemblyAndClass()
        {
            var mg = Group;
            var assembly = typeof(ROTaskHandler).Assembly;
            var tasks = mg.TaskConfiguration.GetConsoleTasks(new ManagementPackConsoleTaskCriteria("<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/' />"))
                .Where(t => t.GetManagementPack().Name == "Jaldania.ITSMPortal.Console.Library").ToList();
            foreach (var task in tasks)
            {
                Assert.Equal(assembly.FullName, task.Assembly.GetElement().QualifiedName);
                Assert.True(typeof(ConsoleCommand).IsAssignableFrom(assembly.GetType(task.Handler, true)), task.Handler);
            }

            Assert.Equal(
                new[] { typeof(ROTaskHandler), typeof(ROCopyTaskHandler), typeof(RODeleteTaskHandler), typeof(AssignIconTaskHandler) }.Select(t => t.FullName).OrderBy(n => n),
                tasks.Select(t => t.Handler).Distinct().OrderBy(n => n));

            // The create task hands the handler "Create" and a projection of the request offering class family.
            var create = tasks.Single(t => t.Name == "Jaldania.ITSMPortal.Console.Task.CreateRequestOffering").ArgumentCollection.Select(a => a.MixedValue).ToList();
            Assert.Equal("Create", create[0]);
            var newOffering = ConsoleContextHelper.Instance.CreateNewProjectionInstanceBindableItem(new Guid(create[1]));
            Assert.True(ManagementPackClassDataType.InFamilyOf((IDataItem)newOffering["$Class$"], Constants.Class_System_RequestOffering));

            // The forms are WPF controls (not loadable here): their class names are checked by the compiler.
            var forms = mg.Presentation.GetForms(new ManagementPackFormCriteria("Accessibility = 'Public'")).Where(f => f.GetManagementPack().Name == "Jaldania.ITSMPortal.Console.Library").ToList();
            Assert.All(forms, f => Assert.Equal(assembly.FullName, f.Assembly.GetElement().QualifiedName));
            Assert.Equal(
                new[] { nameof(AnnouncementForm), nameof(FormFillingActivityForm), nameof(ValidationScriptForm), nameof(ExternalQueryForm) }.Select(n => "Jaldania.ITSMPortal.Console.UI." + n).OrderBy(n => n),
                forms.Select(f => f.TypeName).OrderBy(n => n));
            Assert.Equal(Constants.Class_obsaLin_ITSMPortal_PortalControl_ExternalQuery, forms.Single(f => f.TypeName.EndsWith(nameof(ExternalQueryForm))).Target.GetElement().Id);
        }

        /// <summary>
        /// The validation script form binds its script box to the binary script of the item (a stream) through the
        /// stream-to-text converter; the announcement form binds the body to the rich text box's two-way text.
        /// </summary>
        [Fact]
        public void FormsBindTheScriptAndTheBodyOfTheirItems()
        {
            string validationForm = Baml("jaldania/itsmportal/console/ui/validationscriptform.baml");
            Assert.Contains("Jaldania.ITSMPortal.Console.UI.Helpers.BinaryToTextConverter", validationForm);
            Assert.Contains("ScriptText", validationForm);
            Assert.IsAssignableFrom<Stream>(ConsoleContextHelper.Instance.GetInstance(new Guid("7c2d9e14-3b5a-4f61-9a0e-1d2c3b4a5f02"))["ScriptText"]);
            Assert.Contains("TextProxy", Baml("jaldania/itsmportal/console/ui/announcementform.baml"));
        }

        /// <summary>The compiled form of a XAML page of the extension.</summary>
        static string Baml(string name)
        {
            using (var resources = new ResourceReader(typeof(ROTaskHandler).Assembly.GetManifestResourceStream("Jaldania.ITSMPortal.Console.UI.g.resources")))
            {
                resources.GetResourceData(name, out _, out byte[] data);
                return Encoding.UTF8.GetString(data);
            }
        }

        /// <summary>The extension's texts are the string resources of the pack whose id its Constants state.</summary>
        [Fact]
        public void TextsComeFromTheSupportingPackByItsId()
        {
            Assert.Equal("Select the icon of {0}.", Constants.LocalizationStrings["AssignIconPrompt"]);
        }
    }
}
