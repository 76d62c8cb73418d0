/*
 * Read endpoints for an API controller that feed class and type projection pickers, template
 * details, derived class lists and relationship traversals over management group objects, plus
 * endpoints that apply a template and look up notification templates. Every relationship query
 * goes through GetRelatedObjectsInternal, which makes one SDK call for a depth below 2 and
 * otherwise walks hop by hop through GetRelatedObjectsRecursive. The flat list of relationship
 * objects is then either wrapped as is or nested by BuildRelatedObjectTree under the keys "_Level"
 * and "_RelatedObjects", and GetServiceDependencies flattens such a tree back into a list. Lookups
 * use sdkService's management group or its cached class, type projection and relationship tables,
 * several of them inside RunImpersonated.
 */
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System.Linq;
using System;
using obsaLin.ITSMPortal.Shared.EMO;
using Jaldania.SCSM.Licensing;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using System.Resources;
using Microsoft.Extensions.Localization;
using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Controllers.API
{
    public partial class SDKController : Controller
    {
        /// <summary>
        /// NoStore sends Cache-Control no-store, so the picker list is fetched fresh on every
        /// request.
        /// </summary>
        [HttpGet, ResponseCache(NoStore = true)]
        public List<EMObjectData> CombinationClassPickerData(bool? isTypeProjection = null)
        {
            // The Tracer scope covers the whole method and is disposed when it returns or throws.
            using (new Helpers.Tracer())
            {
                // Typprojektionen als Schnittstelle
                if (isTypeProjection == true)
                {
                    IList<ManagementPackTypeProjection> typeprojections = this.sdkService.MG.EntityTypes.GetTypeProjections();
                    // Type projections are sorted by display name before they are mapped, so the
                    // client gets them in display order.
                    return typeprojections.OrderBy(tmp => tmp.DisplayName).Select(tp => { return tp.ToEmoObjectData(); }).ToList();
                }

                // ansonsten Klassen, ohne Extensions
                List<string> criteraia = new List<string>() { "Extension = 'False'" };
                // The criteria are joined with " and " into a single ManagementPackClassCriteria
                // expression, so only non-extension classes are returned.
                IList<ManagementPackClass> classes;
                if (criteraia.Count > 0)
                    classes = this.sdkService.MG.EntityTypes.GetClasses(new ManagementPackClassCriteria(string.Join(" and ", criteraia)));
                else
                    classes = this.sdkService.MG.EntityTypes.GetClasses();
                return classes.OrderBy(tmp => tmp.DisplayName).Select(cl => { return cl.ToEmoObjectData(); }).ToList();
            }
        }

        [HttpGet, ResponseCache(NoStore = true)]
        public EMObject ClassPickerInstance(Guid id)
        {
            using (new Helpers.Tracer())
            {
                // An empty Guid is rejected before any lookup in the management group.
                if (id == Guid.Empty)
                {
                    throw new ArgumentException(nameof(id));
                }
                return this.sdkService.MG.EntityTypes.GetClass(id).ToEMObject();
            }
        }

        [HttpGet, ResponseCache(NoStore = true)]
        public EMObject GetTemplateObject(Guid templateId)
        {
            using (new Helpers.Tracer())
            {
                // The template's own metadata is copied into a flat EMObject, one key per
                // property.
                ManagementPackObjectTemplate template = sdkService.MG.Templates.GetObjectTemplate(templateId);
                EMObject emo = new EMObject();
                emo.Add("Name", template.Name);
                emo.Add("DisplayName", template.DisplayName);
                emo.Add("Description", template.Description);
                emo.Add("Id", template.Id);
                emo.Add("TypeID", template.TypeID);

                // TypeID can point to a class or to a type projection; for a projection, the class
                // it targets is reported instead.
                Microsoft.EnterpriseManagement.Configuration.ManagementPackElement element = template.TypeID.GetElement();
                ManagementPackClass targetClass = null;
                if (element is Microsoft.EnterpriseManagement.Configuration.ManagementPackClass)
                    targetClass = element as Microsoft.EnterpriseManagement.Configuration.ManagementPackClass;
                else if (element is ManagementPackTypeProjection)
                    targetClass = (element as ManagementPackTypeProjection).TargetType;

                // When TypeID resolves to neither kind of element, the result has no "TargetClass"
                // key at all.
                if (targetClass != null)
                    emo.Add("TargetClass", targetClass.Id);

                ManagementPack pack = template.GetManagementPack();
                emo.Add("ManagementPackName", pack.Name);
                emo.Add("ManagementPackDisplayName", pack.DisplayName);

                return emo;
            }
        }

        [HttpGet]
        public List<EMObjectData> GetDerivedClasses(Guid classOrTypeProjectionId, bool isProjection = false)
        {
            using (new Helpers.Tracer())
            {
                List<EMObjectData> retList = new List<EMObjectData>();
                // retList is reassigned inside the lambda; the closure captures the variable, so
                // the return below sees the new list.
                this.sdkService.RunImpersonated(() =>
                {
                    ManagementPackClass mpCls = null;
                    // isProjection chooses the cache: the class table directly, or the type
                    // projection table, whose TargetType gives the class.
                    if (!isProjection)
                    {
                        mpCls = this.sdkService.EmgCache.MPCache.ClassCache[classOrTypeProjectionId];
                    }
                    else
                    {
                        mpCls = this.sdkService.EmgCache.MPCache.TypeProjectionCache[classOrTypeProjectionId].TargetType;
                    }
                    // Derived classes are gathered recursively, extension classes are dropped, and
                    // the rest are sorted by display name.
                    retList = mpCls.GetDerivedTypes(TraversalDepth.Recursive).Cast<ManagementPackClass>().Where(cl => { return !cl.Extension; }).Select(cl => { return cl.ToEmoObjectData(); }).OrderBy(cl => cl.DisplayName).ToList();
                    // The starting class goes in at index 0 after sorting, so it is always first;
                    // for a base class with derived B and A, the list is [base, A, B].
                    retList.Insert(0, mpCls.ToEmoObjectData());
                });

                return retList;
            }
        }

        [HttpGet]
        public List<EMObjectData> GetTypeProjections(Guid[] tpIds)
        {
            using (new Helpers.Tracer())
            {
                List<EMObjectData> retList = new List<EMObjectData>();
                this.sdkService.RunImpersonated(() =>
                {
                    // Results keep the order of tpIds, and a duplicate id gives a duplicate entry.
                    foreach (Guid tpId in tpIds)
                    {
                        ManagementPackTypeProjection tp = this.sdkService.EmgCache.MPCache.TypeProjectionCache[tpId];
                        retList.Add(tp.ToEmoObjectData());
                    }
                });

                return retList;
            }
        }

        [HttpGet]
        public List<EMObject> GetRelatedObjects(Guid objectId, Guid relationshipId, int depthLevel = 1, bool byTarget = false)
        {
            using (new Helpers.Tracer())
            {
                // All properties are loaded because each related object is wrapped in full below.
                IList<EnterpriseManagementRelationshipObject<EnterpriseManagementObject>> relatedObjects = GetRelatedObjectsInternal(objectId, relationshipId, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All), depthLevel, byTarget);
                var wraper = new Models.EMO.EMOWraperPortal(this.sdkService, true);
                // The returned object is the far end of each relationship: the source when
                // searching by target, otherwise the target.
                return relatedObjects.Select(ro => { return byTarget ? wraper.WrapObject(ro.SourceObject) : wraper.WrapObject(ro.TargetObject); }).ToList();

            }
        }

        [HttpGet]
        public List<EMObject> GetServiceComponenets(Guid objectId, int depthLevel = 4)
        {
            using (new Helpers.Tracer())
            {
                var baseObject = this.sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All));
                // Objects that are not business services get a containment tree; business services
                // are shown through their groups instead.
                if (!baseObject.IsInstanceOf(this.sdkService.EmgCache.MPCache.ClassCache[Constants.Class_Microsoft_SystemCenter_BusinessService]))
                {
                    return GetRelatedObjectsTree(objectId, Constants.Rel_System_Containment, depthLevel);
                }
                else
                {
                    List<EMObject> retList = new List<EMObject>();
                    var wrapper = new Models.EMO.EMOWraperPortal(this.sdkService, true);
                    // Each group of the service is fetched one level deep, and its members become
                    // the group's "_RelatedObjects" tree under the config-item containment
                    // relationship.
                    var groups = GetRelatedObjectsInternal(objectId, Constants.Rel_Microsoft_SystemCenter_ServiceDesigner_ServiceHasGroups, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All));
                    foreach (var group in groups)
                    {
                        var grp = wrapper.WrapObject(group.TargetObject);
                        grp.Add("_RelatedObjects", GetRelatedObjectsTree(group.TargetObject.Id, Constants.Rel_System_ConfigItemContainsConfigItem, depthLevel));
                        retList.Add(grp);
                    }
                    return retList;
                }
            }
        }

        [HttpGet]
        public List<EMObject> GetServiceDependencies(Guid objectId, int depthLevel = 4)
        {
            // byTarget is true here, so the walk goes from the object to the objects that contain
            // it, up to depthLevel hops.
            List<EMObject> relatedObjects = GetRelatedObjectsTree(objectId, Constants.Rel_System_Containment, depthLevel, true);

            List<EMObject> retList = new List<EMObject>();

            // Each node's descendants are added before the node itself; for a tree [A{B{C}}] the
            // result is [C, B, A].
            foreach (EMObject emo in relatedObjects)
            {
                FlatTree(retList, emo, "_RelatedObjects");
                retList.Add(emo);
            }
            return retList;
        }

        /// <summary>
        /// Moves every node below the alias key into flatList, depth first, and removes the key
        /// from each node it emptied, so the objects no longer nest.
        /// </summary>
        private void FlatTree(List<EMObject> flatList, EMObject emo, string alias)
        {
            if (emo.ContainsKey(alias))
            {
                // The alias key is removed only if its value is an IList<EMObject>; any other
                // value is left where it is, with its children unflattened.
                IList<EMObject> relObjs = emo[alias] as IList<EMObject>;
                if (relObjs != null)
                {
                    foreach (EMObject relObj in relObjs)
                    {
                        FlatTree(flatList, relObj, alias);
                        flatList.Add(relObj);
                    }
                    emo.Remove(alias);
                }
            }
        }

        [HttpGet]
        public List<EMObject> GetRelatedObjectsTree(Guid objectId, Guid relationshipId, int depthLevel = 1, bool byTarget = false)
        {
            using (new Helpers.Tracer())
            {
                IList<EnterpriseManagementRelationshipObject<EnterpriseManagementObject>> relatedObjects = GetRelatedObjectsInternal(objectId, relationshipId, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All), depthLevel, byTarget);
                return BuildRelatedObjectTree(objectId, relatedObjects, byTarget);
            }
        }

        /// <summary>
        /// The visited set is seeded with the root id, so a relationship leading back to the root
        /// is not followed.
        /// </summary>
        private List<EMObject> BuildRelatedObjectTree(Guid objectId, IList<EnterpriseManagementRelationshipObject<EnterpriseManagementObject>> listRelated, bool byTarget, int level = 1)
        {
            return BuildRelatedObjectTree(objectId, listRelated, byTarget, level, new HashSet<Guid>() { objectId });
        }

        private List<EMObject> BuildRelatedObjectTree(Guid objectId, IList<EnterpriseManagementRelationshipObject<EnterpriseManagementObject>> listRelated, bool byTarget, int level, HashSet<Guid> visited)
        {
            using (new Helpers.Tracer())
            {
                List<EMObject> retList = new List<EMObject>();
                // Only relationships whose near end is the current object are children here; by
                // target, that is relationships pointing into objectId.
                foreach (var ro in listRelated.Where(ro => { return byTarget ? ro.TargetObject.Id == objectId : ro.SourceObject.Id == objectId; }))
                {
                    // visited is shared across the whole walk: HashSet.Add returns false for an id
                    // already seen, so an object reached by two paths appears only under the
                    // first, and cycles end.
                    if (!visited.Add(byTarget ? ro.SourceObject.Id : ro.TargetObject.Id))
                        continue;
                    var wraper = new Models.EMO.EMOWraperPortal(this.sdkService, true);
                    EMObject emo = wraper.WrapObject(byTarget ? ro.SourceObject : ro.TargetObject);
                    // _Level is 1 for direct neighbours of the root and grows by one per nesting
                    // step.
                    emo.Add("_Level", level);
                    List<EMObject> listRelatedObjects = BuildRelatedObjectTree(byTarget ? ro.SourceObject.Id : ro.TargetObject.Id, listRelated, byTarget, level + 1, visited);
                    // Leaves get no "_RelatedObjects" key, so clients must treat the key as
                    // optional.
                    if (listRelatedObjects.Count > 0)
                    {
                        emo.Add("_RelatedObjects", listRelatedObjects);
                    }
                    retList.Add(emo);
                }
                return retList;
            }
        }

        /// <summary>
        /// Returns all relationship objects within depthLevel hops as one flat list, which callers
        /// filter or nest themselves.
        /// </summary>
        private IList<EnterpriseManagementRelationshipObject<EnterpriseManagementObject>> GetRelatedObjectsInternal(Guid objectId, Guid relationshipId, ObjectQueryOptions qo, int depthLevel = 1, bool byTarget = false)
        {
            using (new Helpers.Tracer())
            {
                return this.sdkService.RunImpersonated(() =>
                {
                    IList<EnterpriseManagementRelationshipObject<EnterpriseManagementObject>> relatedObjects = null;
                    // Depth 1 asks the SDK for one level; depth 0 or less asks it for the full
                    // recursive set in one call.
                    if (depthLevel < 2)
                    {
                        if (byTarget)
                        {
                            relatedObjects = this.sdkService.MG.EntityObjects.GetRelationshipObjectsWhereTarget<EnterpriseManagementObject>(objectId, sdkService.EmgCache.MPCache.RelationshipCache[relationshipId], Microsoft.EnterpriseManagement.Configuration.DerivedClassTraversalDepth.OneLevel, depthLevel == 1 ? Microsoft.EnterpriseManagement.Common.TraversalDepth.OneLevel : Microsoft.EnterpriseManagement.Common.TraversalDepth.Recursive, qo);
                        }
                        else
                        {
                            relatedObjects = this.sdkService.MG.EntityObjects.GetRelationshipObjectsWhereSource<EnterpriseManagementObject>(objectId, sdkService.EmgCache.MPCache.RelationshipCache[relationshipId], Microsoft.EnterpriseManagement.Configuration.DerivedClassTraversalDepth.OneLevel, depthLevel == 1 ? Microsoft.EnterpriseManagement.Common.TraversalDepth.OneLevel : Microsoft.EnterpriseManagement.Common.TraversalDepth.Recursive, qo);
                        }
                    }
                    else
                    {
                        // From depth 2 on, the walk runs hop by hop inside this impersonated call,
                        // and qo is not passed on: those queries use ObjectQueryOptions.Default.
                        relatedObjects = GetRelatedObjectsRecursive(objectId, relationshipId, byTarget, 1, depthLevel);
                    }
                    return relatedObjects;
                });
            }
        }

        /// <summary>
        /// level counts the current hop starting at 1; with maxLevel 3 it fetches neighbours, their
        /// neighbours, and theirs, then stops, and maxLevel alone ends the recursion.
        /// </summary>
        private IList<EnterpriseManagementRelationshipObject<EnterpriseManagementObject>> GetRelatedObjectsRecursive(Guid objectId, Guid relationshipId, bool byTarget, int level, int maxLevel)
        {

            using (new Helpers.Tracer())
            {
                IList<EnterpriseManagementRelationshipObject<EnterpriseManagementObject>> relatedObjects = null;
                if (byTarget)
                {
                    relatedObjects = this.sdkService.MG.EntityObjects.GetRelationshipObjectsWhereTarget<EnterpriseManagementObject>(objectId, sdkService.EmgCache.MPCache.RelationshipCache[relationshipId], DerivedClassTraversalDepth.OneLevel, TraversalDepth.OneLevel, ObjectQueryOptions.Default);
                }
                else
                {
                    relatedObjects = this.sdkService.MG.EntityObjects.GetRelationshipObjectsWhereSource<EnterpriseManagementObject>(objectId, sdkService.EmgCache.MPCache.RelationshipCache[relationshipId], DerivedClassTraversalDepth.OneLevel, TraversalDepth.OneLevel, ObjectQueryOptions.Default);
                }

                if (relatedObjects.Count > 0 && level < maxLevel)
                {
                    // The loop runs over a snapshot because results from deeper hops are appended
                    // to relatedObjects while it runs.
                    foreach (var ro in relatedObjects.ToArray())
                    {
                        // The next hop starts from the far end of each relationship, the same end
                        // the callers wrap.
                        foreach (var tro in GetRelatedObjectsRecursive(byTarget ? ro.SourceObject.Id : ro.TargetObject.Id, relationshipId, byTarget, level + 1, maxLevel))
                        {
                            relatedObjects.Add(tro);
                        }
                    }
                }
                return relatedObjects;
            }
        }

        public EMObject ApplyTemplate([FromBody] Models.EMO.EMObjectUpdatable emo, [FromQuery] Guid templateId)
        {
            using (new Helpers.Tracer())
            {
                // The template is applied to the posted object under impersonation, and the object
                // that EMObjectUpdatable.ApplyTemplate returns is sent back.
                return this.sdkService.RunImpersonated(() =>
                {
                    return emo.ApplyTemplate(this.sdkService, templateId);
                });
            }
        }

        [HttpGet, ResponseCache(NoStore = true)]
        public List<EMObject> NotificationTemplatePickerData(Guid instanceId, bool isntanceIsClass = false)
        {
            var nm = new NotificationTemplateModel(this.sdkService);
            // The flag chooses whether instanceId is passed as a class id or as an object id to
            // NotificationTemplateModel.
            if (isntanceIsClass)
                return nm.GetNotificationTemplatesByClass(instanceId);
            else
                return nm.GetNotificationTemplatesFor(instanceId);
        }
    }
}
