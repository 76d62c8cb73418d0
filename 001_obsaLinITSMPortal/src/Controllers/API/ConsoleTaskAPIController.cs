/*
 * Exposes two endpoints: one finds the command-line console tasks that apply to a
 * management-server object, and one resolves objects related to an object along path elements.
 * GetCommandLineTasks loads the object by id and collects the ids of its classes and their base
 * classes. It then builds an XML criteria that limits tasks to those targets and to the
 * command-line handler. Each enabled task becomes an EMObject with its arguments and any seed
 * paths. GetRelatedObjectByPaths takes such path elements back from the client, deserializes them
 * with EMObjecJsonConverter, and passes them with the object id to PathElementUtility.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Common;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Shared;
using System.Linq;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.AspNetCore.Hosting;

namespace obsaLin.ITSMPortal.Controllers.API
{
    public class ConsoleTaskAPIController : Controller
    {
        private readonly Models.SDK.ISdkService _sdkService;
        private readonly IHostingEnvironment _env;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public ConsoleTaskAPIController(
            Models.SDK.ISdkService sdkService,
            IHostingEnvironment env,
            IHttpContextAccessor httpContextAccessor
            )
        {
            _sdkService = sdkService;
            _env = env;
            _httpContextAccessor = httpContextAccessor;
        }

        [HttpGet]
        public IList<EMObject> GetCommandLineTasks(Guid emoId)
        {
            using (Tracer trace = new Tracer())
            {
                trace.WriteTrace(LogTraceLevel.Debug, "Process emoId: {0}", emoId);
                List<EMObject> taskObjects = new List<EMObject>();

                EnterpriseManagementObject targetObject = null;
                try
                {
                    // All properties are retrieved, and an id that matches no object returns an
                    // empty list instead of an error.
                    targetObject = _sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(emoId, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All));
                }
                catch (ObjectNotFoundException)
                {
                    return taskObjects;
                }

                List<Guid> classIds = new List<Guid>();
                // Recursive traversal adds every base class, so a task that targets a parent class
                // also matches this object.
                foreach (var cl in targetObject.GetClasses(BaseClassTraversalDepth.Recursive))
                {
                    classIds.Add(cl.Id);
                }

                // Each class id becomes a Value element inside the In clause, joined with no
                // separator; three classes give three adjacent Value elements.
                string target_value = string.Join("", classIds.Select(tc => $"<Value>{tc.ToString()}</Value>").ToArray());

                string taskCriteria = $@"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Expression>
    <And>
      <Expression>
        <In>
          <GenericProperty>Target</GenericProperty>
          <Values>{target_value}</Values>
        </In>
      </Expression>
      <Expression>
        <Or>
          <Expression>
            <SimpleExpression>
              <ValueExpressionLeft>
                <GenericProperty>Handler</GenericProperty>
              </ValueExpressionLeft>
              <Operator>Equal</Operator>
              <ValueExpressionRight>
                <Value>Microsoft.EnterpriseManagement.UI.SdkDataAccess.CommandLineHandler</Value>
                </ValueExpressionRight>
              </SimpleExpression>
          </Expression>
        </Or>
      </Expression>
    </And>
  </Expression>
</Criteria>";

                trace.WriteTrace(LogTraceLevel.Debug, "taskCriteria: {0}", taskCriteria);
                // The criteria selects only tasks whose Target is one of the collected classes and
                // whose Handler is the command-line handler.
                var tasks = _sdkService.MG.TaskConfiguration.GetConsoleTasks(new ManagementPackConsoleTaskCriteria(taskCriteria));
                trace.WriteTrace(LogTraceLevel.Debug, "Tasks found: {0}", tasks.Count);
                foreach (ManagementPackConsoleTask tsk in tasks)
                {
                    trace.WriteTrace(LogTraceLevel.Info, "Process task: {0}", tsk.Name);
                    // A task that matches the criteria is still left out of the result when it is
                    // disabled.
                    if (!tsk.Enabled)
                    {
                        trace.WriteTrace(LogTraceLevel.Debug, "Task '{0}' disable, skip", tsk.Name);
                        continue;
                    }
                    EMObject taskObject = new EMObject();
                    taskObject.Add("Name", tsk.Name);
                    taskObject.Add("DisplayName", tsk.DisplayName);
                    taskObject.Add("Description", tsk.Description);
                    taskObject.Add("Accessibility", tsk.Accessibility);
                    taskObject.Add("Comment", tsk.Comment);
                    taskObject.Add("Enabled", tsk.Enabled);
                    taskObject.Add("Criteria", tsk.Criteria);
                    taskObject.Add("Target", tsk.Target.Name);

                    EMObject parameters = new EMObject();
                    foreach (ManagementPackConsoleTaskParameter par in tsk.ArgumentCollection)
                    {
                        // An argument without a name is stored as CommandParameters, so its seed
                        // paths appear under CommandParametersSeedPaths.
                        string argumentName = (string.IsNullOrEmpty(par.Name)) ? "CommandParameters" : par.Name;
                        parameters.Add(argumentName, par.MixedValue);

                        trace.WriteTrace(LogTraceLevel.Debug, "Process SeedPaths for argument '{0}' ('{1}')", par.Name, argumentName);
                        // Path strings in the argument value are resolved against the task's own
                        // management pack. The SeedPaths key is added only when at least one
                        // element is found, so clients must treat it as optional.
                        List<EMObject> elements = PathElementUtility.ProcessPathStrings(par.MixedValue, tsk.GetManagementPack(), _sdkService.MG);
                        if (elements.Count > 0)
                            parameters.Add(argumentName + "SeedPaths", elements);
                    }

                    taskObject.Add("Parameters", parameters);
                    taskObjects.Add(taskObject);
                }
                return taskObjects;
            }
        }

        [HttpPost]
        public IList<EMObject> GetRelatedObjectByPaths([FromQuery] Guid id, [FromBody]JObject pathElements)
        {
            List<EMObject> relObjects = new List<EMObject>();
            // A null body, or a pathElements property that is not an array, gives an empty list.
            if (pathElements != null && pathElements["pathElements"] is JArray)
            {
                JsonSerializer serializer = JsonSerializer.CreateDefault();
                // The converter turns nested JSON into EMObject, List<EMObject> and plain values,
                // so the path utility never receives raw JTokens.
                serializer.Converters.Add(new EMObjecJsonConverter());
                var elements = (pathElements["pathElements"] as JArray).ToObject<List<EMObject>>(serializer);
                relObjects.AddRange(PathElementUtility.GetRelatedObjects(elements, id, _sdkService));
            }
            return relObjects;
        }
    }
}
