/*
 * Loads, merges and saves per-view-mode form settings, keyed by target class name, in a JSON file.
 * The constructor uses the view mode to choose a forms folder and a settings file. Unless the user
 * is anonymous, it records the user's roles. It then lists the .cshtml views under that folder and
 * merges each record read from the file through AddOrUpdate. Save writes the whole dictionary back
 * to the file path the constructor chose, using the same serializer settings. RelatedItemsSettings
 * is a plain holder of relationship aliases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using obsaLin.ITSMPortal.Helpers;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Helpers.dotnet;

namespace obsaLin.ITSMPortal.Models.Forms
{
    [Serializable]
    public class FormViewsDictionary : Dictionary<string, FormViewRecord>
    {
        /// <summary>
        /// Filled only by the constructor. Each entry is a view path relative to the forms folder,
        /// without its extension, such as "Incident" or "Change\Edit".
        /// </summary>
        [NonSerialized]
        public readonly List<string> AvailibleForms = new List<string>();

        /// <summary>
        /// Maps role id to display name. It stays empty for anonymous users. A repeated role id
        /// makes Add throw, and the constructor's catch then handles it.
        /// </summary>
        [NonSerialized]
        public readonly Dictionary<string, string> AvailibleRoles = new Dictionary<string, string>();

        /// <summary>
        /// Set only by the parameterized constructor. Save writes to this path.
        /// </summary>
        private string formSettingsFilePath;


        /// <summary>
        /// Shared by loading and saving so the file is read back with the same camel-case property
        /// names and string enum values it was written with; dictionary keys (class and group names)
        /// are kept as they are.
        /// </summary>
        private JsonSerializerSettings jsonSerializeSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = new List<JsonConverter>
            {
                new StringEnumConverter(),
                new Newtonsoft.Json.Converters.DataTableConverter(),
                new Newtonsoft.Json.Converters.KeyValuePairConverter()
            }
        };

        /// <summary>
        /// Marking it obsolete as an error blocks direct calls at compile time. Json.NET can still
        /// reach it by reflection when it deserializes the settings file in the other constructor.
        /// </summary>
        [Obsolete("This constructor must be used only in serialization. Please use FormViewsDictionary(bool throwException) instead.", true)]
        public FormViewsDictionary()
        {
        }

        public FormViewsDictionary(ViewModeEnum viewMode, bool throwException, IHostingEnvironment env, ISdkService sdkService)
        {
            using (var logTrace = new Tracer())
            {
                try
                {
                    var baseFormsDirectory = String.Empty;

                    // Any mode other than Analyst or EndUser reads views from the root Views/Forms
                    // folder. It still shares AnalystForms.json with the Analyst mode.
                    switch (viewMode)
                    {
                        case ViewModeEnum.Analyst:
                            baseFormsDirectory = DotNetExtensions.MapRootPath(env, "Areas/Analyst/Views/Forms");
                            formSettingsFilePath = DotNetExtensions.MapWwwRootPath(env, "~/Settings/AnalystForms.json");
                            break;
                        case ViewModeEnum.EndUser:
                            baseFormsDirectory = DotNetExtensions.MapRootPath(env, "Areas/EndUser/Views/Forms");
                            formSettingsFilePath = DotNetExtensions.MapWwwRootPath(env, "~/Settings/EndUserForms.json");
                            break;
                        default:
                            baseFormsDirectory = DotNetExtensions.MapRootPath(env, "Views/Forms");
                            formSettingsFilePath = DotNetExtensions.MapWwwRootPath(env, "~/Settings/AnalystForms.json");
                            break;
                    }

                    if(!sdkService.IsAnonymous)
                    {
                        var roles = sdkService.GetUserRoles();

                        foreach (var role in roles)
                        {
                            AvailibleRoles.Add(role.Id, role.DisplayName);
                        }
                    }

                    var diForms = new DirectoryInfo(baseFormsDirectory);
                    if (diForms.Exists)
                    {
                        // Files named History are left out of the available forms. The search
                        // includes subfolders.
                        AvailibleForms.AddRange(diForms.GetFiles("*.cshtml", SearchOption.AllDirectories).Where(fi => Path.GetFileNameWithoutExtension(fi.Name) != "History").Select(fi =>
                        {
                            if (fi.DirectoryName == diForms.FullName)
                            {
                                // Strips the extension at its last occurrence, so
                                // "Incident.cshtml" becomes "Incident".
                                return fi.Name.Substring(0, fi.Name.LastIndexOf(fi.Extension));
                            }
                            // For a file in a subfolder, the base path is removed from its folder,
                            // along with the leading separator. For example, "...\Forms\Change"
                            // becomes "Change", and the result is "Change\Edit".
                            string pathPrefix = fi.DirectoryName.Replace(diForms.FullName, "").Substring(1);
                            return Path.Combine(pathPrefix, fi.Name.Substring(0, fi.Name.LastIndexOf(fi.Extension)));
                        }));

                    }

                    var fiSettings = new FileInfo(formSettingsFilePath);
                    if (fiSettings.Exists)
                    {
                        using (var sr = fiSettings.OpenText())
                        {
                            // The keys stored in the file are not used. AddOrUpdate re-keys each
                            // record by its TargetClassName, so a later record with the same class
                            // name replaces an earlier one.
                            var formsDic = JsonConvert.DeserializeObject<FormViewsDictionary>(sr.ReadToEnd(), jsonSerializeSettings);
                            sr.Close();

                            foreach (var formView in formsDic)
                            {
                                AddOrUpdate(formView.Value);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged. When throwException is false,
                    // construction completes with whatever roles, forms and records were gathered
                    // before the failure.
                    logTrace.WriteTrace(LogTraceLevel.Error, "Unable to read form settings: {0}", ex.Message);
                    if (throwException)
                        throw;
                }
            }
        }

        public void AddOrUpdate(FormViewRecord data)
        {
            using (var logTrace = new Tracer())
            {
                if (string.IsNullOrEmpty(data.TargetClassName))
                    new ArgumentNullException("TargetClassName", "Target Class Name can't be empty");

                // An existing key is overwritten in place rather than passed to Add, which would
                // throw on a duplicate key.
                if (ContainsKey(data.TargetClassName))
                {
                    base[data.TargetClassName] = data;
                    return;
                }
                Add(data.TargetClassName, data);
            }
        }

        public void Save()
        {
            using (var logTrace = new Tracer())
            {
                try
                {
                    // Passing false overwrites the file instead of appending. The file is written
                    // as UTF-8.
                    using (TextWriter tw = new StreamWriter(formSettingsFilePath, false, Encoding.UTF8))
                    {
                        var serializedDict = JsonConvert.SerializeObject(this, jsonSerializeSettings);
                        tw.Write(serializedDict);
                        tw.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the constructor, a save failure is always rethrown after it is
                    // logged.
                    logTrace.WriteTrace(LogTraceLevel.Fatal, "Unable to save form settings: {0}", ex.Message);
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Holds only data: relationship aliases for each kind of related item, plus a flag for
    /// attachments. Its properties follow the camel-case naming of the shared serializer settings
    /// when written.
    /// </summary>
    public class RelatedItemsSettings
    {
        /// <summary>
        /// Work Items relationship alias
        /// </summary>
        public string WIsAlias { get; set; }

        /// <summary>
        /// Configuration Items relationship alias
        /// </summary>
        public string CIsAlias { get; set; }

        /// <summary>
        /// Knowledge Articles relationship alias
        /// </summary>
        public string KBsAlias { get; set; }

        /// <summary>
        /// Attachments relationship alias
        /// </summary>
        public string AttachmentsAlias { get; set; }
        
        /// <summary>
        /// Work Items Affected relationship alias
        /// </summary>
        public string WIsAffectedAlias { get; set; }


        /// <summary>
        /// A plain flag stored alongside the aliases. No code here reads it.
        /// </summary>
        public bool AttachmentsReadOnly { get; set; }
    }
}
