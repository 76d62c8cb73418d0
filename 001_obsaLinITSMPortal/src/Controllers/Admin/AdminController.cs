/*
 * An admin-area MVC controller that serves the admin pages and changes portal configuration on
 * disk. UpdateSettings checks the server connection, rewrites the ITSMPortalSettings section of
 * the appsettings JSON and then copies the values into the injected settings object. The form
 * actions load a FormViewsDictionary for a view mode, change it and call Save. View publishing and
 * the folder tree go through a PresentationTreeBuilder created for each request. The log actions
 * list and stream files from the content-root Logs folder. The only state shared across requests
 * is the injected settings instance, which UpdateSettings changes in place.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Security;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Models.Navigation;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Models.Forms;
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Helpers.dotnet;
using System.Globalization;

namespace obsaLin.ITSMPortal.Controllers.Admin
{
    /// <summary>
    /// NoStore keeps every response, including settings JSON and log downloads, out of caches. The
    /// class-level SMAdmins policy applies to every action, so the method-level attributes below
    /// repeat it.
    /// </summary>
    [ResponseCache(NoStore = true)]
    [Authorize(Policy = "SMAdmins")]
    [Area("Admin")]
    public class AdminController : Controller
    {
        /// <summary>
        /// This holds the IOptions value itself, not a copy, so the reflection loop in
        /// UpdateSettings changes this object and GetSettings returns it.
        /// </summary>
        private ITSMPortalSettings itsmPortalSettings;
        private IHostingEnvironment env;
        private readonly EmgConnectionManager _emgConnectionManager;
        private ISdkService sdkService;
        private IImageCacheStore imageCacheStorage;

        /// <summary>
        /// Uses camelCase names and writes enums as strings. In the code shown, only
        /// UpdateTaskPermissions uses it.
        /// </summary>
        JsonSerializerSettings jsonSerializeSettings = new JsonSerializerSettings() { ContractResolver = new CamelCasePropertyNamesContractResolver(), Converters = new List<JsonConverter> { new StringEnumConverter(), new DataTableConverter(), new KeyValuePairConverter() } };

        public AdminController(
            IOptions<ITSMPortalSettings> itsmPortalSettings,
            IHostingEnvironment env,
            ISdkService sdkService,
            IImageCacheStore imageStore,
            EmgConnectionManager emgConnectionManager
        )
        {
            this.itsmPortalSettings = itsmPortalSettings.Value;
            this.env = env;
            this.sdkService = sdkService;
            imageCacheStorage = imageStore;
            _emgConnectionManager = emgConnectionManager;
        }

        // GET: /<controller>/
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult _AdminNavigation()
        {
            return PartialView();
        }

        public ActionResult _AdminMainMenu()
        {
            return PartialView();
        }

        public ActionResult Settings()
        {
            return View();
        }

        [HttpGet]
        public ITSMPortalSettings GetSettings()
        {
            // Returns the in-memory instance, which includes any values copied in by an earlier
            // UpdateSettings in this process.
            return itsmPortalSettings;
        }

        [HttpPost]
        public ITSMPortalSettings UpdateSettings([FromBody] ITSMPortalSettings settings)
        {
            using (var tracer = new Tracer())
            {
                // A null or empty server name is rejected before any connection test or file write
                // takes place.
                if (string.IsNullOrEmpty(settings.ScsmServerNameOrIP))
                {
                    throw new ArgumentNullException("ScsmServerNameOrIP", "Server name can't be empty");
                }

                // Receives the failure from TestConnection. A null return means the connection
                // failed, and this exception is attached as the inner exception of the error
                // thrown below.
                Exception ex;

                //Skipping serviceManagementGroup configuration check
                if (_emgConnectionManager.TestConnection(CultureInfo.CurrentUICulture, settings.ScsmServerNameOrIP, out ex) == null)
                {
                    //Server name is not correct
                    throw new Exception("Unable to connect to server " + settings.ScsmServerNameOrIP, ex);
                }

                try
                {
                    // Uses the default resolver and not the camelCase field settings, so the saved
                    // section keeps the property names as declared, with indented output.
                    JsonSerializerSettings jsonSettings = new JsonSerializerSettings() { ContractResolver = new DefaultContractResolver(), Converters = new List<JsonConverter> { new StringEnumConverter(), new DataTableConverter(), new KeyValuePairConverter() }, Formatting = Formatting.Indented };

                    // Prefers the environment file. For example, an EnvironmentName of
                    // "Production" gives appsettings.Production.json. The plain appsettings.json
                    // is used only when that file does not exist.
                    string filePath = env.MapRootPath("appsettings." + env.EnvironmentName + ".json");
                    if (!System.IO.File.Exists(filePath))
                    {
                        filePath = env.MapRootPath("appsettings.json");
                    }

                    // The other sections of the existing file are kept and only the
                    // ITSMPortalSettings key is replaced. If neither file exists, the code starts
                    // from an empty object and creates appsettings.json.
                    JObject root = System.IO.File.Exists(filePath) ? JObject.Parse(System.IO.File.ReadAllText(filePath)) : new JObject();
                    root["ITSMPortalSettings"] = JObject.FromObject(settings, JsonSerializer.Create(jsonSettings));

                    // With append set to false, the whole file is overwritten with the merged
                    // JSON.
                    using (TextWriter tw = new StreamWriter(filePath, false, Encoding.UTF8))
                    {
                        string jSon = JsonConvert.SerializeObject(root, jsonSettings);
                        tw.Write(jSon);
                        tw.Close();
                    }
                }
                catch (Exception ex1)
                {
                    // The exception is rethrown after logging, so the in-memory copy below runs
                    // only after the file was written.
                    tracer.WriteExceptionTrace(ex1, "Unable to save settings");
                    throw;
                }

                //Simple copy
                foreach (PropertyInfo pi in settings.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    // Copies every public instance property by reflection. This is a shallow copy,
                    // so reference-type values, such as lists, are shared with the request body
                    // object.
                    pi.SetValue(itsmPortalSettings, pi.GetValue(settings));
                }

                // Returns the shared instance, not the request body, so the caller sees the values
                // now in effect.
                return itsmPortalSettings;
            }
        }

        /// <summary>
        /// Replaces ConsoleTasksPermissions.json under the wwwroot Settings folder with the request
        /// body, serialized with the camelCase field settings. A write failure is logged and
        /// rethrown.
        /// </summary>
        [HttpPost]
        public ActionResult UpdateTaskPermissions([FromBody] JObject taskPermissions)
        {
            using (var tracer = new Tracer())
            {
                try
                {
                    //Settings file location
                    string filePath = env.MapWwwRootPath("~/Settings/ConsoleTasksPermissions.json");

                    using (TextWriter tw = new StreamWriter(filePath, false, Encoding.UTF8))
                    {
                        string jSon = JsonConvert.SerializeObject(taskPermissions, jsonSerializeSettings);
                        tw.Write(jSon);
                        tw.Close();
                    }
                }
                catch (Exception ex1)
                {
                    tracer.WriteExceptionTrace(ex1, "Unable to save console tasks permissions");
                    throw;
                }

                return new OkResult();
            }
        }

        [Authorize(Policy = "SMAdmins")]
        public ActionResult PublishedViews()
        {
            return View("PublishedViews");
        }

        [Authorize(Policy = "SMAdmins")]
        public List<EMObject> GetFolderTree()
        {
            // A new builder is created for each call. It gets the SDK service and image cache,
            // which it needs to resolve folders and their icons.
            PresentationTreeBuilder builder = new PresentationTreeBuilder(sdkService, imageCacheStorage);
            List<EMObject> result = builder.BuildPlainFolderTree();
            return result;
        }

        [Authorize(Policy = "SMAdmins")]
        [HttpPost]
        public EMObject PublishViews([FromBody] JObject data)
        {
            // The body must contain both keys as GUID arrays. A missing key gives null, and the
            // ToObject call then throws.
            List<Guid> published = data["publishedViews"].ToObject<List<Guid>>();
            List<Guid> unpubished = data["unpublishedViews"].ToObject<List<Guid>>();

            PresentationTreeBuilder builder = new PresentationTreeBuilder(sdkService, imageCacheStorage);
            return builder.PublishViews(published, unpubished);
        }

        [Authorize(Policy = "SMAdmins")]
        public ActionResult AnalystForms()
        {
            // Loaded fresh for each request in Analyst mode. EndUserForms uses the same FormsList
            // view with the EndUser mode.
            FormViewsDictionary settings = new FormViewsDictionary(ViewModeEnum.Analyst, false, this.env, sdkService);
            return View("FormsList", settings);
        }

        [Authorize(Policy = "SMAdmins")]
        public ActionResult EndUserForms()
        {
            FormViewsDictionary settings = new FormViewsDictionary(ViewModeEnum.EndUser, false, this.env, sdkService);
            return View("FormsList", settings);
        }

        [Authorize(Policy = "SMAdmins")]
        public ActionResult TaskPermissions()
        {
            return View("TaskPermissionsView");
        }

        [Authorize(Policy = "SMAdmins")]
        [HttpPost]
        public ActionResult AddFormSettings(FormViewRecord formData, [FromQuery] ViewModeEnum viewMode = ViewModeEnum.Analyst)
        {
            // viewMode comes from the query string and defaults to Analyst when it is left out.
            // The dictionary is local to the request, so the change is kept only because Save runs
            // after AddOrUpdate.
            FormViewsDictionary settings = new FormViewsDictionary(viewMode, false, env, sdkService);
            settings.AddOrUpdate(formData);
            settings.Save();

            return new StatusCodeResult(200);
        }

        [Authorize(Policy = "SMAdmins")]
        [HttpPost]
        public ActionResult RemoveForm([FromQuery] string formName, [FromQuery] ViewModeEnum viewMode)
        {
            FormViewsDictionary settings = new FormViewsDictionary(viewMode, false, env, sdkService);
            // An unknown form name throws KeyNotFoundException instead of returning a status code,
            // and nothing is saved.
            if (!settings.ContainsKey(formName))
            {
                throw new KeyNotFoundException(string.Format("Form {0} not found in settings", formName));
            }
            else
            {
                settings.Remove(formName);
                settings.Save();

                return new StatusCodeResult(200);
            }
        }

        [Authorize(Policy = "SMAdmins")]
        [HttpPost]
        public ActionResult RemoveFormGroup([FromQuery] string formName, [FromQuery] string groupName, [FromQuery] ViewModeEnum viewMode)
        {
            FormViewsDictionary settings = new FormViewsDictionary(viewMode, false, env, sdkService);
            if (!settings.ContainsKey(formName))
            {
                throw new KeyNotFoundException(string.Format("Form {0} not found in settings", formName));
            }
            else
            {
                // The form is checked first and then the group inside it. Save runs only after
                // both keys are found and the group is removed.
                if (!settings[formName].Groups.ContainsKey(groupName))
                {
                    throw new KeyNotFoundException(string.Format("Group {0} not found in form {1}", groupName, formName));
                }
                else
                {
                    settings[formName].Groups.Remove(groupName);
                    settings.Save();

                    return Ok();
                }
            }
        }

        [Authorize(Policy = "SMAdmins")]
        [HttpPost]
        public ActionResult RemoveFormRole([FromQuery] string formName, [FromQuery] string roleId, [FromQuery] ViewModeEnum viewMode)
        {
            FormViewsDictionary settings = new FormViewsDictionary(viewMode, false, env, sdkService);
            if (!settings.ContainsKey(formName))
            {
                throw new KeyNotFoundException(string.Format("Form {0} not found in settings", formName));
            }
            else
            {
                // Follows the same rule as RemoveFormGroup but for roles, which are keyed by the
                // role id string. Nothing is written if either key is missing.
                if (!settings[formName].Roles.ContainsKey(roleId))
                {
                    throw new KeyNotFoundException(string.Format("Role {0} not found in form {1}", roleId, formName));
                }
                else
                {
                    settings[formName].Roles.Remove(roleId);
                    settings.Save();

                    return Ok();
                }
            }
        }

        public ActionResult CacheStateSummary()
        {
            // Passes the image cache's map of element type to state flag as the view model.
            return View("CacheStateSummary", imageCacheStorage.GetCacheState());
        }

        [Authorize(Policy = "SMAdmins")]
        public ActionResult LogFiles()
        {
            // Logs is resolved against the content root, not wwwroot.
            IDirectoryContents content = env.ContentRootFileProvider.GetDirectoryContents("Logs");

            return View("LogFiles", content);
        }

        [Authorize(Policy = "SMAdmins")]
        [HttpGet("api/Admin/Admin/DownloadLogFile")]
        public ActionResult DownloadLogFile([FromQuery] string fileName)
        {
            IDirectoryContents content = env.ContentRootFileProvider.GetDirectoryContents("Logs");
            // Looks up the requested name with an exact, case-sensitive match against the names in
            // the Logs listing. Any name not in that listing returns 404 with the name.
            IFileInfo file = content.FirstOrDefault(f => f.Name == fileName);
            if (file == null)
            {
                //Not found
                return NotFound(fileName);
            }
            else
            {
                Stream stream = file.CreateReadStream();
                // FileResult takes ownership of the stream and disposes it after the response is
                // written. The octet-stream type makes the browser download the file under its own
                // name.
                return File(stream, "application/octet-stream", file.Name);
            }
        }
    }
}
