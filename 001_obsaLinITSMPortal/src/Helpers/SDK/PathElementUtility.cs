/*
 * Finds $Context/...$ path expressions in text and turns them into nested EMObject dictionaries,
 * then uses those dictionaries, or parsed SeedPathElement trees, to walk relationships in the
 * management group and collect related objects. ProcessPathStrings passes each regex match to
 * ProcessPathString. That method parses the match and hands the tree to ProcessSeedPathElement,
 * which builds one dictionary level per relationship step and stops at a property step. The
 * EMObject-based GetRelatedObjects overloads then follow those dictionaries through the
 * ISdkService caches and store the results under "RelatedObjects". The SeedPathElement overload
 * instead cuts the property step from a copy and resolves the relationship chain recursively,
 * keeping the results grouped by seed id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;

using obsaLin.ITSMPortal.Models.Settings;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;

using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Models.EMO;
using Microsoft.EnterpriseManagement.Common;
using System.Globalization;
using obsaLin.ITSMPortal.Shared;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    public class PathElementUtility
    {
        /// <summary>
        /// Non-greedy and case-insensitive match from "$Context/" to the next "$", so "a
        /// $Context/X$ b $Context/Y$" yields "$Context/X$" and "$Context/Y$" as separate matches,
        /// and a path cannot itself contain "$".
        /// </summary>
        public static Regex Regex_ContextPath = new Regex("(\\$Context\\/.+?\\$)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns one entry per match, in input order; a match that fails to parse adds a null
        /// entry rather than being skipped, which is why the list overload of GetRelatedObjects
        /// skips nulls.
        /// </summary>
        public static List<EMObject> ProcessPathStrings(String inputString, ManagementPack mp, EnterpriseManagementGroup mg)
        {
            using (Tracer _tracer = new Tracer())
            {
                _tracer.WriteTrace(LogTraceLevel.Info, "Process string: '{0}'", inputString);
                MatchCollection col = Regex_ContextPath.Matches(inputString);
                List<EMObject> res = new List<EMObject>();
                foreach(Match m in col)
                {
                    _tracer.WriteTrace(LogTraceLevel.Debug, "Match found: '{0}'", m.Value);
                    res.Add(ProcessPathString(m.Value, mp, mg));
                }
                return res;
            }
        }

        /// <summary>
        /// Parses one path against the given management pack and group; on success the converted
        /// tree also gets the raw path under "FullPath", and on failure only a warning is traced
        /// and null is returned.
        /// </summary>
        public static EMObject ProcessPathString(String pathString, ManagementPack mp, EnterpriseManagementGroup mg)
        {
            using (Tracer _tracer = new Tracer())
            {
                SeedPathElement seedpathElement;
                _tracer.WriteTrace(LogTraceLevel.Info, "Process string: '{0}'", pathString);
                if(SeedPathElement.TryParse(pathString, mp, mg, out seedpathElement))
                {
                    _tracer.WriteTrace(LogTraceLevel.Debug, "Processed: '{0}'", seedpathElement);
                    EMObject emoPath = ProcessSeedPathElement(seedpathElement);
                    // FullPath is added only to the top-level dictionary, not to the nested
                    // ChildElement levels.
                    emoPath.Add("FullPath", pathString);
                    return emoPath;
                }
                else
                {
                    _tracer.WriteTrace(LogTraceLevel.Warn, "Unable to process pathString: '{0}'", pathString);
                }
                return null;
            }
        }

        /// <summary>
        /// Converts the child of the given element, not the element itself, so the seed contributes
        /// no entry of its own. A relationship child produces a dictionary that nests the next step
        /// under "ChildElement", and a property child produces a leaf dictionary that ends the
        /// recursion. Any other child, including a missing one, reaches the exception at the end,
        /// so a chain must finish with a property step for the conversion to succeed.
        /// </summary>
        public static EMObject ProcessSeedPathElement(PathElement pathElement)
        {
            using (Tracer _tracer = new Tracer())
            {
                if (pathElement == null)
                    throw new ArgumentNullException("pathElement");

                if (pathElement.ChildElement is RelationshipPathElement)
                {
                    RelationshipPathElement relPathElement = (RelationshipPathElement)pathElement.ChildElement;
                    EMObject emoRelepath = new EMObject();
                    emoRelepath.Add("RelationshipId", relPathElement.Relationship.Id);
                    emoRelepath.Add("RelationshipName", relPathElement.Relationship.Name);
                    emoRelepath.Add("SeedRole", relPathElement.SeedRole);
                    // The type constraint id and name are stored as null when the step has none;
                    // GetRelatedObjects checks for that before looking the class up.
                    emoRelepath.Add("TypeConstraintId", relPathElement.TypeConstraint != null ? (object)relPathElement.TypeConstraint.Id : null);
                    emoRelepath.Add("TypeConstraintName", relPathElement.TypeConstraint != null ? relPathElement.TypeConstraint.Name : null);
                    emoRelepath.Add("Path", relPathElement.ToString());
                    // Recurses with the relationship element itself, so the next call reads that
                    // element's ChildElement.
                    emoRelepath.Add("ChildElement", ProcessSeedPathElement(relPathElement));
                    return emoRelepath;
                }
                else if(pathElement.ChildElement is PropertyPathElement)
                {
                    PropertyPathElement propPathElement = (PropertyPathElement)pathElement.ChildElement;
                    EMObject emoPropPath = new EMObject();
                    // PropertyClassId is the class that declares the property, taken from the
                    // property's element reference, and GetRelatedObjects uses it to find that
                    // class in the class cache.
                    emoPropPath.Add("PropertyClassId", propPathElement.Property.ElementReference.Id);
                    emoPropPath.Add("PropertyClassName", propPathElement.Property.ElementReference.Name);
                    emoPropPath.Add("PropertyId", propPathElement.Property.Id);
                    emoPropPath.Add("PropertyName", propPathElement.Property.Name);
                    return emoPropPath;
                }

                // The reported type is that of the parent element whose child could not be
                // converted.
                throw new ArgumentOutOfRangeException("element", string.Format("Path Element of type '{0}' is not supported", pathElement.GetType().FullName));
            }
        }

        /// <summary>
        /// Resolves every non-null top-level path dictionary starting from the single instance
        /// emoId and stores the result on that dictionary under "RelatedObjects"; the same list is
        /// returned, changed in place.
        /// </summary>
        public static IList<EMObject> GetRelatedObjects(List<EMObject> pathElements, Guid emoId, ISdkService sdkService)
        {
            foreach(EMObject pathElement in pathElements)
            {
                if (pathElement == null)
                    continue;
                pathElement.Add("RelatedObjects", GetRelatedObjects(pathElement, new Guid[] { emoId }, sdkService));
            }

            return pathElements;
        }

        /// <summary>
        /// Walks one path dictionary level by level. A relationship level queries one traversal
        /// step for all current ids and recurses into ChildElement with the ids it finds, and a
        /// property level loads each remaining instance and wraps it. Results from all branches are
        /// flattened into one list, so the link back to the starting instance is lost.
        /// </summary>
        public static IList<EMObject> GetRelatedObjects(EMObject pathElement, ICollection<Guid> instanceIds, ISdkService sdkService)
        {
            List<EMObject> result = new List<EMObject>();
            if(pathElement.ContainsKey("PropertyClassId"))
            {
                ObjectQueryOptions classObjOpts =
                    new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);

                ManagementPackClass propTypeClass = sdkService.EmgCache.MPCache.ClassCache[new Guid((string)pathElement["PropertyClassId"])];
                // For a concrete class only the one path property is requested; for an abstract
                // class the query asks for all properties instead.
                if (propTypeClass.Abstract == false)
                {
                    classObjOpts.AddPropertyToRetrieve(propTypeClass, propTypeClass[new Guid((string)pathElement["PropertyId"])]);
                }
                else
                {
                    classObjOpts = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                }
                // One server call per instance id; an empty id collection gives an empty list.
                foreach (Guid guid in instanceIds)
                {
                    EnterpriseManagementObject emoObj =
                        sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(guid, classObjOpts);

                    EMOWraper wrap = new EMOWraperPortal(sdkService, true, false);
                    result.Add(wrap.WrapObject(emoObj));
                }
            }
            else if(pathElement.ContainsKey("RelationshipId"))
            {
                ManagementPackRelationship mpRelRelation = sdkService.EmgCache.MPCache.RelationshipCache[new Guid((string)pathElement["RelationshipId"])];

                // One call covers all instance ids. The result is keyed by seed, but only its
                // value lists are used below. Properties are not requested here because the
                // property level reloads the objects it needs.
                IDictionary<Guid, IList<EnterpriseManagementObject>> outResult =
                    sdkService.MG.EntityObjects.GetRelatedObjects<EnterpriseManagementObject>(instanceIds, mpRelRelation, TraversalDepth.OneLevel, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None));

                ManagementPackClass tpConstraint = null;
                // The constraint applies only when the stored id is a non-empty string; a null
                // from ProcessSeedPathElement leaves tpConstraint null, so every related object
                // passes.
                if (pathElement.ContainsKey("TypeConstraintId") && pathElement["TypeConstraintId"] != null && !string.IsNullOrEmpty((string)pathElement["TypeConstraintId"]))
                {
                    tpConstraint = sdkService.EmgCache.MPCache.ClassCache[new Guid((string)pathElement["TypeConstraintId"])];
                }

                // Each seed's list is resolved separately, with no merging of duplicates: seeds A
                // and B relating to [X] and [X, Y] make two recursive calls, and X is processed,
                // and appears in the result, twice.
                foreach(IList<EnterpriseManagementObject> relobj in outResult.Values)
                {
                    if(tpConstraint != null)
                    {
                        result.AddRange(
                            GetRelatedObjects(
                                (EMObject)pathElement["ChildElement"],
                                relobj.Where<EnterpriseManagementObject>(emo => emo.IsInstanceOf(tpConstraint)).Select(ro => ro.Id).ToArray(),
                                sdkService));
                    }
                    else
                    {
                        result.AddRange(
                            GetRelatedObjects(
                                (EMObject)pathElement["ChildElement"],
                                relobj.Select(ro => ro.Id).ToArray(),
                                sdkService));
                    }
                }
            }
            else
            {
                // Every dictionary built by ProcessSeedPathElement carries one of the two keys, so
                // this is reached only for dictionaries from elsewhere.
                throw new ArgumentOutOfRangeException("pathElement", "Either PropertyClassId or RelationshipId nor found in pathElement");
            }

            return result;
        }

        /// <summary>
        /// Entry point for a parsed SeedPathElement. The chain is cut back to its relationship
        /// steps on a copy, which leaves the caller's element unchanged, and the private overload
        /// resolves it with the results grouped by starting instance id. The path must begin with a
        /// relationship step, since DeriveRelationshipSeedPathElement returns null otherwise.
        /// </summary>
        public static IDictionary<Guid, IList<EnterpriseManagementObject>>
            GetRelatedObjects(EnterpriseManagementGroup managementGroup, ICollection<Guid> instanceIds, SeedPathElement seedPathElements)
        {
            if (instanceIds == null)
                throw new ArgumentNullException("instanceIds");
            if (managementGroup == null)
                throw new ArgumentNullException("managementGroup");
            if (seedPathElements == null)
                throw new ArgumentNullException("seedPathElement");

            SeedPathElement rootElement = DeriveRelationshipSeedPathElement(seedPathElements);

            return GetRelatedObjects(managementGroup, instanceIds, rootElement.ChildElement as RelationshipPathElement);
        }

        /// <summary>
        /// Returns a copy of the seed path with everything from the first property step onward
        /// removed, so Seed/RelA/RelB/PropP becomes Seed/RelA/RelB. It returns null for a null
        /// seed, a seed with no child, or one whose first child is already a property.
        /// </summary>
        public static SeedPathElement DeriveRelationshipSeedPathElement(SeedPathElement seedPathElement)
        {
            if (seedPathElement == null)
                return null;

            if (seedPathElement.ChildElement == null || seedPathElement.ChildElement is PropertyPathElement)
                return null;

            // The cut below sets ChildElement on the tree, so it is done on a clone to keep the
            // caller's element intact.
            SeedPathElement rootElement = CloneSeedPathElement(seedPathElement);
            PathElement currentLeaf = rootElement.ChildElement;
            while (currentLeaf != null)
            {
                if (currentLeaf is PropertyPathElement)
                {
                    break;
                }

                currentLeaf = currentLeaf.ChildElement;
            }

            if (currentLeaf is PropertyPathElement)
            {
                // Detaching the property from its parent relationship leaves a chain made only of
                // relationship steps.
                currentLeaf.ParentElement.ChildElement = null;
            }

            return rootElement;
        }

        /// <summary>
        /// Copies by turning the path into a string and parsing it again against the management
        /// group taken from the seed's element, so the copy is a freshly parsed tree. After a
        /// failed parse the result is whatever TryParse left in its out value.
        /// </summary>
        public static SeedPathElement CloneSeedPathElement(SeedPathElement seedPathElement)
        {
            if (seedPathElement == null)
                return null;

            SeedPathElement clone = null;
            SeedPathElement.TryParse(seedPathElement.ToString(), ((ManagementPackElement)seedPathElement.Seed.GetElement()).ManagementGroup, out clone);
            return clone;
        }

        /// <summary>
        /// Resolves one relationship step for all instance ids. When the next step is also a
        /// relationship, it recurses and joins the deeper results back to this level's ids, so
        /// callers get the final objects grouped by the ids they passed in, minus any ids the type
        /// constraint drops.
        /// </summary>
        private static IDictionary<Guid, IList<EnterpriseManagementObject>>
            GetRelatedObjects(EnterpriseManagementGroup managementGroup, ICollection<Guid> instanceIds, RelationshipPathElement relationshipPathElement)
        {
            if (instanceIds == null)
                throw new ArgumentNullException("instanceIds");
            if (managementGroup == null)
                throw new ArgumentNullException("managementGroup");
            if (relationshipPathElement == null)
                throw new ArgumentNullException("relationshipPathElement");


            IDictionary<Guid, IList<EnterpriseManagementObject>> seedPathToInstances;
            ManagementPackRelationship managementPackRelationship = relationshipPathElement.Relationship.GetElement();
            if (relationshipPathElement.SeedRole == RelationshipPathElementSeedRole.Source)
            {
                // The user specified a relationship where the source is the seed and the target is the item he/she wants.

                seedPathToInstances =
                    managementGroup.EntityObjects.GetRelatedObjects<EnterpriseManagementObject>(instanceIds, managementPackRelationship, TraversalDepth.OneLevel, ObjectQueryOptions.Default);
            }
            else
            {
                // The user specified a relationship where the target is the seed and the source is the item he/she wants. We need to 
                // do some work to get the results.

                seedPathToInstances = new Dictionary<Guid, IList<EnterpriseManagementObject>>();
                // With no ids the dictionary stays empty and no query is sent.
                if (instanceIds.Count > 0)
                {
                    // First pre-populate all the instances that the user requested with an empty list. If the instance never
                    // gets a target object added to its list of related objects, the list will remain empty.
                    foreach (Guid instanceId in instanceIds)
                    {
                        // The criteria only return relationships whose target is one of these ids,
                        // so this also makes sure the indexer writes in the loop below find an
                        // existing key.
                        seedPathToInstances[instanceId] = new List<EnterpriseManagementObject>();
                    }

                    // Build a criteria for retrieving the related objects in a single round trip.
                    bool isSeedInSourceRole;
                    string criteria = GetCriteria(relationshipPathElement, instanceIds, out isSeedInSourceRole);

                    // Execute the query and transform the results.
                    EnterpriseManagementRelationshipObjectGenericCriteria emoCriteria = new EnterpriseManagementRelationshipObjectGenericCriteria(criteria);
                    foreach (EnterpriseManagementRelationshipObject<EnterpriseManagementObject> relationshipObject in
                        managementGroup.EntityObjects.GetRelationshipObjects<EnterpriseManagementObject>(emoCriteria, ObjectQueryOptions.Default))
                    {
                        // In this branch SeedRole is not Source, so GetCriteria reports false and
                        // each relationship is filed under its target id, with its source as the
                        // related object.
                        if (isSeedInSourceRole)
                        {
                            seedPathToInstances[relationshipObject.SourceObject.Id].Add(relationshipObject.TargetObject);
                        }
                        else
                        {
                            seedPathToInstances[relationshipObject.TargetObject.Id].Add(relationshipObject.SourceObject);
                        }
                    }
                }
            }

            // Apply the type constraint if one was specified.
            if (relationshipPathElement.TypeConstraint != null)
            {
                ManagementPackClass constraint = relationshipPathElement.TypeConstraint.GetElement();

                // Only seeds with at least one matching object get an entry, so seeds that were
                // pre-filled with empty lists, or whose objects all fail the constraint, drop out
                // here; for example {S1:[A,B], S2:[C]} with only A matching becomes {S1:[A]}.
                Dictionary<Guid, IList<EnterpriseManagementObject>> filteredResult = new Dictionary<Guid,IList<EnterpriseManagementObject>>(seedPathToInstances.Count);
                foreach (Guid guid in seedPathToInstances.Keys)
                {
                    IList<EnterpriseManagementObject> list = seedPathToInstances[guid];
                    if (list != null)
                    {
                        foreach (EnterpriseManagementObject obj in list)
                        {
                            if (obj.IsInstanceOf(constraint))
                            {
                                if (!filteredResult.ContainsKey(guid))
                                {
                                    filteredResult.Add(guid, new List<EnterpriseManagementObject>());
                                }
                                filteredResult[guid].Add(obj);
                            }
                        }
                    }
                }

                seedPathToInstances = filteredResult;
            }

            // We were asked to query the results of a relationship, so we need one more round trip.
            if (seedPathToInstances.Count > 0 && relationshipPathElement.ChildElement is RelationshipPathElement)
            {
                // The results of the parent query become instance ids for the next query.
                Dictionary<Guid, IList<Guid>> instanceIdToParentInstanceId = new Dictionary<Guid, IList<Guid>>();
                // Reverses the map so that each related object lists the distinct seeds that
                // reached it; {S1:[X], S2:[X,Y]} gives {X:[S1,S2], Y:[S2]}, and these keys become
                // the next level's ids, so each object is queried only once.
                foreach (Guid seed in seedPathToInstances.Keys)
                {
                    foreach (EnterpriseManagementObject emo in seedPathToInstances[seed])
                    {
                        if (!instanceIdToParentInstanceId.ContainsKey(emo.Id))
                        {
                            instanceIdToParentInstanceId[emo.Id] = new List<Guid>();
                        }

                        if (!instanceIdToParentInstanceId[emo.Id].Contains(seed))
                        {
                            instanceIdToParentInstanceId[emo.Id].Add(seed);
                        }
                    }
                }

                // Initialize all the seeds up front to empty lists in case no results come back for them.
                Dictionary<Guid, IList<EnterpriseManagementObject>> aggregateResult = new Dictionary<Guid,IList<EnterpriseManagementObject>>(seedPathToInstances.Count);
                foreach (Guid guid in seedPathToInstances.Keys)
                {
                    aggregateResult[guid] = new List<EnterpriseManagementObject>();
                }

                // Do the query.
                IDictionary<Guid, IList<EnterpriseManagementObject>> childResults =
                    GetRelatedObjects(managementGroup, instanceIdToParentInstanceId.Keys, relationshipPathElement.ChildElement as RelationshipPathElement);

                // Join the results down to match the seed.
                foreach (Guid instanceId in childResults.Keys)
                {
                    // Each child result is copied to every seed that led to its parent, skipping
                    // objects the seed already has; continuing the example, if X leads to Z, both
                    // S1 and S2 receive Z.
                    IList<Guid> parentIds = instanceIdToParentInstanceId[instanceId];
                    foreach (EnterpriseManagementObject obj in childResults[instanceId])
                    {
                        foreach (Guid parentId in parentIds)
                        {
                            if (!aggregateResult[parentId].Contains(obj))
                            {
                                aggregateResult[parentId].Add(obj);
                            }
                        }
                    }
                }

                // Only the deepest level's objects are returned; the objects found along the way
                // are not added to the seeds' lists.
                return aggregateResult;
            }

            // Reached when nothing was related or the next step is not a relationship, as after
            // DeriveRelationshipSeedPathElement has removed the property step.
            return seedPathToInstances;
        }

        /// <summary>
        /// This method generates a criteria object that can be used to fetch relationship objects that correspond
        /// to the provided instance ids and seed path element.
        /// </summary>
        /// <param name="relationshipElement">Relationship path element.</param>
        /// <param name="instanceIds">Instance ids.</param>
        /// <param name="isSeedInSourceRole">Outparam indicating which criteria property is the seed.</param>
        private static string GetCriteria(RelationshipPathElement relationshipElement, ICollection<Guid> instanceIds, out bool isSeedInSourceRole)
        {
            if (instanceIds == null)
                throw new ArgumentNullException("instanceIds");
            if (relationshipElement == null)
                throw new ArgumentNullException("relationshipElement");

            bool firstRun = true;
            StringBuilder builder = new StringBuilder();

            isSeedInSourceRole = relationshipElement.SeedRole == RelationshipPathElementSeedRole.Source;
            // The doubled braces survive this first Format, so each clause keeps a literal {0}
            // where the column name goes, for example "{0} = 'g1' or {0} = 'g2'".
            foreach (Guid id in instanceIds)
            {
                if (firstRun)
                {
                    firstRun = false;
                }
                else
                {
                    builder.Append(" or ");
                }

                builder.Append(string.Format(CultureInfo.InvariantCulture, "{{0}} = '{0}'", id));
            }

            // Every criteria x will contain RelationshipId = 'y' and, depending on builder.Length, some
            // declarations for source and target objects.
            const string PartialCriteria = "RelationshipId = '{0}'";

            string schemaDeclaration = string.Format(CultureInfo.InvariantCulture, PartialCriteria, relationshipElement.Relationship.Id);
            if (builder.Length > 0)
            {
                string prefix = isSeedInSourceRole ? "SourceObjectId" : "TargetObjectId";
                // This second Format fills in that {0}: ids g1 and g2 with a target seed give
                // "RelationshipId = 'R' and (TargetObjectId = 'g1' or TargetObjectId = 'g2')",
                // while an empty id list leaves just "RelationshipId = 'R'".
                string objectIdDeclaration = string.Format(CultureInfo.InvariantCulture, builder.ToString(), prefix);
                schemaDeclaration = schemaDeclaration + " and (" + objectIdDeclaration + ")";
            }

            return schemaDeclaration;
        }
    }
}
