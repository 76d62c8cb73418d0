/*
 * Copies a work item into a new work item of another class, driven by a JSON settings file that
 * maps properties, enumeration values and projection aliases for each source and target class
 * pair. The constructor loads those settings once. CopyWiEmo then loads the source projection with
 * its activities, related items and affected items, and builds the new projection from a template
 * or a blank object. It fills the new projection through CopyProperties and CopyComponents, and
 * ChangeAndSaveSource updates and commits the source. The new projection is returned uncommitted,
 * with an action log entry and a relation back to the source.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Models.Forms;

using obsaLin.ITSMPortal.Helpers.dotnet;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using obsaLin.ITSMPortal.Shared.Helpers;
using System.Management.Automation;
using Microsoft.Extensions.Localization;
using System.Text.RegularExpressions;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
  
    /// <summary>
    /// Holds the settings read at construction and reuses them for every copy; copy calls keep no
    /// state of their own between them.
    /// </summary>
    public class EmoCopyHelper
    {
        
        readonly ISdkService _sdkService;
        /// <summary>
        /// Settings for all class pairs, deserialized once from CopyTaskSettings.json; CopyWiEmo
        /// picks one instance per source and target class name.
        /// </summary>
        private readonly CopyEmoSettings _settingsMapping;
        private readonly SCSMFormProcessor _formProcessor;

        /// <summary>
        /// Captures the word characters inside square brackets, so "[Closed]" yields group 1
        /// "Closed"; ChangeAndSaveSource uses each capture as a localizer key.
        /// </summary>
        private readonly Regex _squareBracketRegex = new Regex(@"\[(\w+)\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Creates a new EmoCopyHelper instance
        /// </summary>
        /// <param name="sdkService">A ISdkService implementation</param>
        public EmoCopyHelper(ISdkService sdkService, IHostingEnvironment env, ITypedMemoryCache<FormModel> formModelCache, IHttpContextAccessor httpContextAccessor)
        {
            // The form processor works in analyst view mode and supplies the cached form models
            // that name each class's type projection.
            _formProcessor = new SCSMFormProcessor(ViewModeEnum.Analyst, sdkService, env, formModelCache, httpContextAccessor);
            var settingsFile = DotNetExtensions.MapWwwRootPath(env, "~/Settings/CopyTaskSettings.json");
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // Camel-case names and string enums mean the JSON keys and enum values must be written
            // in that form to bind.
            settings.ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver();
            settings.Converters = new List<JsonConverter>() { new StringEnumConverter(), new Newtonsoft.Json.Converters.DataTableConverter(), new Newtonsoft.Json.Converters.KeyValuePairConverter() };
            var fi = new FileInfo(settingsFile);
            // A missing file stops construction, so the helper can't exist without its mapping.
            if (!fi.Exists)
            {
                throw new FileNotFoundException($"Unable to find settings file Settings/CopyTaskSettings.json");
            }

          
            using (StreamReader infile = fi.OpenText())
            {
                _settingsMapping = JsonConvert.DeserializeObject<CopyEmoSettings>(infile.ReadToEnd(), settings);
                infile.Close();
            }
            _sdkService = sdkService;
        }

        /// <summary>
        /// Copies an EMO
        /// </summary>
        /// <param name="sourceObjectId">the source object id</param>
        /// <param name="targetClassId">Target class</param>
        /// <param name="targetTypeProjection"></param>
        public EnterpriseManagementObjectProjection CopyWiEmo(Guid sourceObjectId, Guid targetClassId, out ManagementPackTypeProjection targetTypeProjection)
        {
          

            // The source form model gives the class name used for the settings lookup and the type
            // projection used to load the source.
            FormModel sourceForm = _formProcessor.GetFormModelCached(sourceObjectId);

            // The indexer result is checked for null, and a missing class is reported as
            // ObjectNotFoundException before any other work.
            ManagementPackClass targetClass = _sdkService.EmgCache.MPCache.ClassCache[targetClassId];
            if (targetClass == null)
                throw new ObjectNotFoundException(typeof(ManagementPackClass), targetClassId);

            FormModel targetFormModel = _formProcessor.GetFormModelByClass(targetClass.Id);


            // The settings are selected by both class names, so each source and target pairing can
            // map its own properties, aliases and source changes.
            CopyEmoSettingsInstance settings = _settingsMapping.GetSettings(sourceForm.TargetClassName, targetClass.Name);
            ManagementPackRelationship relActivities = _sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItemContainsActivity];
            // Create initial TP based on source WI
            ManagementPackTypeProjection relatedItemsTp = _sdkService.EmgCache.MPCache.TypeProjectionCache["obsaLin.ITSMPortal.Analyst.WIRelatedItems.Projection"];
            ManagementPackTypeProjection aciTp = _sdkService.EmgCache.MPCache.TypeProjectionCache["obsaLin.ITSMPortal.Analyst.WIAffectedConfigItems.Projection"];
            ManagementPackTypeProjection activitiesTp = _sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortal_Analyst_WorkItemActivities_Projection];
            // Merging happens on this newly constructed projection rather than on the cached
            // instance, so the cached definitions are not changed.
            ManagementPackTypeProjection sourceTp = new ManagementPackTypeProjection(_sdkService.EmgCache.MPCache.TypeProjectionCache[sourceForm.TargetTypeProjectionName]);

            targetTypeProjection = new ManagementPackTypeProjection(_sdkService.EmgCache.MPCache.TypeProjectionCache[targetFormModel.TargetTypeProjectionName]);

            // The related-items, affected-items and activities components are merged in so that
            // CopyComponents can find aliases from all three in the target projection.
            targetTypeProjection.MergeTypeProjectionComponents(relatedItemsTp);
            targetTypeProjection.MergeTypeProjectionComponents(aciTp);
            targetTypeProjection.MergeTypeProjectionComponents(activitiesTp);

            // The source is loaded with only its form's projection; activities, related items and
            // affected items are added to it in the next steps.
            EnterpriseManagementObjectProjection emop = _sdkService.MG.EntityObjects.GetEMOPByEMOId(sourceObjectId, sourceTp, ObjectQueryOptions.Default);
            // Step 1: Now expad projection for the other nessecary objects of the source class

            // because of this enumeration bug: https://learn.microsoft.com/en-us/archive/blogs/manageabilityguys/enumeration-bug-in-smsdkproviderinstall (WTF !!!!) we need to get the activities seperately

            _sdkService.AddTypeProjectionComponentsFromEmop(emop, sourceTp, _sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortal_Analyst_WorkItemActivities_Projection], "Activities", _formProcessor);

            


            // Activity relationship objects and the related-items and affected-items projections
            // are merged into the loaded source, so CopyComponents and ChangeActtivityStatus see
            // all of them.
            emop.MergeRelationshipObjects(sourceTp, relActivities);
            emop.MergeProjection(relatedItemsTp, sourceTp);
            emop.MergeProjection(aciTp, sourceTp);


            EnterpriseManagementObjectProjection newWiEmop = null;
            // With a template, the new projection starts from the template's values; without one
            // it starts from a blank object of the target class.
            if (settings.TemplateId != null)
            {
                ManagementPackObjectTemplate template = _sdkService.MG.Templates.GetObjectTemplate(settings.TemplateId.Value);
                newWiEmop = new EnterpriseManagementObjectProjection(_sdkService.MG, template);
              
                ManagementPackElement mpElement = template.TypeID.GetElement();
                // Only a template whose type is a type projection is checked and merged; a
                // template of another element kind is used without merging.
                if (mpElement is ManagementPackTypeProjection tp)
                {
                    // The template must target the chosen class itself or a subclass of it; any
                    // other class aborts the copy before anything is added.
                    if (tp.TargetType != targetClass && !tp.TargetType.IsSubtypeOf(targetClass))
                        throw new Exception($"Target template must be subclass of {targetClass.Name}");

                    // Merging the template's components lets aliases that only the template
                    // defines be resolved as targets.
                    targetTypeProjection.MergeTypeProjectionComponents(tp);
                }
            }
            else
            {
                CreatableEnterpriseManagementObject obj = new CreatableEnterpriseManagementObject(_sdkService.MG, targetClass);
                newWiEmop = new EnterpriseManagementObjectProjection(obj);
            }

            _sdkService.PrepareNewEmop(newWiEmop);

            // The log text is the localized "CopyTaskConvertedFrom" format filled with the source
            // Id, recorded as a task-executed entry on the new item.
            CreatableEnterpriseManagementObject alogEntry = _sdkService.CreateActionLogEntry(newWiEmop.Object, out ManagementPackRelationship alogEntryRel, string.Format(_sdkService.GlobalLocalizer["CopyTaskConvertedFrom"], emop.Object[null, "Id"].Value), Constants.Enum_System_WorkItem_ActionLogEnum_TaskExecuted);

            newWiEmop.Add(alogEntry, alogEntryRel.Target);
            
            // Properties go first, then components, and the source changes last, because
            // ChangeAndSaveSource can write the new item's Id into source text through "{0}".
            CopyProperties(emop, newWiEmop, settings);
            CopyComponents(emop, sourceTp, newWiEmop, targetTypeProjection, settings);
            ChangeAndSaveSource(emop, newWiEmop.Object, settings);

            // The display name is built after all copying so that it uses the final Id and Title;
            // Id "X1" and Title "Printer" give "X1 - Printer".
            newWiEmop.Object[null, "DisplayName"].Value = (string)newWiEmop.Object[null, "Id"].Value + " - " + (string)newWiEmop.Object[null, "Title"].Value;

            ManagementPackRelationship relRelatedItems = _sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItemRelatesToWorkItem];
            // The source object is added at the target end of the work-item-relates-to-work-item
            // relationship, linking the new item back to the original.
            newWiEmop.Add(emop.Object, relRelatedItems.Target);

            return newWiEmop;
        }

        /// <summary>
        /// Copy properties from source EMO to target EMO
        /// </summary>
        /// <param name="emopSource"></param>
        /// <param name="newWiEmop"></param>
        /// <param name="settings"></param>
        /// <exception cref="PropertyNotFoundException"></exception>
        /// <exception cref="NotImplementedException"></exception>
        private void CopyProperties(EnterpriseManagementObjectProjection emopSource, EnterpriseManagementObjectProjection newWiEmop, CopyEmoSettingsInstance settings)
        {
            // Copies each mapped source property to its target property. Enumerations are
            // translated by name through EnumNameMapping, and integers are treated as enumeration
            // keys when the target is an enumeration. Any other type is assigned as is. Properties
            // missing on either side throw before any value is written for that pair.
            using var trace = new Tracer();

            foreach (string sourceProp in settings.PropertyMapping.Keys)
            {
                string targetProp = settings.PropertyMapping[sourceProp];

                trace.WriteTrace(LogTraceLevel.Info, "Copy from '" + sourceProp + "' to " + targetProp);

                if (!newWiEmop.Object.ContainsProperty(null, targetProp))
                    throw new PropertyNotFoundException($"Unable to find property '${targetProp}' in the target object of type ${newWiEmop.Object.GetLeastDerivedNonAbstractClass()}");
                if (!emopSource.Object.ContainsProperty(null, sourceProp))
                    throw new PropertyNotFoundException($"Unable to find property '${sourceProp}' in the source object of type ${emopSource.Object.GetLeastDerivedNonAbstractClass()}");

                trace.WriteTrace(LogTraceLevel.Info, $"Type for source prop '{sourceProp}': {emopSource.Object[null, sourceProp].Type.Type}");
                trace.WriteTrace(LogTraceLevel.Info, $"Type for target prop '{targetProp}': {newWiEmop.Object[null, targetProp].Type.Type}");


                // Mapping Id to Name for enumeration properties
                if (emopSource.Object[null, sourceProp].Type.Type == ManagementPackEntityPropertyTypes.@enum)
                {
                    // A source enumeration property without a value is skipped, and the target
                    // keeps whatever the template or blank object gave it.
                    if (!(emopSource.Object[null, sourceProp].Value is ManagementPackEnumeration sourceEnum))
                        continue;

                    if (!settings.EnumNameMapping.ContainsKey(sourceEnum.Name))
                    { // enum value is not in list .. skipping
                        trace.WriteTrace(LogTraceLevel.Warn, "Enumeration Value '" + sourceEnum.Name + "' of source property " + sourceProp + " is not mappe");
                        continue;
                    }

                    // For an enumeration target the mapped name is looked up among the target's
                    // enumeration children. For an integer target the mapped text must parse as an
                    // int, so a mapping to "5" stores 5 and "abc" throws. Any other target type
                    // throws NotImplementedException.
                    switch (newWiEmop.Object[null, targetProp].Type.Type)
                    {
                        case ManagementPackEntityPropertyTypes.@enum:
                            newWiEmop.Object[null, targetProp].Value = GetEnumValue(newWiEmop.Object[null, targetProp], settings.EnumNameMapping[sourceEnum.Name]);
                            break;
                        case ManagementPackEntityPropertyTypes.@int:
                            // e.g. Assigned to User/Group -> uses Int (bigInt in this case), but actually is a enumuration
                            if (!int.TryParse(settings.EnumNameMapping[sourceEnum.Name], out var intEnum))
                                throw new ArgumentException($"Unable to cast value {settings.EnumNameMapping[sourceEnum.Name]} for target property {targetProp} in integer");
                            newWiEmop.Object[null, targetProp].Value = intEnum;
                            break;
                        default:
                            throw new NotImplementedException($"You can't copy enumeration from '{sourceProp}' to target property {targetProp} of type {newWiEmop.Object[null, targetProp].Type.Type}");
                    }
                }
                else if (emopSource.Object[null, sourceProp].Type.Type == ManagementPackEntityPropertyTypes.@int)
                {
                    // An integer source is copied only into an enumeration target;
                    // integer-to-integer and integer-to-other pairs fall through to continue and
                    // are not copied.
                    if (newWiEmop.Object[null, targetProp].Type.Type != ManagementPackEntityPropertyTypes.@enum)
                        continue;

                    var enumSourceValue = emopSource.Object[null, sourceProp].Value;

                    if (!(enumSourceValue is int))
                        continue;


                    int enumVal = (int)enumSourceValue;

                    // The integer is looked up as its decimal string, so source value 3 needs an
                    // EnumNameMapping key "3" naming the target enumeration.
                    if (!settings.EnumNameMapping.ContainsKey(enumVal.ToString()))
                    { // enum value is not in list .. skipping
                        trace.WriteTrace(LogTraceLevel.Warn, $"Value {enumVal} of source property {sourceProp} is not mapped");
                        continue;
                    }

                    newWiEmop.Object[null, targetProp].Value = GetEnumValue(newWiEmop.Object[null, targetProp], settings.EnumNameMapping[enumVal.ToString()]);
                }
                else
                {
                    // All other property types are assigned directly without conversion.
                    newWiEmop.Object[null, targetProp].Value = emopSource.Object[null, sourceProp].Value;
                }


            }
        }

        /// <summary>
        /// Resolves a target enumeration by name among all children of the property's enumeration
        /// type. The recursive traversal also finds nested values. The name match is exact and
        /// case-sensitive, and null is returned when nothing matches.
        /// </summary>
        private ManagementPackEnumeration GetEnumValue(EnterpriseManagementSimpleObject targetSimpleObject, string value)
        {
            // We need to load the enumeration from the sdk by type of the target object. If we'd use the cached MP, we'd receive the unsealed MP only, leasty to an Exception of type ""

            Guid enumId = targetSimpleObject.Type.EnumType.Id;
            IList<ManagementPackEnumeration> enums = _sdkService.MG.EntityTypes.GetChildEnumerations(enumId, TraversalDepth.Recursive);

            ManagementPackEnumeration mpEnum = enums.FirstOrDefault(e => e.Name.Equals(value));

            return mpEnum;
        }



        /// <summary>
        /// Copies componsets from source TP to target TP
        /// </summary>
        /// <param name="emop"></param>
        /// <param name="sourceTp"></param>
        /// <param name="newWiEmop"></param>
        /// <param name="targetTp"></param>
        /// <param name="settings"></param>
        /// <exception cref="ArgumentNullException"></exception>
        private void CopyComponents(EnterpriseManagementObjectProjection emop, ManagementPackTypeProjection sourceTp, EnterpriseManagementObjectProjection newWiEmop, ManagementPackTypeProjection targetTp, CopyEmoSettingsInstance settings)
        {
            // Copies the objects under each mapped source alias into the target alias of the new
            // projection. "Attachments" and "ActionLogs" get new objects with fresh Ids, while
            // every other processor value reuses the existing source objects. Aliases missing in
            // either projection throw.
            using var trace = new Tracer();


            foreach (string aliasSource in settings.AliasMapping.Keys)
            {
                trace.WriteTrace(LogTraceLevel.Info, "Processing alias '" + aliasSource + "'");

                // Only top-level aliases are accepted; a nested path such as "Activities.Reviewer"
                // is rejected.
                if (aliasSource.IndexOf(".", StringComparison.Ordinal) >= 0)
                    throw new NotSupportedException("Deep mapping not supported. Alias: " + aliasSource);


                ITypeProjectionComponent srcComp = sourceTp[aliasSource];
                if (srcComp == null)
                    throw new ArgumentNullException("sourceComp", $"Unable to find alias '{aliasSource}' in type projection '{sourceTp.Name}'");

                var mappingData = settings.AliasMapping[aliasSource];
                trace.WriteTrace(LogTraceLevel.Info, "Target alias '" + mappingData.TargetAlias + "', processor: " + mappingData.Processor);
                ITypeProjectionComponent targetComp = targetTp[mappingData.TargetAlias];
                if (targetComp == null)
                    throw new ArgumentNullException(nameof(targetComp), $"Unable to find alias '{mappingData.TargetAlias}' in type projection '{targetTp.Name}'");

                // When the source component has a constraint, only the related objects that
                // satisfy it are copied.
                IList<IComposableProjection> objsToCopy = srcComp.TargetConstraint == null ? emop[srcComp.TargetEndpoint] : emop[srcComp.TargetEndpoint, srcComp.TargetConstraint];


                List<EnterpriseManagementObject> newObjects = null;

                switch (mappingData.Processor)
                {
                    case "Attachments":
                        newObjects = CopyObjects(objsToCopy, (emo) =>
                         {
                             // Each copy gets a new GUID Id in "D" format so it does not clash
                             // with the original object's Id.
                             emo[null, "Id"].Value = Guid.NewGuid().ToString("D");
                         });
                        break;
                    case "ActionLogs":
                        newObjects = CopyObjects(objsToCopy, (emo) =>
                        {
                            emo[null, "Id"].Value = Guid.NewGuid().ToString("D");
                        });
                        break;

                    default:
                        // Other processors add the same source objects to the new item, so they
                        // end up related to both the source and the copy.
                        newObjects = objsToCopy.Select(c => c.Object).ToList();
                        break;
                }


                foreach (EnterpriseManagementObject obj in newObjects)
                {
                    try
                    {
                        // For a single-valued endpoint, existing entries (for example one set by a
                        // template) are removed before each add. If two objects map to such an
                        // endpoint, the second replaces the first.
                        if (targetComp.TargetEndpoint.MaxCardinality == 1)
                        {
                            var existingComponent = newWiEmop[targetComp.TargetEndpoint];

                            foreach (var c in existingComponent)
                                c.Remove();
                        }

                        trace.WriteTrace(LogTraceLevel.Info, $"Adding object '{obj}' to alias '{targetComp.Alias}'");
                        newWiEmop.Add(obj, targetComp.TargetEndpoint);
                    }
                    catch (Exception)
                    {
                        // The failing class, alias and relationship are logged before the
                        // exception is rethrown unchanged, so the whole copy aborts.
                        trace.WriteTrace(LogTraceLevel.Error, $"Unable add object of class '{obj.GetLeastDerivedNonAbstractClass().Name}' to alias '{targetComp.Alias}' using component with relationship {targetComp.TargetEndpoint.ParentElement}");
                        throw;
                    }
                }
            }
        }


        /// <summary>
        ///  Creates new objects and copies properties (including file streams) from the original objects
        /// </summary>
        /// <param name="sourceObjects"></param>
        /// <param name="preFillAction"></param>
        /// <returns></returns>
        private List<EnterpriseManagementObject> CopyObjects(IList<IComposableProjection> sourceObjects, Action<CreatableEnterpriseManagementObject> preFillAction)
        {
            // Builds a new object for each source object, using the class returned by
            // GetLeastDerivedNonAbstractClass. preFillAction runs first, then every non-key
            // property is copied. Key properties are never copied, so a key the action assigned is
            // kept. Binary values are written to a file named after the new object's Id and also
            // attached as an in-memory stream.
            List<EnterpriseManagementObject> lstTargetObjects = new List<EnterpriseManagementObject>();

            foreach (IComposableProjection cmp in sourceObjects)
            {
                ManagementPackClass targetClass = cmp.Object.GetLeastDerivedNonAbstractClass();
                CreatableEnterpriseManagementObject cmpEmo = new CreatableEnterpriseManagementObject(_sdkService.MG, targetClass);

                preFillAction(cmpEmo);

                foreach (var prop in cmp.Object.GetProperties())
                {
                    if (!prop.Key)
                    {
                        if (prop.Type == ManagementPackEntityPropertyTypes.binary)
                        {

                            if (cmp.Object[prop].Value is Stream objectStream && objectStream != null)
                            {
                                // The file copy reads the source stream first, which is why the
                                // stream is rewound before it is read again into memory.
                                _sdkService.FileHelper.CopyStreamToFile(objectStream, cmpEmo.Id.ToString("D"));
                                bool canSeek = objectStream.CanSeek;

                                if (canSeek)
                                    objectStream.Position = 0;

                                var ms = new MemoryStream();
                                objectStream.CopyTo(ms);
                                // The memory stream is reset to the start so that whoever later
                                // reads the property value gets the full content.
                                ms.Position = 0;
                                cmpEmo[prop].Value = ms;
                            }
                        }
                        else
                        {
                            cmpEmo[prop].Value = cmp.Object[prop].Value;
                        }
                    }
                }

                lstTargetObjects.Add(cmpEmo);
            }

            return lstTargetObjects;
        }

        private List<EnterpriseManagementObject> CopyActionLog(IList<IComposableProjection> sourceObjects, ManagementPackClass targetClass)
        {
            List<EnterpriseManagementObject> lstTargetObjects = new List<EnterpriseManagementObject>();

          
            return lstTargetObjects;
        }



        /// <summary>
        /// Changes and saves the source (Value copy to emop is performed before and can't be overriden -> therefore new EMOP is generated again)
        /// </summary>
        /// <param name="emop"></param>
        /// <param name="newWiEmo"></param>
        /// <param name="settings"></param>
        private void ChangeAndSaveSource(EnterpriseManagementObjectProjection emop, EnterpriseManagementObject newWiEmo, CopyEmoSettingsInstance settings)
        {
            // An empty or missing ChangeSource returns before the activity status change and
            // before Commit, so the source is then left untouched.
            if (settings.ChangeSource == null || settings.ChangeSource.Count == 0)
                return;

            foreach (string propertyName in settings.ChangeSource.Keys)
            {
                string valueToSet = settings.ChangeSource[propertyName];

                // Enumeration values are looked up in the enumeration cache by the configured
                // string.
                if (emop.Object[null, propertyName].Type.Type == ManagementPackEntityPropertyTypes.@enum)
                {
                    emop.Object[null, propertyName].Value = _sdkService.EmgCache.MPCache.EnumerationCache[valueToSet];
                } else if(emop.Object[null, propertyName].Type.Type == ManagementPackEntityPropertyTypes.datetime)
                {
                    // A datetime property is set only by the literal "[now]", which writes the
                    // current UTC time; any other value leaves it unchanged.
                    if (valueToSet == "[now]")
                        emop.Object[null, propertyName].Value = DateTime.UtcNow;
                }
                else
                {
                    string tmpValue = valueToSet;

                    // {0} will be the new WI ID

                    var matches = _squareBracketRegex.Matches(tmpValue);

                    // Each bracketed key is replaced by its localized text. "[CopiedTo] {0}" first
                    // becomes the localized phrase followed by "{0}", and the "{0}" then receives
                    // the new item's Id.
                    foreach (Match match in matches)
                    {
                        string localizerKey = match.Groups[1].Value;
                        LocalizedString lS = _sdkService.GlobalLocalizer[localizerKey];
                        tmpValue = tmpValue.Replace(match.Value, lS);
                    }

                    if (tmpValue.Contains("{0}"))
                        tmpValue = string.Format(tmpValue, newWiEmo[null, "Id"].Value);

                    emop.Object[null, propertyName].Value = tmpValue;                   
                }
            }

            // Change status of all activities
            if (settings.Settings?.SetSourceActivitiesStatus != null && settings.Settings.SetSourceActivitiesStatus != Guid.Empty)
            {
                ChangeActtivityStatus(emop, settings.Settings.SetSourceActivitiesStatus);
            }

            // One commit writes both the property changes and any activity status changes made
            // above.
            emop.Commit();
        }

        /// <summary>
        /// Walks the activities under the work-item-contains-activity relationship depth first, so
        /// nested activities are handled before their parent is checked. An activity whose status
        /// is empty or not an enumeration, or is Active, Ready or OnHold, gets the given status and
        /// the current UTC time as its actual end date. Activities in any other status keep their
        /// status and end date.
        /// </summary>
        private void ChangeActtivityStatus(IComposableProjection emop, Guid changeToEnumId)
        {
            ManagementPackRelationship relActivities = _sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItemContainsActivity];

            foreach (IComposableProjection ca in emop[relActivities.Target])
            {
                ChangeActtivityStatus(ca, changeToEnumId);

                if (ca.Object[null, "Status"].Value is not ManagementPackEnumeration methodEnum ||
                    methodEnum.Id == Constants.Enum_ActivityStatusEnum_Active ||
                    methodEnum.Id == Constants.Enum_ActivityStatusEnum_Ready ||
                    methodEnum.Id == Constants.Enum_ActivityStatusEnum_OnHold)
                {
                    ca.Object[null, "Status"].Value = _sdkService.EmgCache.MPCache.EnumerationCache[changeToEnumId];
                    ca.Object[null, "ActualEndDate"].Value = DateTime.UtcNow;
                }
            }
        }
    }
}
