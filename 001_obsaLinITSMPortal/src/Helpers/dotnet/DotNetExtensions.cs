using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Helpers.dotnet
{
    public static class DotNetExtensions
    {
        #region HostingEnvironment extensions

        /// <summary>
        /// Map a path relative the the wwwroot folder to a physical path
        /// </summary>
        /// <param name="env">The HostingEnvionment instance</param>
        /// <param name="path">The path to the file or folder starting with '~/'</param>
        /// <returns></returns>
        public static string MapWwwRootPath(this IHostingEnvironment env, string path)
        {
            // Every "~/" is removed and forward slashes become backslashes, so "~/css/site.css"
            // becomes "css\site.css"; a leading backslash would make Path.Combine discard the web
            // root.
            path = path.Replace("~/", "").Replace('/', '\\');
            if (path.StartsWith("\\"))
            {
                path = path.Substring(1);
            }
            // Returns null when there is no environment or no web root, so callers must handle a
            // null path.
            if (env != null && !string.IsNullOrEmpty(env.WebRootPath))
            {
                return Path.Combine(env.WebRootPath, path);
            }
            return null;
        }

        /// <summary>
        /// Map a path relative the the web root folder to a physical path
        /// </summary>
        /// <param name="env">The HostingEnvionment instance</param>
        /// <param name="path">The path to the file or folder starting with '~/'</param>
        /// <returns></returns>
        public static string MapRootPath(this IHostingEnvironment env, string path)
        {
            // Unlike MapWwwRootPath, the path is passed through as given; a rooted path makes
            // Path.Combine ignore the content root.
            if (env != null && !string.IsNullOrEmpty(env.ContentRootPath))
            {
                return Path.Combine(env.ContentRootPath, path);
            }
            return null;
        }
        #endregion

        #region ISession extensions

        /// <summary>
        /// binary serialize object in session as Set() only accepts byte[]
        /// </summary>
        /// <param name="session"></param>
        /// <param name="key"></param>
        /// <param name="inputObject"></param>
        public static void SetObject(this ISession session, string key, object inputObject)
        {
            // BinaryFormatter requires the object graph to be marked serializable, otherwise
            // Serialize throws and nothing is stored.
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            using (MemoryStream memoryStream = new MemoryStream())
            {
                binaryFormatter.Serialize(memoryStream, inputObject);
                session.Set(key, memoryStream.ToArray());
            }
        }

        #endregion

        #region HttpRequest extensions
        /// <summary>
        /// If the Http request is a no-cache request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static bool HeaderIsNoCache(this HttpRequest request)
        {
            var requestHeaders = request.GetTypedHeaders();
            return requestHeaders.CacheControl != null && requestHeaders.CacheControl.NoCache;
        }
        #endregion

        #region IConfiguration extensions

        /// <summary>
        /// Update the configuration root with the given configuration setting to the configuration
        /// </summary>
        /// <param name="configRoot"></param>
        /// <param name="settings"></param>
        public static void UpdateSettings(this IConfigurationRoot configRoot, object settings)
        {
            using (var tracer = new Tracer())
            {
                try
                {
                    // Only a ConfigurationRootWithProviders exposes its providers; any other root
                    // is left unchanged without an error.
                    if (configRoot is ConfigurationRootWithProviders)
                    {
                        // Keys are built from type and property names, e.g.
                        // "AppSettings:Mail:Host"; GetConfigurationProperties describes how.
                        Dictionary<string, string> properties = GetConfigurationProperties(settings, "");
                        // Providers whose file no longer exists on disk are skipped, so such
                        // settings are never written anywhere.
                        IEnumerable<JsonConfigurationProvider> jsonProviders = (from p in ((ConfigurationRootWithProviders)configRoot).Providers where p is JsonConfigurationProvider && File.Exists((p as JsonConfigurationProvider).Source.Path) select p).Cast<JsonConfigurationProvider>();

                        // Providers are visited last first, because a later file overrides an
                        // earlier one. A key is written to the first of them that changes it, or,
                        // when no file holds it, added to the last file, and then skipped for the
                        // others, so one setting never lands in two files.
                        List<string> handledKeys = new List<string>();
                        foreach (JsonConfigurationProvider jsonProvider in jsonProviders.Reverse())
                        {
                            bool jsonUpdated = false;
                            JObject jSonContent = null;
                            using (JsonTextReader reader = new JsonTextReader(new StreamReader(jsonProvider.Source.Path)))
                            {
                                reader.DateParseHandling = DateParseHandling.None;
                                reader.CloseInput = true;
                                jSonContent = JObject.Load(reader);
                                foreach (string key in properties.Keys)
                                {
                                    if (!handledKeys.Contains(key))
                                    {
                                        // A key already present is only rewritten when its string
                                        // value differs, so an unchanged file is not saved again.
                                        if (jsonProvider.TryGet(key, out string value))
                                        {
                                            if (value != properties[key])
                                            {
                                                jsonUpdated = true;
                                                handledKeys.Add(key);
                                                JToken jsonKeyValue = jSonContent;
                                                // get the json path to the key (hierarchically starting from the top)
                                                foreach (string k in key.Split(':'))
                                                {
                                                    // The path walk assumes every segment exists in the
                                                    // file; a key the provider knows but the JSON lacks
                                                    // would give a null token here.
                                                    jsonKeyValue = jsonKeyValue[k];
                                                }
                                                // set the value with the JValue type
                                                (jsonKeyValue as JValue).Value = properties[key];
                                            }
                                        }
                                        else if (!jsonProviders.Any(p => p.TryGet(key, out string _)))
                                        {
                                            // The provider is updated in memory as well so that
                                            // the running configuration sees the new key before
                                            // the file is reloaded.
                                            jsonProvider.Set(key, properties[key]);
                                            JToken next = jSonContent;
                                            string[] keys = key.Split(':');
                                            for (int i = 0; i < keys.Length; i++)
                                            {
                                                // Missing intermediate segments are created as
                                                // objects and the last segment as a value, e.g.
                                                // "A:B:C" adds {"A":{"B":{"C":value}}}.
                                                if (next[keys[i]] == null)
                                                {
                                                    next[keys[i]] = i + 1 != keys.Length ? (JToken)new JObject() : new JValue(properties[key]);
                                                }
                                                next = next[keys[i]];
                                            }
                                            (next as JValue).Value = properties[key];
                                            jsonUpdated = true;
                                            handledKeys.Add(key);
                                        }
                                    }
                                }
                            }
                            // The file is rewritten only after the reader is closed, because the
                            // reader keeps the same file open.
                            if (jsonUpdated)
                            {
                                // save the configuration back to the configuration file (overwrite)
                                using (var streamWriter = new StreamWriter(jsonProvider.Source.Path))
                                {
                                    using (JsonWriter writer = new JsonTextWriter(streamWriter))
                                    {
                                        writer.CloseOutput = true;
                                        writer.Formatting = Formatting.Indented;
                                        jSonContent.WriteTo(writer);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is traced and then rethrown, so a failed write still reaches the
                    // caller; a file may be half written at that point.
                    tracer.WriteExceptionTrace(ex, "Unable to update settings");
                    throw;
                }
            }
        }

        /// <summary>
        /// Flattens public instance properties into "Type:Property" keys, nesting a property's
        /// name for complex values, e.g. Settings.Mail.Host gives "Settings:Mail:Host".
        /// </summary>
        private static Dictionary<string, string> GetConfigurationProperties(object obj, string prefix)
        {
            using (var tracer = new Tracer())
            {
                // These serializer settings are built on every call and are not passed to anything
                // below.
                JsonSerializerSettings jsonSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver(), Converters = new List<JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter(), new Newtonsoft.Json.Converters.DataTableConverter(), new Newtonsoft.Json.Converters.KeyValuePairConverter() } };

                Type objType = obj.GetType();
                tracer.WriteTrace(LogTraceLevel.Debug, "Process object of type {0}", objType.FullName);
                // we built a prefix with the root class name and the property names for nested configuration settings
                prefix = !string.IsNullOrEmpty(prefix) ? prefix + ":" : objType.Name + ":";
                tracer.WriteTrace(LogTraceLevel.Debug, "prefix: {0}", prefix);
                Dictionary<string, string> properties = new Dictionary<string, string>();
                // loop through all properties of the type
                foreach (PropertyInfo pInfo in objType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Process property {0} of type {1}", pInfo.Name, pInfo.PropertyType.FullName);
                    // if the type is a value convert the value to a string and add to the properties list
                    if (pInfo.PropertyType.IsPrimitive || pInfo.PropertyType.IsEnum || pInfo.PropertyType.Equals(typeof(string)) || pInfo.PropertyType.Equals(typeof(decimal)) || pInfo.PropertyType.Equals(typeof(Guid)) || pInfo.PropertyType.Equals(typeof(DateTime)))
                    {
                        object value = pInfo.GetValue(obj);
                        // A null string value is stored as a null entry, not skipped.
                        properties.Add(prefix + pInfo.Name, value != null ? value.ToString() : null);
                    }
                    else if (!typeof(IEnumerable).IsAssignableFrom(pInfo.PropertyType)) // if not an array or list - multi-value settings are not yet supported, go deeper for nested objects but with a prefix with the property name
                    {
                        object value = pInfo.GetValue(obj);
                        if(value != null)
                        {
                            foreach (KeyValuePair<string, string> p in GetConfigurationProperties(pInfo.GetValue(obj), prefix + pInfo.Name))
                            {
                                properties.Add(p.Key, p.Value);
                            }
                        }
                    }
                }
                return properties;
            }
        }

        #endregion

        #region ViewContext extensions

        /// <summary>
        /// Render a partial view or view withing a razor page (Controller)
        /// </summary>
        /// <param name="context"></param>
        /// <param name="viewName"></param>
        /// <param name="model"></param>
        /// <param name="errorTemplate"></param>
        /// <param name="area"></param>
        /// <returns></returns>
        public static async Task<string> RenderPartialView(this ViewContext context, string viewName, object model, string errorTemplate = "", string area = "")
        {
            using (var sw = new StringWriter())
            {
                var engine = context.HttpContext.RequestServices.GetRequiredService<ICompositeViewEngine>();
                // The area is added only when the route has none, so an existing area always wins
                // over the argument.
                if (!string.IsNullOrEmpty(area) && !context.RouteData.Values.ContainsKey("area"))
                {
                    context.RouteData.Values.Add("area", area);
                }
                // The view is first resolved relative to the executing file path, and only then
                // looked up through the normal search locations.
                var foundView = engine.GetView(context.ExecutingFilePath, viewName, isMainPage: true);
                if (foundView == null || !foundView.Success)
                {
                    foundView = engine.FindView(context, viewName, isMainPage: true);
                }

                if (foundView == null || !foundView.Success)
                {
                    // errorTemplate is a format string with the view name as {0}; an empty
                    // template gives the default error span.
                    sw.WriteLine(string.IsNullOrEmpty(errorTemplate) ? "<span class='error'>View with name '" + viewName + "' not found</span>" : string.Format(errorTemplate, viewName));
                    return sw.ToString();
                }

                // Views that implement IDisposable are disposed after rendering; the using handles
                // a null cast without error.
                using (foundView.View as IDisposable)
                {
                    var viewData = context.ViewData;

                    // The partial view gets a copy of the parent ViewData with the given model, so
                    // changes it makes do not flow back.
                    var partialViewData = new ViewDataDictionary<object>(viewData, model);

                    var viewCtx = new ViewContext(context, foundView.View, partialViewData, sw);
                    await foundView.View.RenderAsync(viewCtx);
                }

                return sw.ToString();
            }
        }
        #endregion
    }

}
