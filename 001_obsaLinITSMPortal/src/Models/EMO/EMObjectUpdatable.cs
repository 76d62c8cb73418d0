/*
 * Converts the portal's dictionary-shaped objects into Microsoft.EnterpriseManagement SDK objects.
 * The result is either a single EnterpriseManagementObject or a type projection with nested
 * components, and it can be committed or kept in memory. Commit and ApplyTemplate pick the path by
 * IsTypeProjection. The projection path creates or loads the projection and then walks it
 * recursively: UpdateComponentsRecursiveNew sends scalar values to UpdateSimpleProperty and
 * component aliases to UpdateProjectionComponent, which recurses back for every child. Every
 * scalar write goes through UpdateSimpleObject. Ids of newly created objects are written back into
 * "$Id$", so later lookups by id find the objects in the projection.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Shared.Helpers;
using obsaLin.ITSMPortal.Shared.EMO;
using Newtonsoft.Json.Linq;
using System.Security.Principal;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Models.EMO
{
    /// <summary>
    /// Keys are property names or component aliases, plus "$"-prefixed metadata entries. Values are
    /// EMObjectData for scalars, EMObjectUpdatable for single-cardinality components and
    /// IList&lt;EMObjectUpdatable&gt; for multi-cardinality components.
    /// </summary>
    public class EMObjectUpdatable : EMObject
    {
        /// <summary>
        /// Key of an EMObjectData that names the type projection the object was read with.
        /// Sub-objects carrying it get that projection merged in during recursion.
        /// GetManagementPackTypeProjection parses its Value, while ApplyTemplate reads its Id.
        /// </summary>
        public const string TypeProjectionProperty = "$TypeProjection$";
        /// <summary>
        /// Key of the root ManagementPackTypeProjection used for processing. On list items it is
        /// read instead as a JObject with a "TypeProjectionId" field.
        /// </summary>
        public const string MergedTypeProjectionProperty = "$MergedTypeProjection$";

        private bool isNormalized;

        #region Constructor

        public EMObjectUpdatable() { }

        #endregion

        #region Public Processing Methods

        /// <summary>
        /// Builds or loads the projection and copies the dictionary into it. It saves only when
        /// saveItem is true; with false the changes stay in memory, which is how ApplyTemplate uses
        /// it.
        /// </summary>
        public EnterpriseManagementObjectProjection ProcessToEnterpriseObjectProjection(ISdkService sdkService, bool saveItem)
        {
            using (Tracer tracer = new Tracer())
            {
                ManagementPackTypeProjection mergedTypeProjection;
                // A missing entry and an entry that is not a ManagementPackTypeProjection both end
                // in the same exception.
                if (ContainsKey(MergedTypeProjectionProperty))
                {
                    mergedTypeProjection = this[MergedTypeProjectionProperty] as ManagementPackTypeProjection;
                    if (mergedTypeProjection == null)
                        throw new Exception("Unable to find $MergedTypeProjection$ property. Please report repro steps to developers!");
                }
                else
                    throw new Exception("Unable to find $MergedTypeProjection$ property. Please report repro steps to developers!");

                tracer.WriteTrace(LogTraceLevel.Info, "Process using type projection '{0}'", mergedTypeProjection.Name);
                ManagementPackClass classToLookup = mergedTypeProjection.TargetType;

                // support special for abstract type projections
                if (classToLookup.Abstract && ContainsKey("$Class$") == true)
                {
                    EMObjectData classEMO = this["$Class$"] as EMObjectData;
                    if (classEMO != null)
                        classToLookup = sdkService.EmgCache.MPCache.ClassCache[classEMO.Id];

                }
                EnterpriseManagementObjectProjection emop;
                // A new object starts as an empty projection on the chosen class. An existing one
                // is loaded by "$Id$" with the merged projection, so its components are present to
                // be edited or removed.
                if (IsNew == true)
                    emop = new EnterpriseManagementObjectProjection(sdkService.MG, classToLookup);
                else
                    emop = sdkService.MG.EntityObjects.GetEMOPByEMOId(GetValue<Guid>("$Id$"), mergedTypeProjection, ObjectQueryOptions.Default);

                // The root call passes the type projection itself as descriptor, which makes the
                // recursion skip its own merge step at this level.
                UpdateComponentsRecursiveNew(this, emop, mergedTypeProjection, sdkService);

                // The generated id is copied back so the caller's dictionary refers to the created
                // object; an existing "$Id$" entry must be EMObjectData or the cast fails.
                if (emop.Object.IsNew == true)
                {
                    if (ContainsKey("$Id$") == false)
                        Add("$Id$", new EMObjectData() { Value = emop.Object.Id });
                    else
                        (base["$Id$"] as EMObjectData).Value = emop.Object.Id;
                }

                // Overwrite stores the object together with its component relationships in one
                // call.
                if (saveItem == true)
                    emop.Overwrite();

                return emop;
            }
        }

        /// <summary>
        /// Processes one level of the projection. Scalars are written to emopComp.Object; aliases
        /// that the descriptor tpOrComp knows are handed to UpdateProjectionComponent, which calls
        /// back here for each child.
        /// </summary>
        private void UpdateComponentsRecursiveNew(EMObjectUpdatable compObj, IComposableProjection emopComp, ITypeProjectionComponent tpOrComp, ISdkService sdkService)
        {
            using (Tracer tracer = new Tracer())
            {
                var mg = sdkService.MG;

                // Skipped at the root, where the descriptor is the type projection. For a new
                // sub-object the descriptor gains the referenced projection's components. For an
                // existing one the projection data is merged into emopComp, so deeper aliases
                // resolve.
                if (compObj.ContainsKey(TypeProjectionProperty) == true
                    && tpOrComp is ManagementPackTypeProjection == false)
                {
                    Guid id = (compObj[TypeProjectionProperty] as EMObjectData).Id;
                    if (compObj.IsNew == true)
                        tpOrComp.MergeTypeProjectionComponents(sdkService.EmgCache.MPCache.TypeProjectionCache[id]);
                    else
                        emopComp.MergeProjection(sdkService.EmgCache.MPCache.TypeProjectionCache[id], tpOrComp);
                }

                // Special, "$" and "_" keys are metadata. The names are copied into a list so that
                // write-backs into compObj during the loop do not disturb the enumeration.
                var properties = compObj.Keys
                    .Where(k => SpecialProperties.Contains(k) == false && k.StartsWith("$") == false && k.StartsWith("_") == false)
                    .ToList();

                foreach (string propName in properties)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Process property '{0}'", propName);
                    if (compObj.ContainsKey(propName) == false)
                        throw new ArgumentException("Can not find component with alias '" + propName + "'");

                    // Type logging is done only when Debug tracing is on.
                    if (tracer.TraceLevel == LogTraceLevel.Debug)
                    {
                        if (compObj[propName] != null)
                            tracer.WriteTrace(LogTraceLevel.Debug, "Object type: '{0}'", compObj[propName].GetType().FullName);
                        else
                            tracer.WriteTrace(LogTraceLevel.Debug, "Object is null");
                    }

                    // A non-EMObjectData value, null included, counts as a component only when the
                    // descriptor has a child with that alias; otherwise it is ignored.
                    if (compObj[propName] is EMObjectData)
                    {
                        UpdateSimpleProperty(compObj, emopComp, sdkService, propName);
                    }
                    else if (tpOrComp[propName] != null)
                    {
                        UpdateProjectionComponent(compObj, emopComp, tpOrComp, sdkService, propName);
                    }
                }
            }
        }

        /// <summary>
        /// Reconciles one alias of the projection with the dictionary: it clears it, removes
        /// flagged items, adds new or missing ones and recurses into each remaining child.
        /// </summary>
        private void UpdateProjectionComponent(EMObjectUpdatable compObj, IComposableProjection emopComp, ITypeProjectionComponent tpOrComp, ISdkService sdkService, string propOrAliasName)
        {
            using (Tracer tracer = new Tracer())
            {
                var mg = sdkService.MG;

                ITypeProjectionComponent tpComp = tpOrComp[propOrAliasName];
                // When editing sub components directly in typeprojection during commit there
                // is no MergedTypeProjectionProperty since the original object is being committed.
                if (compObj[propOrAliasName] == null) // remove components
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Removing objects from alias {0}, because given values from compObj is null", propOrAliasName);
                    foreach (var comp in emopComp[tpComp.TargetEndpoint])
                    {
                        comp.Remove();
                    }
                    return;
                }
                else
                {
                    // type projection, process merge type projection and remove
                    // skip this if our original object is being committed.
                    if (compObj[propOrAliasName] is IList<EMObjectUpdatable>)
                    {
                        IList<EMObjectUpdatable> objList = compObj[propOrAliasName] as IList<EMObjectUpdatable>;
                        // Only the first item's merged projection is read, and only when the
                        // parent already exists, since a new parent has no loaded data to extend.
                        if (objList.Count > 0 && objList.First().ContainsKey(MergedTypeProjectionProperty))
                        {
                            if (emopComp.Object.IsNew == false)
                            {
                                Guid typeProjectionId = new Guid(((JObject)objList.First()[MergedTypeProjectionProperty])["TypeProjectionId"].ToString());
                                emopComp.MergeProjection(sdkService.EmgCache.MPCache.TypeProjectionCache[typeProjectionId], tpOrComp);
                            }
                        }

                        // Items flagged "$Removed$" are detached by id. Flagged new items never
                        // reached the projection, so they are only skipped.
                        foreach (EMObjectUpdatable subComp in (compObj[propOrAliasName] as IList<EMObjectUpdatable>).Where(subComp => subComp.ContainsKey("$Removed$")))
                        {
                            if (subComp == null)
                                throw new ArgumentOutOfRangeException($"Unable to remove object from alias {propOrAliasName}. Expected type is EMObject, but {propOrAliasName} got");
                            if (subComp.IsNew == false)
                            {
                                tracer.WriteTrace(LogTraceLevel.Debug, "Try to remove object {0}", subComp.GetValue<Guid>("$Id$"));
                                emopComp[tpComp.TargetEndpoint, subComp.GetValue<Guid>("$Id$")].Remove();
                            }
                        }
                    }
                }

                IList<EMObjectUpdatable> listSubObjects = null;

                // A single-cardinality endpoint expects one object, which is wrapped in a
                // one-element list so both shapes share the loop below. A wrong shape is logged
                // and the alias is left as is, although removals above have already happened.
                if (tpComp.TargetEndpoint.MaxCardinality == 1)
                {
                    if ((compObj[propOrAliasName] is EMObjectUpdatable) == false)
                    {
                        tracer.WriteTrace(LogTraceLevel.Error, "The property '{0}' can not be processed because type '{1}' get but EMObjectUpdatable expected", propOrAliasName, compObj[propOrAliasName].GetType().FullName);
                        return;
                    }
                    listSubObjects = new List<EMObjectUpdatable>();
                    listSubObjects.Add(compObj[propOrAliasName] as EMObjectUpdatable);
                }
                else
                {
                    if ((compObj[propOrAliasName] is IList<EMObjectUpdatable>) == false)
                    {
                        tracer.WriteTrace(LogTraceLevel.Error, "The property '{0}' can not be processed because type '{1}' get but IList<EMObjectUpdatable> expected", propOrAliasName, compObj[propOrAliasName].GetType().FullName);
                        return;
                    }
                    listSubObjects = compObj[propOrAliasName] as IList<EMObjectUpdatable>;
                }

                if (listSubObjects == null)
                    throw new ArgumentNullException("listSubObjects", "Unable to find sub objects to process");

                foreach (EMObjectUpdatable subComp in listSubObjects.Where(subComp => subComp.ContainsKey("$Removed$") == false))
                {
                    // Only key properties are set before the object is added. Non-key values
                    // follow in the recursive call, where the object's IsNew makes
                    // UpdateSimpleProperty write every value.
                    if (subComp.IsNew == true)
                    {
                        EnterpriseManagementObject newEmo = new CreatableEnterpriseManagementObject(sdkService.MG, sdkService.EmgCache.MPCache.ClassCache[new Guid(subComp.GetValue<string>("$Class$"))]);
                        foreach (string propName in newEmo.GetProperties().Where(p => p.Key == true).Select(p => p.Name))
                        {
                            UpdateSimpleObject(subComp, newEmo, propName, sdkService);
                        }

                        // make sure the object is not already in the projection
                        if (emopComp[tpComp.TargetEndpoint].Any(o => o.Object.Id == newEmo.Id) == false)
                            emopComp.Add(newEmo, tpComp.TargetEndpoint);
                        (subComp["$Id$"] as EMObjectData).Value = newEmo.Id;
                    }

                    // Any exception from the indexer is swallowed, so a component that is not
                    // found is handled as null and attached below.
                    IComposableProjection newEmopComp = null;
                    try
                    {
                        newEmopComp = emopComp[tpComp.TargetEndpoint, subComp.GetValue<Guid>("$Id$")];
                    }
                    catch { }

                    if (newEmopComp == null)
                    {
                        // For a new object the create-and-add steps run again. For an existing one
                        // the object is loaded from the server by id and linked, which attaches it
                        // without copying its data.
                        if (subComp.IsNew == true)
                        {
                            var emo = new CreatableEnterpriseManagementObject(sdkService.MG, sdkService.EmgCache.MPCache.ClassCache[new Guid(subComp.GetValue<string>("$Class$"))]);
                            foreach (string propName in emo.GetProperties().Where(p => p.Key == true).Select(p => p.Name))
                            {
                                UpdateSimpleObject(subComp, emo, propName, sdkService);
                            }
                            emopComp.Add(emo, tpComp.TargetEndpoint);
                            (subComp["$Id$"] as EMObjectData).Value = emo.Id;
                        }
                        else
                        {
                            EnterpriseManagementObject emo =
                                sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(subComp.GetValue<Guid>("$Id$"), ObjectQueryOptions.Default);
                            tracer.WriteTrace(LogTraceLevel.Debug, "Adding object '{0}'(id {1} to target endpoint '{2}')", emo.DisplayName, emo.Id, tpComp.TargetEndpoint.Name);
                            emopComp.Add(emo, tpComp.TargetEndpoint);
                        }
                        // Re-read so that the recursion works on the component as it now sits
                        // inside this projection.
                        newEmopComp = emopComp[tpComp.TargetEndpoint, subComp.GetValue<Guid>("$Id$")];
                    }

                    // Passing tpComp as descriptor makes the child's aliases resolve against its
                    // own sub-components.
                    UpdateComponentsRecursiveNew(subComp, newEmopComp, tpComp, sdkService);
                }
            }
        }

        /// <summary>
        /// A value is written when the parent object is new, when this value is marked dirty, or
        /// when the whole compObj has "IsDirty" set to true, which must be a bool. The data
        /// returned by UpdateSimpleObject replaces the dictionary entry.
        /// </summary>
        private void UpdateSimpleProperty(EMObjectUpdatable compObj, IComposableProjection emopComp, ISdkService sdkService, string propOrAliasName)
        {
            if (emopComp.Object.IsNew == true
                || (compObj[propOrAliasName] as EMObjectData).IsDirty == true
                || (compObj.ContainsKey("IsDirty") && (bool)compObj["IsDirty"] == true)
               )
            {
                EMObjectData emobj = UpdateSimpleObject(compObj, emopComp.Object, propOrAliasName, sdkService);
                if (emobj != null)
                {
                    compObj[propOrAliasName] = emobj;
                }
            }
        }

        /// <summary>
        /// Builds a new object when "$IsNew$" is present, setting its key properties first, or
        /// loads the object by "$Id$". It then copies all non-key properties and attaches the
        /// object to the component's endpoint.
        /// </summary>
        private void UpdateComponent(EMObject subComp, IComposableProjection emopComp, ITypeProjectionComponent comp, ISdkService sdkService)
        {
            using(Tracer tracer = new Tracer())
            {
                EnterpriseManagementObject emo = null;
                // if the object is new or should be committed the EnterpriseManagementObject need to be created or get from memory
                if (subComp.ContainsKey("$IsNew$") == true)
                {
                    emo = new CreatableEnterpriseManagementObject(sdkService.MG, sdkService.EmgCache.MPCache.ClassCache[new Guid(subComp.GetValue<string>("$Class$"))]);
                    foreach (string propName in emo.GetProperties().Where(p => p.Key == true).Select(p => p.Name))
                    {
                        UpdateSimpleObject(subComp, emo, propName, sdkService);
                    }
                }
                else
                {
                    emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(subComp.GetValue<Guid>("$Id$"), ObjectQueryOptions.Default);
                }

                foreach (string propName in emo.GetProperties().Where(p => p.Key == false).Select(p => p.Name))
                {
                    UpdateSimpleObject(subComp, emo, propName, sdkService);
                }

                tracer.WriteTrace(LogTraceLevel.Debug, "Adding object '{0}'(id {1} to target endpoint '{2}')", emo.DisplayName, emo.Id, comp.TargetEndpoint.Name);
                emopComp.Add(emo, comp.TargetEndpoint);
            }
        }

        /// <summary>
        /// The non-projection path. Unlike the projection path, it writes every scalar entry
        /// whether dirty or not.
        /// </summary>
        private EnterpriseManagementObject ProcessToEnterpriseObject(ISdkService sdkService, bool saveItem)
        {
            using(Tracer tracer = new Tracer())
            {
                EnterpriseManagementObject emo;
                if (IsNew == true)
                    emo = new CreatableEnterpriseManagementObject(sdkService.MG, sdkService.EmgCache.MPCache.ClassCache[(base["$Class$"] as EMObjectData).Id]);
                else
                    emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(GetValue<Guid>("$Id$"), ObjectQueryOptions.Default);

                // The key list is copied because base[propName] is reassigned inside the loop.
                List<string> keys = Keys.ToList();
                foreach (string propName in keys)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Process property '{0}'", propName);
                    if (propName.StartsWith("$") == false && base[propName] is EMObjectData)
                    {
                        EMObjectData emobj = UpdateSimpleObject(this, emo, propName, sdkService);
                        if (emobj != null)
                            base[propName] = emobj;
                    }
                }

                // This assumes "$Id$" already exists as EMObjectData; for new objects the
                // generated id is written into it.
                if (emo.IsNew == true)
                    (base["$Id$"] as EMObjectData).Value = emo.Id;

                // Commit is used here where the projection path uses Overwrite.
                if (saveItem == true)
                    emo.Commit();

                return emo;
            }
        }

        /// <summary>
        /// Saves through the projection or single-object path according to IsTypeProjection.
        /// </summary>
        public void Commit(ISdkService sdkService)
        {
            using(Tracer tracer = new Tracer())
            {
                if (IsTypeProjection == true)
                    ProcessToEnterpriseObjectProjection(sdkService, true);
                else
                    ProcessToEnterpriseObject(sdkService, true);
            }
        }

        /// <summary>
        /// Neither path saves here, so the template changes only the in-memory SDK object, and the
        /// caller gets a fresh wrapper of the result. A new object's generated "$Id$" is still
        /// written back into this dictionary.
        /// </summary>
        public EMObject ApplyTemplate(ISdkService sdkService, Guid templateId)
        {
            using(Tracer tracer = new Tracer(templateId))
            {
                // Get Template
                ManagementPackObjectTemplate objTemplate =
                     sdkService.MG.Templates.GetObjectTemplate(templateId);
                tracer.WriteTrace(LogTraceLevel.Info, "Try to apply template '{0}'", objTemplate.DisplayName);

                var w = new EMOWraperPortal(sdkService);
                if (IsTypeProjection == true)
                {
                    EnterpriseManagementObjectProjection emop = ProcessToEnterpriseObjectProjection(sdkService, false);

                    // Apply template
                    emop.ApplyTemplate(objTemplate);

                    // Reset keys
                    ResetKeysForMembershipRecursive(emop, sdkService);

                    // The result is wrapped with the object's own type projection from
                    // "$TypeProjection$", not the merged one.
                    ManagementPackTypeProjection tp = sdkService.EmgCache.MPCache.TypeProjectionCache[(base[TypeProjectionProperty] as EMObjectData).Id];

                    return w.WrapObject(emop, tp);
                }
                else
                {
                    EnterpriseManagementObject emo = ProcessToEnterpriseObject(sdkService, false);

                    // Apply Template
                    emo.ApplyTemplate(objTemplate);

                    return w.WrapObject(emo);
                }
            }
        }

        #endregion

        #region Support Functions

        /// <summary>
        /// Copies one value from emobject into emo, converted by the SDK property type. It returns
        /// the stored value as new EMObjectData, or null when nothing was written. Any failure is
        /// rethrown with the property name and the object's display name.
        /// </summary>
        private static EMObjectData UpdateSimpleObject(EMObject emobject, EnterpriseManagementObject emo, string propName, ISdkService sdkService)
        {
            using(Tracer tracer = new Tracer())
            {
                try
                {
                    // Stays null unless the fallback below finds the declaring class, and the
                    // indexer then addresses the property by that class.
                    ManagementPackClass classContainin = null;
                    try
                    {
                        if (emo.ContainsProperty(null, propName) == false)
                        {
                            tracer.WriteTrace(LogTraceLevel.Warn, "Property '{0}' not found in the object of '{1}' class", propName, emo.GetLeastDerivedNonAbstractClass().Name);
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        tracer.WriteExceptionTrace(e, "Unable to check property {0}", propName);

                        // try cached method
                        ManagementPackProperty mpp = emo.GetProperties().Where(pr => pr.Name == propName).FirstOrDefault();
                        if (mpp == null)
                        {
                            tracer.WriteTrace(LogTraceLevel.Warn, "Property '{0}' not found in the object of '{1}' class", propName, emo.GetLeastDerivedNonAbstractClass().Name);
                            return null;
                        }
                        
                        classContainin = (ManagementPackClass)mpp.ParentElement;
                    }

                    // A property missing from the dictionary leaves emo unchanged.
                    if (emobject.ContainsKey(propName) == false)
                        return null;

                    EnterpriseManagementSimpleObject simpleEMO = emo[classContainin, propName];

                    // no update required
                    if (emo.IsNew == false && simpleEMO.Type.Key == true)
                        return null;

                    // Special if value is null or empty and type is neither binary nor enum then set the value of emo to null
                    if (simpleEMO.Type.Type != ManagementPackEntityPropertyTypes.binary
                        && simpleEMO.Type.Type != ManagementPackEntityPropertyTypes.@enum)
                    {
                        object value = emobject.GetValue<object>(propName);
                        if (value == null || (value is string && String.IsNullOrEmpty((string)value)))
                        {
                            emo[classContainin, propName].Value = null;
                            return EMOWrapperHelpers.ToEMObjectData(simpleEMO.Type, emo, true, false);
                        }
                    }

                    // The cast assumes both enums share the same numeric values.
                    switch ((EMOPropertyTypeEnum)simpleEMO.Type.Type)
                    {
                        case EMOPropertyTypeEnum.binary:
                            // When ShouldProcessBinary is true, the dictionary holds a base64
                            // string. Otherwise only new objects get content, taken from uploaded
                            // files by "$Id$" or by emo.Id when "$Id$" is Guid.Empty; existing
                            // objects keep their binary unchanged.
                            if (EMOWrapperHelpers.ShouldProcessBinary(propName) == true)
                            {
                                string base64String = emobject.GetValue<string>(propName);
                                emo[classContainin, propName].Value = EMOWrapperHelpers.GetBinaryFromString(base64String);
                            }
                            else if (emo.IsNew == true)
                            {
                                // Impersonate with IntPtr.Zero reverts to the process identity
                                // until the using block ends, so the file content is read under
                                // that account.
                                using (WindowsImpersonationContext impersonationContext = WindowsIdentity.Impersonate(IntPtr.Zero))
                                {
                                    Guid objectId = emobject.GetValue<Guid>("$Id$");
                                    emo[classContainin, propName].Value =
                                        sdkService.FileHelper.GetUploadedFileContent((objectId != Guid.Empty) ? objectId : emo.Id);
                                }
                            }
                            break;

                        case EMOPropertyTypeEnum.@bool:
                            emo[classContainin, propName].Value = emobject.GetValue<bool>(propName);
                            break;

                        case EMOPropertyTypeEnum.datetime:
                            emo[classContainin, propName].Value = emobject.GetValue<DateTime>(propName);
                            break;

                        case EMOPropertyTypeEnum.@decimal:
                            emo[classContainin, propName].Value = emobject.GetValue<decimal>(propName);
                            break;

                        case EMOPropertyTypeEnum.@double:
                            emo[classContainin, propName].Value = emobject.GetValue<double>(propName);
                            break;

                        case EMOPropertyTypeEnum.@enum:
                            {
                                // An empty enum id clears the property; otherwise the enumeration
                                // is loaded by id from the management group.
                                Guid enumId = emobject.GetEnumId(propName);
                                if (enumId != Guid.Empty)
                                    emo[classContainin, propName].Value = sdkService.MG.EntityTypes.GetEnumeration(emobject.GetEnumId(propName));
                                else
                                    emo[classContainin, propName].Value = null;
                            }
                            break;

                        case EMOPropertyTypeEnum.guid:
                            emo[classContainin, propName].Value = emobject.GetValue<Guid>(propName);
                            break;

                        case EMOPropertyTypeEnum.@int:
                            emo[classContainin, propName].Value = emobject.GetValue<int>(propName);
                            break;

                        case EMOPropertyTypeEnum.richtext:
                            emo[classContainin, propName].Value = emobject.GetValue<string>(propName);
                            break;

                        case EMOPropertyTypeEnum.@string:
                            emo[classContainin, propName].Value = emobject.GetValue<string>(propName);
                            break;

                        // Any other type is passed through without conversion.
                        default:
                            emo[classContainin, propName].Value = emobject.GetValue<object>(propName);
                            break;
                    }
                    // The value is read back from emo, so the dictionary receives it as the SDK
                    // object holds it.
                    return EMOWrapperHelpers.ToEMObjectData(simpleEMO.Type, emo, true, false);
                }
                catch(Exception e)
                {
                    // Wraps any error with the property and object name; the inner exception keeps
                    // the cause.
                    throw new Exception(string.Format("Unable to handle property {0} of EMO {1}", propName, emo.DisplayName), e);
                }
            }
        }

        /// <summary>
        /// Only "Activities", in any letter case, is handled. Its component is copied from a fixed
        /// portal projection and attached under the parent. The method returns true only when the
        /// parent is a component or a type projection; any other name or parent kind gives false.
        /// </summary>
        public static bool TryAddSpecialComponent(ITypeProjectionComponent parentComponent, string propertyName, ISdkService sdkService)
        {
            using (Tracer tracer = new Tracer())
            {
                if (propertyName.Equals("Activities", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    ManagementPackTypeProjection mptp = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortal_Analyst_WorkItemActivities_Projection];
                    ManagementPackTypeProjectionComponent mptpc = new ManagementPackTypeProjectionComponent(parentComponent, mptp[propertyName] as ManagementPackTypeProjectionComponent);

                    if (parentComponent is ManagementPackTypeProjectionComponent)
                    {
                        (parentComponent as ManagementPackTypeProjectionComponent).ComponentCollection.Add(mptpc);
                        return true;
                    }
                    else if (parentComponent is ManagementPackTypeProjection)
                    {
                        (parentComponent as ManagementPackTypeProjection).ComponentCollection.Add(mptpc);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Parses the "$TypeProjection$" Value as a Guid string: unparsable text makes new Guid
        /// throw, and Guid.Empty is rejected. The projection then comes from the cache.
        /// </summary>
        public ManagementPackTypeProjection GetManagementPackTypeProjection(ISdkService sdkService)
        {
            using (Tracer tracer = new Tracer())
            {
                if (sdkService == null)
                    throw new ArgumentNullException("sdkService");

                EMObjectData tpEMO = this[TypeProjectionProperty] as EMObjectData;
                if (tpEMO == null)
                    throw new ArgumentException(string.Format("The property {0} must be already a {1} when used in the {2}", TypeProjectionProperty, typeof(EMObjectData), "GetManagementPackTypeProjection"));

                Guid typeProjectionId = new Guid(tpEMO.Value.ToString());
                tracer.WriteTrace(LogTraceLevel.Info, "Process as type projection with id {0}", typeProjectionId);
                if (typeProjectionId == Guid.Empty)
                    throw new ArgumentException("Unable to get type projection id from emop", "typeProjectionId");

                ManagementPackTypeProjection tp = sdkService.EmgCache.MPCache.TypeProjectionCache[typeProjectionId];
                return tp;
            }
        }

        #endregion

        #region Reset Keys

        /// <summary>
        /// Depth-first over the projection: the recursion through each level's children covers the
        /// whole tree. Only new objects reached through one of the log relationships get their keys
        /// reset; existing objects are never touched.
        /// </summary>
        private void ResetKeysForMembershipRecursive(IComposableProjection emopComp, ISdkService sdkService)
        {
            if (emopComp.Object.IsNew == true)
            {
                // The relationship through which this component is reached; when the role's parent
                // is not a relationship the check is skipped.
                ManagementPackRelationship rel = (emopComp.ObjectRole.ParentElement as ManagementPackRelationship);
                if (rel != null && IsKeyMustBeReseted(rel) == true)
                {
                    ResetKeysForMembership(emopComp.Object, sdkService);
                }
            }

            foreach (var sub in emopComp[TraversalDepth.OneLevel])
            {
                ResetKeysForMembershipRecursive(sub, sdkService);
            }
        }

        /// <summary>
        /// Every key property gets a new Guid string, for example one key becomes a random
        /// "xxxxxxxx-…" value. EnteredDate is set to the current UTC time and EnteredBy to the
        /// current user's display name, or "" when no user is known.
        /// </summary>
        private void ResetKeysForMembership(EnterpriseManagementObject emo, ISdkService sdkService)
        {
            // set keys
            foreach (ManagementPackProperty prop in emo.GetProperties().Where(p => p.Key == true))
            {
                emo[prop].Value = Guid.NewGuid().ToString();
            }

            if (emo.ContainsProperty(null, "EnteredDate") == true)
                emo[null, "EnteredDate"].Value = DateTime.UtcNow;

            if (emo.ContainsProperty(null, "EnteredBy") == true)
                emo[null, "EnteredBy"].Value = sdkService.CacheHelper.EMOCurrentUser?.Object?.DisplayName ?? "";
        }

        /// <summary>
        /// True only for the five action-log and comment relationships listed; their new entries
        /// need fresh keys.
        /// </summary>
        private bool IsKeyMustBeReseted(ManagementPackRelationship rel)
        {
            return rel.Id == Constants.Rel_System_WorkItemHasActionLog
                || rel.Id == Constants.Rel_System_WorkItemHasCommentLog
                || rel.Id == Constants.Rel_System_WorkItem_TroubleTicketHasActionLog
                || rel.Id == Constants.Rel_System_WorkItem_TroubleTicketHasAnalystComment
                || rel.Id == Constants.Rel_System_WorkItem_TroubleTicketHasUserComment;
        }

        #endregion
    }
}
