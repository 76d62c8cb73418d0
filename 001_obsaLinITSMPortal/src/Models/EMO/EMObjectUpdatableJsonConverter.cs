/*
 * Reads and writes EMObjectUpdatable bodies as JSON for MVC, and also writes them as a Json.NET
 * converter. ReadAsync parses the body into a JObject, populates a new EMObjectUpdatable and
 * normalizes it. For plain objects, each JObject value becomes typed EMObjectData. For
 * projections, the per-request ISdkService resolves the projection and NormalizeEmop walks it
 * recursively, adding missing components via AddNewComponent and
 * TypeProjectionMerge.CheckForMerge. The merged projection is stored under $MergedTypeProjection$,
 * which WriteAsync removes before the standard JSON formatter writes the object. _sdkService is
 * set in ReadAsync and used by NormalizeEmop and AddNewComponent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using System.Buffers;

namespace obsaLin.ITSMPortal.Models.EMO {
    /// <summary>
    /// Обновленный json-конвертер для EMObjectUpdatable
    /// </summary>
    public class EMObjectUpdatableJsonConverter : JsonConverter, IInputFormatter, IOutputFormatter {

        /// <summary>
        /// SDK service resolved from the request services in ReadAsync on the type projection path
        /// only; NormalizeEmop and AddNewComponent read it, so they depend on ReadAsync having
        /// assigned it first.
        /// </summary>
        private ISdkService _sdkService;

        #region Constructors                    
        /// <summary>
        /// EMObjectUpdatableJsonConverter constructor
        /// </summary>
        public EMObjectUpdatableJsonConverter() {

        }
        #endregion
        #region Public methods                  

        /// <summary>
        /// Проверка возможности преобразования типа
        /// </summary>
        /// <param name="objectType">Тип объекта</param>
        /// <returns></returns>
        public override bool CanConvert(Type objectType) {

            // Exact type match only: a subclass of EMObjectUpdatable is not handled by this
            // converter.
            return objectType == typeof(EMObjectUpdatable);
        }
        #endregion
        #region IOutputFormatter, IInputFormatter implementation

        /// <summary>
        /// Check can or does context object can be wirtten
        /// </summary>
        /// <param name="context">Context</param>
        /// <returns>True if can be, false otherwise</returns>
        public bool CanWriteResult(OutputFormatterCanWriteContext context) {

            // Only an exact EMObjectUpdatable result is written by this formatter; derived types
            // are left to other output formatters.
            return context.ObjectType == typeof(EMObjectUpdatable);
        }

        public override bool CanWrite {
            get {

                // Writing through WriteJson is allowed for every type that CanConvert accepted.
                return true;
            }
        }

        /// <summary>
        /// Check can or does context object can be read
        /// </summary>
        /// <param name="context">Context</param>
        /// <returns>True if can be, false otherwise</returns>
        bool IInputFormatter.CanRead(InputFormatterContext context) {

            // The model type must be exactly EMObjectUpdatable for ReadAsync to be chosen.
            return context.ModelType == typeof(EMObjectUpdatable);
        }

        /// <summary>
        /// Read the http request body stream
        /// </summary>
        /// <param name="context">Context</param>
        /// <returns>Input format result task</returns>
        public Task<InputFormatterResult> ReadAsync(InputFormatterContext context) {

            using (Tracer t = new Tracer()) {

                if (context == null) {
                    throw new ArgumentNullException(nameof(context));
                }

                var request = context.HttpContext.Request;

                Encoding requestEncoding;
                // An explicit zero-length body gives nothing to parse: value types get their
                // default instance and reference types get null. A missing Content-Length is null
                // rather than zero, so such bodies are still read.
                if (request.ContentLength == 0) {
                    if (context.ModelType.GetTypeInfo().IsValueType) {

                        return InputFormatterResult.SuccessAsync(Activator.CreateInstance(context.ModelType));
                    }

                    return InputFormatterResult.SuccessAsync(null);
                }

                requestEncoding = Encoding.UTF8;

                // Disposing the reader also disposes the request body stream, so the body is fully
                // consumed here and cannot be read again later in the pipeline.
                using (var streamReader = new StreamReader(context.HttpContext.Request.Body)) {
                    using (var reader = new JsonTextReader(streamReader)) {
                        try {
                            // JObject.Load requires the body to start with a JSON object; an array
                            // or scalar at the top level makes it throw, which is traced and
                            // rethrown below.
                            JObject jo = JObject.Load(reader);
                            t.WriteTrace(LogTraceLevel.Debug, jo?.ToString());
                            var emobj = new EMObjectUpdatable();

                            // Copies the top-level JSON properties into the new object; nested
                            // values can still be raw JTokens here, and the normalization below
                            // replaces them with typed data.
                            JsonSerializer.CreateDefault().Populate(jo.CreateReader(), emobj);

                            if (emobj.IsTypeProjection) {

                                Guid tpId = Guid.Empty;

                                // For a projection the $TypeProjection$ entry must be a JSON
                                // object; anything else, including a missing entry, aborts the
                                // read with the actual type in the message.
                                var emop = emobj["$TypeProjection$"] as JObject;
                                if (emop == null) {
                                    throw new ArgumentException("emobj",
                                        "Wrong type of $TypeProjection$: " +
                                        (emobj["$TypeProjection$"] == null ? "null" : emobj["$TypeProjection$"].GetType().FullName));
                                }


                                var tpvalue = emop.ToObject<EMObjectData>();
                                // Replaces the raw JSON with EMObjectData, so at the root
                                // NormalizeEmop's own $TypeProjection$ check no longer sees a
                                // JObject and merges nothing there.
                                emobj["$TypeProjection$"] = tpvalue;

                                // Resolved per request from the request services and kept in the
                                // field for the recursive normalization that follows.
                                _sdkService = (ISdkService)context.HttpContext.RequestServices.GetService(typeof(ISdkService));
                                if (_sdkService == null) {
                                    throw new ArgumentNullException("_sdkService", "ISdkService not found");
                                }

                                // This projection becomes the root component against which every
                                // nested alias is matched and to which missing components are
                                // added.
                                var siTp = new ManagementPackTypeProjection(emobj.GetManagementPackTypeProjection(_sdkService));

                                // Kept on the object for later use; NormalizeEmop skips this key
                                // and WriteAsync removes it before output.
                                emobj["$MergedTypeProjection$"] = siTp;

                                // The empty parent name marks the root level of the recursive
                                // walk.
                                NormalizeEmop(emobj, siTp, "");
                            } else {
                                // Non-projection objects only need their JObject values turned
                                // into typed property data.
                                NormalizeEmo(emobj);
                            }

                            return InputFormatterResult.SuccessAsync(emobj);
                        } catch (Exception ex) {
                            t.WriteExceptionTrace(ex);
                            throw;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Write result asynchronously
        /// </summary>
        /// <param name="context">Write context</param>
        /// <returns></returns>
        public async Task WriteAsync(OutputFormatterWriteContext context) {

            using (new Tracer()) {

                var services = context.HttpContext.RequestServices;
                // Output reuses MVC's configured JSON serializer settings, so converters and
                // formatting registered there apply to the result.
                var optionsAccessor = services.GetService(typeof(Microsoft.Extensions.Options.IOptions<MvcJsonOptions>))
                    as Microsoft.Extensions.Options.IOptions<MvcJsonOptions>;
                var pool = ArrayPool<char>.Shared;
                var newformatter = new JsonOutputFormatter(optionsAccessor.Value.SerializerSettings, pool);
                EMObjectUpdatable obj = context.Object as EMObjectUpdatable;
                // The merged projection added during reading is an SDK object, so it is removed
                // before serialization; this changes the very object passed in.
                if (obj != null && obj.ContainsKey("$MergedTypeProjection$")) {
                    obj.Remove("$MergedTypeProjection$");
                }
                // The actual writing is delegated to the standard JSON output formatter.
                await newformatter.WriteAsync(context);

            }
        }

        /// <summary>
        /// Marked obsolete as an error so any call in code fails to compile; reading goes through
        /// ReadAsync instead, and at run time this throws NotSupportedException.
        /// </summary>
        [Obsolete("This is old implementation for the converter. We using input and output formatters now", true)]
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {

            using (new Tracer()) {
                throw new NotSupportedException("ReadJson");
            }
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {

            using (Tracer t = new Tracer()) {
                try {
                    EMObjectUpdatable emo = (EMObjectUpdatable)value;

                    writer.WriteStartObject();

                    // Each key becomes a JSON property in the order the keys enumerate, and each
                    // value is serialized with the calling serializer so its settings and
                    // converters apply to nested values.
                    foreach (var key in emo.Keys) {
                        writer.WritePropertyName(key);
                        serializer.Serialize(writer, emo[key]);
                    }
                    writer.WriteEndObject();

                } catch (Exception ex) {
                    // Only the message is traced before rethrowing, for example an
                    // InvalidCastException when the value is not an EMObjectUpdatable.
                    t.WriteTrace(LogTraceLevel.Error, ex.Message);
                    throw;
                }
            }
        }
        #endregion
        #region private methods                 

        private void NormalizeEmo(EMObjectUpdatable emobj) {

            using (Tracer t = new Tracer()) {
                try {
                    // Walks keys by position rather than with an enumerator so values can be
                    // reassigned inside the loop.
                    for (int i = 0; i < emobj.Keys.Count; i++) {

                        t.WriteTrace(LogTraceLevel.Debug, "Process property: {0}", emobj.Keys.ElementAt(i));

                        // Only JObject values are converted; strings, numbers, arrays and null are
                        // kept as they are and only logged.
                        if (emobj[emobj.Keys.ElementAt(i)] is JObject) {

                            var token = (JObject)emobj[emobj.Keys.ElementAt(i)];
                            var value = token.ToObject<EMObjectData>();
                            // Example: {"Type":"Int32","Value":"7"} becomes EMObjectData whose
                            // Value is the integer 7 after ProcessEMOObjectData.
                            emobj[emobj.Keys.ElementAt(i)] = (object)ProcessEMOObjectData(value);

                        } else {
                            t.WriteTrace(LogTraceLevel.Debug, "Unknown type: {0}",
                                emobj[emobj.Keys.ElementAt(i)] == null ? "[null]" : emobj[emobj.Keys.ElementAt(i)].GetType().FullName);
                        }
                    }
                } catch (Exception ex) {
                    t.WriteExceptionTrace(ex, "Unable to normalize emo");
                    throw;
                }
            }
        }

        /// <summary>
        /// Normalizes one level of a projection object against its projection component. Nested
        /// objects carrying $Class$ become EMObjectUpdatable children, normalized recursively
        /// against component[key]; arrays become lists of such children; other JObjects become
        /// typed EMObjectData. Missing components are added to the component tree on the way.
        /// parentPropertyName is passed down but not read here.
        /// </summary>
        private void NormalizeEmop(EMObjectUpdatable emopbj, ITypeProjectionComponent component, string parentPropertyName) {

            using (Tracer t = new Tracer()) {
                try {
                    if (emopbj.ContainsKey("$TypeProjection$")) {
                        var proj = emopbj["$TypeProjection$"] as JObject;
                        // Below the root, a nested $TypeProjection$ reference names another cached
                        // projection whose components are merged into this component so the
                        // child's own aliases can be matched; the root projection itself is
                        // skipped.
                        if (proj != null && !(component is ManagementPackTypeProjection)) {

                            var id = new Guid(proj["Value"].ToString());
                            component.MergeTypeProjectionComponents(new ManagementPackTypeProjection(_sdkService.EmgCache.MPCache.TypeProjectionCache[id]));
                        }
                    }

                    for (int i = 0; i < emopbj.Keys.Count; i++) {

                        string key = emopbj.Keys.ElementAt(i);

                        t.WriteTrace(LogTraceLevel.Info, "Process property: {0}", key);

                        // IsDirty and the merge and component-path entries are metadata rather
                        // than projection data, so they are left as they are.
                        if (key == "IsDirty" || key == "$MergedTypeProjection$" || key == "$ComponentPath$") {
                            continue;
                        }
                        if (emopbj[key] is JObject) { //simple object or EMObject or property data
                            t.WriteTrace(LogTraceLevel.Debug, "{0} is simple object", key);

                            var jo = (JObject)emopbj[key];
                            // $Class$ marks a related object; without it the JObject is treated as
                            // a single property value.
                            if (jo["$Class$"] != null) {
                                t.WriteTrace(LogTraceLevel.Debug, "{0} is EMObject ($Class$ found)", key);
                                // A child alias unknown to the projection is added first, either
                                // from its $ComponentPath$ or as a special component.
                                if (component[key] == null) {

                                    AddNewComponent(jo, component, key);
                                }

                                t.WriteTrace(LogTraceLevel.Debug, "Convert {0} as projection component", key);

                                var emoChild = jo.ToObject<EMObjectUpdatable>();
                                // Can still add the component from another projection's merge info
                                // when it is missing after AddNewComponent.
                                TypeProjectionMerge.CheckForMerge(emoChild, component, key, _sdkService);
                                // If no step produced a component, the value stays a raw JObject
                                // and is not normalized.
                                if (component[key] != null) {
                                    NormalizeEmop(emoChild, component[key], key);

                                    emopbj[key] = (object)emoChild;
                                } else {
                                    t.WriteTrace(LogTraceLevel.Info, "{0} is not exist in projection", key);
                                }
                            } else {

                                t.WriteTrace(LogTraceLevel.Debug, "Convert {0} as property (using EMObjectData)", key);
                                var prop = jo.ToObject<EMObjectData>();
                                emopbj[key] = (object)ProcessEMOObjectData(prop);
                            }
                        } else if (emopbj[key] is JArray) {
                            t.WriteTrace(LogTraceLevel.Debug, "{0} is array", key);
                            var ja = emopbj[key] as JArray;
                            var list = new List<EMObjectUpdatable>();
                            t.WriteTrace(LogTraceLevel.Debug, "{0} count is {1}", key, ja.Count);
                            // Only JObject items are taken; other items are dropped because the
                            // list replaces the whole array, and an empty array becomes an empty
                            // list.
                            if (ja.Count > 0) {
                                // Merge info is checked once, from the first object item, since
                                // all items share the same alias and therefore the same component.
                                bool waseverchecked = false;
                                foreach (var item in ja.OfType<JObject>()) {

                                    if (component[key] == null) {
                                        AddNewComponent(item, component, key);
                                    }

                                    var emoChild = item.ToObject<EMObjectUpdatable>();

                                    if (!waseverchecked) {
                                        TypeProjectionMerge.CheckForMerge(emoChild, component, key, _sdkService);
                                        waseverchecked = true;
                                    }

                                    // Items with no matching component are still added to the
                                    // list, just without recursive normalization.
                                    if (component[key] != null) {
                                        NormalizeEmop(emoChild, component[key], key);
                                    }
                                    list.Add(emoChild);
                                }
                            }
                            emopbj[key] = (object)list;
                        } else {
                            // Scalars and null are left untouched and only logged.
                            t.WriteTrace(LogTraceLevel.Warn, "Unknown type: {0}",
                                emopbj[key] == null ? "[null]" : emopbj[key].GetType().FullName);
                        }
                    }
                } catch (Exception ex) {
                    t.WriteExceptionTrace(ex, "Unable to normalize emop");
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds a child component for alias under parentComponent. With a $ComponentPath$ entry, it
        /// builds an SDK path expression from the relationship id, the optional target constraint
        /// and the seed role (Source when absent or null). Without one, it defers to
        /// EMObjectUpdatable.TryAddSpecialComponent.
        /// </summary>
        private void AddNewComponent(JObject jo, ITypeProjectionComponent parentComponent, string alias) {

            var joPath = jo["$ComponentPath$"] as JObject;
            if (joPath != null) {

                // Relationship is required: a missing entry or a value that is not a GUID string
                // makes this method throw.
                string relId = joPath["Relationship"].Value<string>();
                string tgtConstraint = joPath["TargetConstraint"]?.Value<string>();
                string seedRole = joPath["SeedRole"]?.Value<string>() ?? "Source";


                var rel = _sdkService.MG.EntityTypes.GetRelationshipClass(new Guid(relId));
                var relmp = rel.GetManagementPack().Name;

                var tp = parentComponent.TypeProjection;
                var mp = tp.GetManagementPack();
                // Maps each referenced management pack's name to the alias the projection's pack
                // uses for it; ToDictionary throws if two references share a pack name.
                var mprefs = mp.References.ToDictionary(r => r.Value.Name, f => f.Key);

                bool isParentMp = mp.Name.Equals(relmp, StringComparison.InvariantCulture);
                // The relationship must live in the projection's own pack or in one it references,
                // otherwise the path cannot name it and the request fails with this guidance.
                if (!isParentMp && !mprefs.ContainsKey(relmp)) {
                    throw new ArgumentException($"Unable to add component with alias '{alias}' and relationship '{rel.Name}' to type projection '{tp.Name}'. You must change management pack '{mp.Name}' and add reference to relationship's management pack '{relmp}'", "relMpName");
                }

                // Example: relationship RelA in a pack referenced as Ref1, with no target
                // constraint and the default seed role, gives
                // $Target/Path[Relationship='Ref1!RelA' SeedRole='Source']$; in the projection's
                // own pack the Ref1! prefix is omitted.
                string path = isParentMp
                    ? $@"$Target/Path[Relationship='{rel.Name}'"
                    : $@"$Target/Path[Relationship='{mprefs[relmp]}!{rel.Name}'";

                // An explicit empty SeedRole in the JSON skips the attribute; a missing one was
                // already defaulted to Source.
                if (!string.IsNullOrEmpty(seedRole)) {
                    path += @" SeedRole='" + seedRole + "'";
                }
                if (!string.IsNullOrEmpty(tgtConstraint)) {
                    path += @" TypeConstraint='" + tgtConstraint + "'";
                }
                path += @"]$";

                var component = new ManagementPackTypeProjectionComponent(parentComponent) {
                    Alias = alias,
                    Path = path
                };
                var specField = typeof(ManagementPackTypeProjectionComponent).GetProperty("PathObject",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                // Attaching to the parent lets later component[alias] lookups in NormalizeEmop
                // find the new component.
                parentComponent.AddComponent(component);
            } else {
                EMObjectUpdatable.TryAddSpecialComponent(parentComponent, alias, _sdkService);
            }
        }

        /// <summary>
        /// Converts Value to the CLR type named by Type when that is a System value type with a
        /// public static Parse(string); Enum, class, projection and String entries are returned
        /// unchanged.
        /// </summary>
        private EMObjectData ProcessEMOObjectData(EMObjectData data) {

            using (Tracer t = new Tracer()) {
                t.WriteTrace(LogTraceLevel.Debug, "Data type: {0}", data.Type);

                Type dtype;
                switch (data.Type) {
                    case "Enum":
                    case "ManagementPackClass":
                    case "ManagementPackTypeProjection":
                    case "String":

                        break;

                    default: // casting to .NET type
                        // Resolves e.g. "Int32" as System.Int32 in the core library; names that do
                        // not resolve leave dtype null and the value unchanged.
                        dtype = typeof(object).Assembly.GetType("System." + data.Type);
                        // Reference types such as System.Object are excluded, so only value types
                        // are parsed.
                        if (dtype != null && !dtype.IsValueType) {
                            dtype = null;
                        }
                        if (data.Value != null && dtype != null && data.Value.GetType() != dtype) {
                            // An empty string for a value type becomes null instead of failing to
                            // parse, e.g. Type Boolean with Value "".
                            if (data.Value is string && string.IsNullOrEmpty((string)data.Value)) {
                                data.Value = null;
                            } else {
                                var mi = dtype.GetMethod("Parse",
                                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public,
                                        null, new Type[] { typeof(string) }, null);
                                if (mi != null) {
                                    // Example: Type Int32 with Value "42" becomes the int 42, and
                                    // an Int64 value 5 for Type Int32 is converted through its
                                    // text "5". A parse failure surfaces wrapped in a
                                    // TargetInvocationException.
                                    data.Value = mi.Invoke(null, new object[] { data.Value.ToString() });
                                }
                            }
                        }
                        break;
                }

                // The same instance is returned, modified in place.
                return data;
            }


        }

        #endregion
    }
}
