/*
 * Exercises the printer request offering two ways. The first test goes over HTTP through the
 * shared host: it opens the offering page, posts the answers and reads the created incident back.
 * The next two work in process: NewIncident builds a request scope from PortalData.Request, runs
 * the licence filter and gives a handler whose target projection is a new incident from a
 * template. That lets SetValues and the condition tag helper be checked without a server. The last
 * test runs a stored script through the PowerShell host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.AspNetCore.Routing;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using obsaLin.ITSMPortal.Areas.EndUser.Models;
using obsaLin.ITSMPortal.Areas.EndUser.TagHelpers;
using obsaLin.ITSMPortal.Helpers.Licensing;
using obsaLin.ITSMPortal.Helpers.PSH;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    /// <summary>An end user opens a request offering, answers it, submits it and reads the new work item back.</summary>
    public class RequestOfferingTests : IClassFixture<PortalHost>
    {
        // "Report a printer problem" (catalog.instances.json): an incident offering with string, list, inline list,
        // query result, yes/no, date, integer, attachment and text questions.
        private static readonly Guid Printer = new Guid("2a4c6e80-1b3d-4f5a-8c7e-9d0f1a2b3c01");
        /// <summary>
        /// Guid of the classification list value that question 2's answer picks; the incident's
        /// Classification must end up as this enumeration.
        /// </summary>
        private const string Hardware = "63e19ff4-b973-4587-4c46-45266b705ff4";
        /// <summary>
        /// Id of the configuration item the picker answer names; it must become a related item of
        /// the incident.
        /// </summary>
        private const string Computer = "72eb36a7-2eb6-8d9a-4acc-0035d3b99b1b";

        private readonly PortalHost portal;

        public RequestOfferingTests(PortalHost portal)
        {
            this.portal = portal;
        }

        /// <summary>The form field of the printer offering's question n, as the client posts it.</summary>
        private static string Field(int n) => "f_5f1e0c3a0000400080000000000000" + n.ToString("00");

        /// <summary>
        /// Instance-picker answers are posted as JSON: an answers array of objects with $Id$ and
        /// DisplayName, here naming the one computer.
        /// </summary>
        private static string PickedComputer => "{\"answers\":[{\"$Id$\":\"" + Computer + "\",\"DisplayName\":\"CONTOSO-PC01\"}]}";

        [Fact]
        public async Task SubmittedOfferingIsCreatedAndReadBack()
        {
            var client = await portal.SignInAsync("enduser", "EndUser1");
            // Set on the default headers, so every request of this client carries it, the offering
            // page included.
            client.DefaultRequestHeaders.Add("X-RequestedBy", "angularjs");
            Assert.Contains("How many people are affected?", await client.GetStringAsync("EndUser/ServiceCatalog/CreateRequest/" + Printer));

            // Field(n) pads n to two digits, so Field(7) is the fixed prefix followed by 07, 32
            // hex digits in all. No answer is posted for question 8, and question 9 goes empty.
            var submitted = await client.PostAsync("api/EndUser/ServiceCatalog/SubmitRequest/" + Printer, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { Field(1), "Printer PRN-2F does not print" }, { Field(2), Hardware }, { Field(3), "This week" }, { Field(4), PickedComputer },
                { Field(5), "False" }, { Field(6), "12/1/2026" }, { Field(7), "3" }, { Field(9), "" },
            }));
            // The answer carries the new item's display id under Id and its object Guid under
            // InternalId.
            var result = JObject.Parse(await submitted.Content.ReadAsStringAsync());

            var item = JObject.Parse(await client.GetStringAsync("api/SDK/GetObject?objectId=" + result["InternalId"]));
            Assert.Equal((string)result["Id"], (string)item["Id"]["Value"]);
            Assert.StartsWith("IR", (string)result["Id"]);
            Assert.Equal("Printer PRN-2F does not print", (string)item["Title"]["Value"]);
            Assert.Equal("Hardware", (string)item["Classification"]["Value"]);
            // The date posted as 12/1/2026 must be stored in UserInput as 1 December 2026 in UTC
            // ISO form.
            Assert.Contains("Question=\"Since when?\" Answer=\"2026-12-01T00:00:00Z\" Type=\"datetime\"", (string)item["UserInput"]["Value"]);
            // The new id must also show in the user's unfiltered work item search.
            var mine = JObject.Parse(await client.GetStringAsync("api/SDK/SearchWIs"));
            Assert.Contains((string)result["Id"], mine["Items"].Select(i => (string)i["Id"]["Value"]));
        }

        /// <summary>A handler for the printer offering and a new incident from its template, as SubmitRequest starts one.</summary>
        private static (RequestOfferingHandler Handler, ISdkService Sdk) NewIncident()
        {
            // PortalData.Request sets the data variable to a different set of folders than the
            // host's, so these in-process tests do not share the host's store.
            var httpContext = PortalData.Request();
            // The licence filter runs before the action: it finds no licence, so the portal runs in its free mode.
            new LicenseFilter().OnActionExecuting(new ActionExecutingContext(new ActionContext(httpContext, new RouteData(), new ActionDescriptor()),
                new List<IFilterMetadata>(), new Dictionary<string, object>(), new object()));
            var sdk = httpContext.RequestServices.GetRequiredService<ISdkService>();
            var handler = RequestOfferingHandler.CreateCached(Printer, httpContext.RequestServices.GetRequiredService<IHttpContextAccessor>(), false);
            // Looks the template up by name; Single requires exactly one match.
            var template = sdk.MG.Templates.GetObjectTemplates(new ManagementPackObjectTemplateCriteria("Name = 'Contoso.Template.Incident.Printer'")).Single();
            // SetValues writes into this projection, so it starts from the template's values, such
            // as the title checked below.
            handler.CreatableObject = new EnterpriseManagementObjectProjection(sdk.MG, template);
            return (handler, sdk);
        }

        [Fact]
        public void AnswersSetTheirTargetsAnEmptyAnswerSetsNothingAndAnAnswerNotPostedIsLeftOut()
        {
            var (handler, sdk) = NewIncident();
            var inputs = new XElement("UserInputs");

            // Question 1 (Title) answered empty, question 5 hidden by a condition, so the client posts no answer.
            handler.SetValues(new FormCollection(new Dictionary<string, StringValues>
            {
                { Field(1), "" }, { Field(2), Hardware }, { Field(4), PickedComputer }, { Field(7), "3" }, { Field(9), "Toner is empty" },
            }), inputs);

            var incident = handler.CreatableObject;
            // Title was answered with an empty string, so the template's title stays.
            Assert.Equal("Printer does not print", incident.Object[null, "Title"].Value);
            Assert.Equal("Toner is empty", incident.Object[null, "Description"].Value);
            Assert.Equal(new Guid(Hardware), ((ManagementPackEnumeration)incident.Object[null, "Classification"].Value).Id);
            var relatesToCi = sdk.MG.EntityTypes.GetRelationshipClass(Constants.Rel_System_WorkItemRelatesToConfigItem);
            // The picked computer is the single target of the relates-to-config-item relationship
            // in the projection.
            Assert.Equal(new Guid(Computer), incident[relatesToCi.Target].Single().Object.Id);
            // One UserInput per posted field, in ordinal order: question 1 is recorded though
            // empty and the unposted question 5 is missing. Instance-picker answers compare as
            // empty, so only their presence at 4 is checked.
            Assert.Equal(new[] { "1:", "2:" + Hardware, "4:", "7:3", "9:Toner is empty" },
                inputs.Elements("UserInput").Select(i => i.Attribute("Ordinal").Value + ":" + (i.Attribute("Type").Value.Contains("InstancePicker") ? "" : i.Attribute("Answer").Value)));
        }

        [Fact]
        public void ConditionalQuestionIsShownOnlyWhileTheAnswerItDependsOnMeetsTheCondition()
        {
            var (handler, _) = NewIncident();
            var questions = handler.RequestOfferingModel.Pages.SelectMany(p => p.Questions).ToList();
            var dependsOn = questions.Single(q => q.Ordinal == 5);
            var conditional = questions.Single(q => q.Ordinal == 7);
            // As the extension record's <DependFromValue Mode="ShowIfTrue" Operator="Equal" Value="False" /> sets it.
            conditional.ConditionMode = ConditionModeEnum.ShowIfTrue;
            conditional.ConditionDependedQuestion = dependsOn.Id;
            conditional.ConditionOperator = DependOperators.Equal;
            conditional.ConditionValue = "False";
            // A div output with empty child content, for the tag helper to add its attributes to.
            var output = new TagHelperOutput("div", new TagHelperAttributeList(), (cached, encoder) => Task.FromResult<TagHelperContent>(new DefaultTagHelperContent()));

            new ROConditionTagHelper { QuestionOrPage = conditional }.Process(new TagHelperContext(new TagHelperAttributeList(), new Dictionary<object, object>(), "q7"), output);

            // N format gives the 32 hex digits without hyphens that the client-side names use.
            var id = conditional.Id.ToString("N");
            Assert.Equal("f_" + id + "_qdiv_show", output.Attributes["ng-show"].Value);
            Assert.Equal(ConditionModeEnum.ShowIfTrue, output.Attributes["itx-condition-mode"].Value);
            Assert.Equal(dependsOn.Id.ToString("N"), output.Attributes["itx-condition-dependon"].Value);
            Assert.Equal(DependOperators.Equal, output.Attributes["itx-condition-operator"].Value);
            Assert.Equal("False", output.Attributes["itx-condition-value"].Value);
        }

        [Fact]
        public void PowerShellExternalQueryRunsTheScriptObjectWithTheFilterAndAnswersItsRowsAsJson()
        {
            // The software offering's question 2 names this script object (an extension-record offering, which the
            // free edition refuses to open, so its question data is read here as GetQueryResultData reads it).
            var script = PortalData.Connect().EntityObjects.GetObject<EnterpriseManagementObject>(new Guid("7c2d9e14-3b5a-4f61-9a0e-1d2c3b4a5f01"), ObjectQueryOptions.Default);
            string text;
            using (var reader = new StreamReader((Stream)script[null, "ScriptText"].Value))
            {
                text = reader.ReadToEnd();
            }

            // filterValue holds what the user typed and dependedData goes as null; the rows are
            // expected back as one JSON string.
            var rows = new PSSCSMHost(new StringBuilder()).ExecuteDataScript(text, new Dictionary<string, object> { { "filterValue", "vis" }, { "dependedData", null } });

            // IsType both checks and casts; the filter must leave exactly one row, read as Name
            // and Version joined by a space.
            Assert.Equal(new[] { "Visio 2024" }, JArray.Parse(Assert.IsType<string>(rows)).Select(r => r["Name"] + " " + r["Version"]));
        }
    }
}
