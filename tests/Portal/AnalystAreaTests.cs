/*
 * Exercises Analyst area controllers by calling them directly instead of over HTTP. Each test
 * builds a signed-in request with SignedInRequest, then gets a controller for an action with
 * Controller, which also confirms that the licence filter still redirects. Actions are called on
 * it, their results are rendered with Render, and JSON bodies are read with Body. Requests use the
 * analyst account. Work items, views, grid settings and templates come from the shared SCSM test
 * data, and results are checked against its values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using obsaLin.ITSMPortal.Areas.Analyst.Controllers;
using obsaLin.ITSMPortal.Controllers;
using obsaLin.ITSMPortal.Controllers.Shared;
using obsaLin.ITSMPortal.Models.Forms;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>
    /// The Analyst area's start page, grid settings and work item forms, through their
    /// code behind the licence gate (AnalystArea), signed in as the analyst.
    /// </summary>
    public class AnalystAreaTests : IClassFixture<PortalHost>
    {
        // The data's view Contoso.View.IncidentsAssignedToMe (id by the SCSM id rule).
        private static readonly Guid IncidentsAssignedToMe = new Guid("0ccaf545-7602-9c51-8eca-ed1bad3919c7");

        private readonly PortalHost portal;

        public AnalystAreaTests(PortalHost portal)
        {
            this.portal = portal;
        }

        [Fact]
        public void StartPageAndNavigationChromeRender()
        {
            // Each test signs in on a fresh request scope, and the controllers taken from it share
            // that request.
            var request = portal.SignedInRequest("analyst", "Analyst1");

            var dashboard = request.Controller<AnalystController>("Dashboard");
            var page = Assert.IsType<ViewResult>(dashboard.Dashboard());
            // Dashboard answers with the Index view, and rendering it checks its root folder link.
            Assert.Equal("Index", page.ViewName);
            Assert.Contains("href=\"/api/NavigationAPI/LoadRootFolders\"", dashboard.Render(page));
            var folders = request.Controller<AnalystController>("MainNavigation");
            // MainNavigation for a view id renders a link that loads the folders under that id.
            Assert.Contains("href=\"/api/NavigationAPI/LoadFolders/" + IncidentsAssignedToMe + "\"", folders.Render(folders.MainNavigation(IncidentsAssignedToMe)));
            var menu = request.Controller<AnalystController>("_AnalystMainMenu");
            Assert.Contains("href=\"/Analyst/Analyst/Dashboard\"", menu.Render(menu._AnalystMainMenu()));
        }

        [Fact]
        public void GridSettingsAreSavedAndListedAndOneIsTheDefault()
        {
            var settings = portal.SignedInRequest("analyst", "Analyst1").Controller<ViewSettingsController>("SaveViewSettings");
            // Queried again on each call, so it reflects the default after every change.
            Func<IEnumerable<string>> defaults = () => settings.LoadDefaultViewSettings(IncidentsAssignedToMe).Select(s => s.DisplayName);
            // The data starts with one default setting, Compact.
            Assert.Equal(new[] { "Compact" }, defaults());

            // Saving with IsDefault set makes Wide the default in place of Compact.
            settings.SaveViewSettings(new PortalViewSettingsModel { ViewId = IncidentsAssignedToMe, JsonSettings = "{\"columns\":[]}", DisplayName = "Wide", IsDefault = true });

            Assert.Equal(new[] { "Wide" }, defaults());
            var listed = settings.ListViewSettings(IncidentsAssignedToMe);
            // Both settings are listed, Compact first, with only Wide marked as the default.
            Assert.Equal(new[] { "Compact False", "Wide True" }, listed.Select(s => s.DisplayName + " " + s.IsDefault));
            // Making Compact the default again takes the flag off Wide.
            settings.SetDefaultViewSettings(listed[0].Id, IncidentsAssignedToMe);
            Assert.Equal(new[] { "Compact" }, defaults());
        }

        [Fact]
        public void WorkItemFormsOpenWithTheFormOfTheirClassAndReadTheItem()
        {
            var request = portal.SignedInRequest("analyst", "Analyst1");
            // IR1 is the display id; GuidInternalIdByStringId turns it into the object guid that
            // the form actions take.
            var ir1 = request.RequestServices.GetRequiredService<ISdkService>().GuidInternalIdByStringId("IR1");
            var forms = request.Controller<FormsController>("Open");

            // The forms of wwwroot/Settings/AnalystForms.json, else the generic form.
            var open = Assert.IsType<ViewResult>(forms.Open(ir1.ToString(), null, false));
            // Incidents open with IncidentForm and service requests with ServiceRequestForm from
            // the settings file; change requests have no entry there and get GenericForm.
            Assert.Equal("IncidentForm", open.ViewName);
            Assert.Contains("data-type-projection=\"System.WorkItem.Incident.ProjectionType\"", forms.Render(open));
            Assert.Equal("ServiceRequestForm", Assert.IsType<ViewResult>(forms.New(Constants.Class_System_WorkItem_ServiceRequest, false, false)).ViewName);
            Assert.Equal("GenericForm", Assert.IsType<ViewResult>(forms.New(Constants.Class_System_WorkItem_ChangeRequest, false, false)).ViewName);
            // Index redirects to another action, passing the same id.
            Assert.Equal(ir1, Assert.IsType<RedirectToActionResult>(forms.Index(ir1)).RouteValues["id"]);

            Assert.Equal("Printer on floor 2 does not print", Value(forms.GetFormContext(ir1), "Title"));
            // The incident has a single SLA entry, Resolution time.
            Assert.Equal("Resolution time", Value(forms.GetSlaInfo(ir1).Single(), "DisplayName"));
            // Copied into a service request by the IR-to-SR mapping of wwwroot/Settings/CopyTaskSettings.json.
            var copy = forms.GetFormNewContextFromWiCopy(ir1, Constants.Class_System_WorkItem_ServiceRequest);
            // The copy is a service request context whose title comes from the incident.
            Assert.Equal("System.WorkItem.ServiceRequest", ((EMObjectData)copy["$Class$"]).Name);
            // Reading the copy's id back through GetFormContext gives the incident's title.
            Assert.Equal("Printer on floor 2 does not print", Value(forms.GetFormContext((Guid)((EMObjectData)copy["$Id$"]).Value), "Title"));
        }

        [Fact]
        public void NewWorkItemsAndTemplatesFromTheFormsAreCommitted()
        {
            var request = portal.SignedInRequest("analyst", "Analyst1");
            var mg = request.RequestServices.GetRequiredService<ISdkService>().MG;
            var forms = request.Controller<FormsController>("CommitObject");

            // The Printer template prefills the title; the context is turned into JSON so that it
            // can be edited and sent back as a request body.
            var fromTemplate = JObject.FromObject(forms.GetFormNewContextFromTemplate(mg.Templates.GetObjectTemplates().Single(t => t.Name == "Contoso.Template.Incident.Printer").Id));
            Assert.Equal("Printer does not print", (string)fromTemplate["Title"]["Value"]);
            fromTemplate["Title"]["Value"] = "Scanner jams";
            // CommitObject saves the item and answers with the item's new $Id$.
            var id = (Guid)((EMObjectData)forms.CommitObject(request.Body(fromTemplate))["$Id$"]).Value;

            var saved = forms.GetFormContext(id);
            Assert.Equal("Scanner jams", Value(saved, "Title"));
            // Classification was not edited, so Printing comes from the template; the Id gets the
            // IR prefix and a number.
            Assert.Equal("Printing", Value(saved, "Classification"));
            Assert.Matches("^IR[0-9]+$", Value(saved, "Id"));
            // The new item has a single history entry, by the signed-in analyst.
            Assert.Equal("CONTOSO\\analyst", (string)forms.GetHistory(id, SortingOrder.Descending).Single()["UserName"]);

            var newIncident = JObject.FromObject(forms.GetFormNewContext(Constants.Class_System_WorkItem_Incident, true));
            newIncident["Title"]["Value"] = "Scanner";
            var pack = mg.ManagementPacks.GetManagementPacks().Single(p => p.Name == "Contoso.ServiceManager.Configuration");
            // CommitObjectTemplate saves the form's values as a template with the given display
            // name in the Contoso configuration pack and returns its id.
            var template = mg.Templates.GetObjectTemplate(forms.CommitObjectTemplate(request.Body(newIncident), "Scanner problem", pack.Id));
            Assert.Equal("Scanner problem", template.DisplayName);
            // The template keeps the edited title as a property whose path ends in /Title$.
            Assert.Equal("Scanner", template.PropertyCollection.Single(p => p.Path.EndsWith("/Title$")).MixedValue);
        }

        /// <summary>
        /// A null value gives null instead of throwing.
        /// </summary>
        private static string Value(EMObject item, string property) => ((EMObjectData)item[property]).Value?.ToString();
    }
}
