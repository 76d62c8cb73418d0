/*
 * Turns OData-style query parameters (filter, orderby, expand, top, skip) into Service Manager SDK
 * readers and then into pages of wrapped EMObject results. GetEMOPReader builds query options and
 * criteria for a type projection, and GetEMOReader does the same for a class. The
 * GetODataObjectFromReader overloads cut a Top/Skip page from a reader and wrap it. The two
 * multi-target methods call GetEMOPReader once for each projection/criteria pair returned by the
 * overridable GetProjectionCriteria, merge the wrapped results and sort them in memory through
 * GetSortedList, because sorting is not passed to those readers. Several methods write to
 * queryParams.Filter and queryParams.OrderBy, so the caller's parameter object comes back changed.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.SDK;
using static obsaLin.ITSMPortal.Models.SDK.SCSMViewParser;
using obsaLin.ITSMPortal.OData;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.Data.OData.Query;
using Microsoft.EnterpriseManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Models.OData
{
    /// <summary>
    /// Base for query classes. Subclasses supply the projection/criteria pairs and the
    /// per-projection options through the two virtual methods; by default these return an empty
    /// list and null.
    /// </summary>
    public class ODataSdkQuery
    {
        /// <summary>
        /// Every SDK call goes through this service: the management group connection, the class and
        /// projection caches, portal settings and impersonation. It is set once in the constructor.
        /// </summary>
        protected ISdkService sdkService;

        public ODataSdkQuery(ISdkService sdkService)
        {
            this.sdkService = sdkService;
        }

        /// <summary>
        /// Builds the options, sort and criteria for one type projection and returns its reader
        /// unread. Each step can change queryParams.Filter or strCriteria before the next one, and
        /// the final strCriteria decides which criteria constructor is used. When
        /// ignoreSortingError is true, a sort that cannot be built is dropped. tryRemoveSearch is
        /// only passed through to the filter helper.
        /// </summary>
        public IObjectProjectionReader<EnterpriseManagementObject> GetEMOPReader(ManagementPackTypeProjection tpCurrent, ManagementPack targetMp, ODataQueryParams queryParams, string strCriteria, ObjectQueryOptions queryOpt = null, bool ignoreSortingError = false, bool tryRemoveSearch = false)
        {
            using (Tracer tracer = new Tracer())
            {
                // Without caller options, no properties are fetched by default and retrieval is
                // non-buffered. Only the properties and components that $expand adds later are
                // loaded.
                if (queryOpt == null)
                {
                    queryOpt = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
                    queryOpt.ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered;
                }
                //Filter deleted CI
                if (sdkService.PortalSettings.FilterDeletedConfigItems && tpCurrent.TargetType.IsSubtypeOf(sdkService.EmgCache.MPCache.ClassCache[Shared.Helpers.Constants.Class_System_ConfigItem]))
                {
                    // The not-pending-delete clause is written into queryParams.Filter itself, so
                    // the caller sees the change. An existing filter is wrapped in parentheses so
                    // that an "or" inside it cannot bind across the added "and": "A or B" becomes
                    // "(A or B) and <clause>". This only happens when the setting is on and the
                    // projection's target type derives from the config item class.
                    queryParams.Filter = string.IsNullOrEmpty(queryParams.Filter) ? Constants.CriteriaOData_NotPendingDelete : String.Format("({0}) and {1}", queryParams.Filter, Constants.CriteriaOData_NotPendingDelete);
                }

                // Translates OData orderby and filter text into SDK sort and criteria expressions
                // for this projection.
                ODataTPExpressionHelper helper = new ODataTPExpressionHelper(tpCurrent);

                // Handle $Expand operation for EMO properties
                if (queryParams.Expand != null && queryParams.Expand.Length > 0)
                {
                    // Expand also resets the default behaviour of options supplied by the caller,
                    // so only the expanded properties end up being fetched.
                    queryOpt.DefaultPropertyRetrievalBehavior = ObjectPropertyRetrievalBehavior.None;
                    queryOpt.ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered;
                    foreach (string strExpandedProp in queryParams.Expand)
                    {
                        ManagementPackProperty emoProp;
                        if (strExpandedProp.EndsWith("/Value")) // Yet another UI HACK
                        {
                            // The trailing "/Value" is cut at its last occurrence: "Status/Value"
                            // becomes "Status". The out property is not read afterwards.
                            AddEMOPPropertyToOptions(strExpandedProp.Substring(0, strExpandedProp.LastIndexOf("/Value")), tpCurrent, queryOpt, out emoProp);
                        }
                        else
                        {
                            AddEMOPPropertyToOptions(strExpandedProp, tpCurrent, queryOpt, out emoProp);
                        }
                    }
                }

                //Handle OrderBy operation
                if (string.IsNullOrEmpty(queryParams.OrderBy) == false)
                {
                    try
                    {
                        // An empty sort expression means that no sort is added to the options.
                        string sortProperty = helper.BuildSortExpression(queryParams.OrderBy);
                        if (string.IsNullOrEmpty(sortProperty) == false)
                        {
                            queryOpt.AddSortProperty(sortProperty, tpCurrent, sdkService.MG);
                        }
                    }
                    catch (Exception)
                    {
                        // Multi-target callers pass ignoreSortingError as true, so for them a bad
                        // sort leaves the reader unsorted instead of failing the query.
                        if (!ignoreSortingError)
                        {
                            throw;
                        }
                    }
                }

                //Handle $filter operation
                if (string.IsNullOrEmpty(queryParams.Filter) == false)
                {
                    // Processing of Multivalued properties filters
                    if (queryParams.Filter.Contains("|"))
                    {
                        // Matches one comparison whose left side is a pipe-joined list of names
                        // followed by "/Value", for example "Title|Name/Value eq 'x'". The right
                        // side is a quoted literal, optionally prefixed with guid, or null. Group
                        // 1 captures "Title|Name".
                        var regex = new Regex(@"\s*(\w+(?:\|\w+)+)\/Value\s+(?:\w+)\s+(?:(?:guid)?'.+?'|null)");
                        var matches = regex.Matches(queryParams.Filter);

                        //Parsed result
                        string parsedFilter = queryParams.Filter;

                        // For each match, the first alternative that the projection's target type
                        // contains replaces the whole pipe list, so "Title|Name/Value eq 'x'"
                        // becomes "Name/Value eq 'x'" when only Name exists. String.Replace
                        // changes every identical copy of the matched text in the filter at once.
                        foreach (Match m in matches)
                        {
                            bool found = false;
                            string[] properties = m.Groups[1].Value.Split('|');
                            foreach (var prop in properties)
                            {
                                if (tpCurrent.TargetType.ContainsProperty(prop))
                                {
                                    string propertyFilter = m.Value.Replace(m.Groups[1].Value, prop);
                                    parsedFilter = parsedFilter.Replace(m.Value, propertyFilter);

                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                // When no alternative exists on this projection, the comparison is
                                // replaced by one that is never true. The filter still parses, and
                                // that term matches nothing.
                                parsedFilter = parsedFilter.Replace(m.Value, " 1 ne 1 ");
                            }
                        }

                        tracer.WriteTrace(LogTraceLevel.Info, "Multivalued criteria parsed. Input: '" + queryParams.Filter + "'. Parsed: '" + parsedFilter + "'");
                        try
                        {
                            // On a parse failure, the filter is logged as it was before the pipe
                            // lists were resolved, and the exception is rethrown.
                            strCriteria = helper.BuildFilterExpression(strCriteria, parsedFilter, tryRemoveSearch);
                        }
                        catch
                        {
                            tracer.WriteTrace(LogTraceLevel.Error, "Unable to parse multivalued criteria '" + queryParams.Filter + "'");
                            throw;
                        }
                    }
                    else
                    {
                        strCriteria = helper.BuildFilterExpression(strCriteria, queryParams.Filter, tryRemoveSearch);
                    }
                }

                ObjectProjectionCriteria criteria;
                try
                {
                    // Without criteria text, the reader covers every instance of the projection.
                    if (string.IsNullOrEmpty(strCriteria))
                    {
                        criteria = new ObjectProjectionCriteria(tpCurrent);
                    }
                    else
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "Query data using criteria:\r\n{0}", strCriteria);
                        if (targetMp == null)
                        {
                            // Without a management pack, aliases in the criteria are resolved
                            // against the management group alone.
                            criteria = new ObjectProjectionCriteria(strCriteria, tpCurrent, sdkService.MG);
                        }
                        else
                        {
                            // With a management pack, element references are first processed
                            // against it, and the pack is then passed to the criteria so its
                            // aliases resolve.
                            strCriteria = sdkService.ProcessElementReferences(strCriteria, targetMp);
                            criteria = new ObjectProjectionCriteria(strCriteria, tpCurrent, targetMp, sdkService.MG);
                        }
                    }

                }
                catch (InvalidCriteriaException)
                {
                    // Only InvalidCriteriaException is logged here, together with the final
                    // criteria text; other exceptions pass up without logging.
                    tracer.WriteTrace(LogTraceLevel.Error, "Unable to parse criteria:\r\n" + strCriteria);
                    throw;
                }

                try
                {
                    // Options and criteria are used here only to create the reader. Rows are
                    // fetched when the caller reads Count, GetRange or enumerates it.
                    var readerEMOP = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria, queryOpt);
                    return readerEMOP;
                }
                catch (Exception ex)
                {
                    tracer.WriteExceptionTrace(ex, "Unable to get projection reader for TP {0} and criteria '{1}'", tpCurrent.Name, strCriteria);
                    throw;
                }
            }
        }

        /// <summary>
        /// Get reader for EnterpriseManagmentObject class
        /// </summary>
        /// <param name="clTarget">Target SCSM class. Use sdkService.EmgCache.MPCache.ClassCache[Guid] to the get class by Id</param>
        /// <param name="queryParams">OData parameters, which allows to configure how the data will return</param>
        /// <param name="strCriteria">SCSM Criteria in XML format https://msdn.microsoft.com/en-us/library/microsoft.enterprisemanagement.common.objectprojectioncriteria.aspx </param>
        /// <param name="qo">ObjectQueryOptions</param>
        /// <returns>Reader for EnterpriseManagmentObject class</returns>
        public IObjectReader<EnterpriseManagementObject> GetEMOReader(ManagementPackClass clTarget, ManagementPack targetMp, ODataQueryParams queryParams, string strCriteria, ObjectQueryOptions qo)
        {
            // Class counterpart of GetEMOReader's projection sibling. It uses the same default
            // options and the same deleted-CI clause. $expand resolves plain class and
            // relationship properties, a single orderby property is added through the SDK, and the
            // filter is built without tryRemoveSearch. A criteria-less query reads all instances
            // of the class.
            using (Tracer tracer = new Tracer())
            {
                if (qo == null)
                {
                    qo = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None)
                    {
                        ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered
                    };
                }

                //Filter deleted CI
                if (sdkService.PortalSettings.FilterDeletedConfigItems && clTarget.IsSubtypeOf(sdkService.EmgCache.MPCache.ClassCache[Shared.Helpers.Constants.Class_System_ConfigItem]))
                {
                    // Same rule as for projections: the caller's queryParams.Filter gets the
                    // not-pending-delete clause and-ed on, with the old filter in parentheses.
                    queryParams.Filter = string.IsNullOrEmpty(queryParams.Filter) ? Constants.CriteriaOData_NotPendingDelete : String.Format("({0}) and {1}", queryParams.Filter, Constants.CriteriaOData_NotPendingDelete);
                }

                //Handle $Expand operation for EMO properties
                if (queryParams.Expand != null && queryParams.Expand.Length > 0)
                {
                    // Unlike the projection path, DefaultPropertyRetrievalBehavior is not reset
                    // here, so for a concrete class the expanded properties are added on top of
                    // whatever default the options already carry.
                    qo.ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered;
                    //If TP is abstract, we are not able to retrieve expanded properties..
                    if (!clTarget.Abstract)
                    {
                        foreach (string strExpandedProp in queryParams.Expand)
                        {
                            ManagementPackProperty prop;
                            // A name that is not a property of the class or its relationship
                            // extensions is logged as a warning and skipped; no exception is
                            // raised.
                            if (clTarget.TryGetProperty(strExpandedProp, PropertyExtensionMode.ClassAndRelationship, out prop))
                            {
                                qo.AddPropertyToRetrieve(clTarget, prop);
                            }
                            else
                            {
                                tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find property {0} in class {1}", strExpandedProp, clTarget.Name);
                            }
                        }
                    }
                    else
                    {
                        // For an abstract class, single properties are not added; every property
                        // is fetched instead.
                        qo.DefaultPropertyRetrievalBehavior = ObjectPropertyRetrievalBehavior.All;
                    }
                }

                IObjectReader<EnterpriseManagementObject> readerEMO = null;

                ODataClassExpressionHelper helper = new ODataClassExpressionHelper(clTarget);

                //Handle OrderBy operation
                if (string.IsNullOrEmpty(queryParams.OrderBy) == false)
                {
                    OrderByDirection sortDirection;
                    // The helper returns one property name and gives its direction through the out
                    // parameter.
                    string propName = helper.GetSortProperty(queryParams.OrderBy, out sortDirection);
                    // Generic or custom names such as "$...$" take the second branch; every other
                    // name is looked up as a class property.
                    if (GenericPropertyHelper.IsGenericOrCustomProperty(propName) == false)
                    {
                        //Normal property
                        var prop = clTarget[propName, PropertyExtensionMode.ClassAndRelationship];

                        if (prop == null)
                        {
                            // An unknown sort property only produces a warning, and the reader
                            // stays unsorted.
                            tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find property {0} in class {1}", propName, clTarget.Name);
                        }
                        else
                        {

                            // Maps the OData direction onto the SDK SortingOrder.
                            qo.AddSortProperty(prop, sortDirection == OrderByDirection.Ascending ? SortingOrder.Ascending : SortingOrder.Descending);
                        }
                    }
                    else
                    {
                        // Special properties get no sort at all; only generic ones are turned into
                        // an SDK generic sort.
                        if (EdmEmoDataType.IsSpecialProperty(propName) == false)
                        {
                            //Generic property
                            propName = propName.Trim('$');
                            var pGeneric = GenericProperty.GetGenericProperties().Where(p => p.PropertyName == propName).FirstOrDefault();
                            EnterpriseManagementObjectGenericProperty pEMOGeneric = new EnterpriseManagementObjectGenericProperty((EnterpriseManagementObjectGenericPropertyName)Enum.Parse(typeof(EnterpriseManagementObjectGenericPropertyName), propName));
                            qo.AddSortProperty(pEMOGeneric, sortDirection == OrderByDirection.Ascending ? SortingOrder.Ascending : SortingOrder.Descending);
                        }
                    }
                }

                if (string.IsNullOrEmpty(queryParams.Filter) == false)
                {
                    // tryRemoveSearch is always false for class readers.
                    strCriteria = helper.BuildFilterExpression(strCriteria, queryParams.Filter, false);
                }

                if (string.IsNullOrEmpty(strCriteria))
                {
                    // No criteria: the reader returns every instance of the class.
                    readerEMO = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(clTarget, qo);
                }
                else
                {
                    EnterpriseManagementObjectCriteria criteria = null;
                    // Same alias rule as in the projection path: the management pack, when given,
                    // is used both to process element references and to build the criteria.
                    if (targetMp == null)
                    {
                        criteria = new EnterpriseManagementObjectCriteria(strCriteria, clTarget, sdkService.MG);
                    }
                    else
                    {
                        strCriteria = sdkService.ProcessElementReferences(strCriteria, targetMp);
                        criteria = new EnterpriseManagementObjectCriteria(strCriteria, clTarget, targetMp, sdkService.MG);
                    }
                    // Only a failure to create the reader is logged with the class and criteria;
                    // errors from the criteria constructor pass up unlogged.
                    try
                    {
                        readerEMO = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(criteria, qo);
                    }
                    catch (Exception ex)
                    {
                        tracer.WriteExceptionTrace(ex, "Unable to get reader for class {0} and criteria '{1}'", clTarget.Name, strCriteria);
                        throw;
                    }

                }


                return readerEMO;
            }

        }

        /// <summary>
        /// Adds property to QueryOptions if wasn't added previously
        /// </summary>
        /// <param name="propertyName">Name of the property to add. E.g. AffectedItem or AffectedItem.$Context/Path[Relationship=0B45E2F3-E339-606B-B15F-1508B3AC60A6']/TargetEntity$/DisplayName</param>
        /// <param name="tpCurrent">Cuttent target TP</param>
        /// <param name="queryOpt">Instance of ObjectQueryOptions</param>
        /// <param name="classProp">OUT parameter</param>
        /// <returns>True if property wss added to the ObjectQueryOptions</returns>
        protected bool AddEMOPPropertyToOptions(string propertyName, ManagementPackTypeProjection tpCurrent, ObjectQueryOptions queryOpt, out ManagementPackProperty classProp)
        {
            // Adds one expanded name to the options and reports through its return value whether a
            // property was added. The first name part is tried as a property of the projection's
            // target class. A single part that is not such a property is tried as a component
            // alias, and its whole class is loaded. A dotted or slashed path is walked through
            // components down to its last part. Components stay added even when the final property
            // is not found.
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Info, "Processing property '" + propertyName + "' for TP " + tpCurrent?.Name);
                //Skipping "one line" Generic properties, e.g. $Context$
                var regex = new System.Text.RegularExpressions.Regex(@"^\$.+\$$");
                // Names that start and end with "$", such as "$Id$", are treated as generic and
                // skipped. "AffectedItem.$Context...$" does not start with "$" and so goes on.
                if (regex.Match(propertyName).Success)
                {
                    tracer.WriteTrace(LogTraceLevel.Info, "Skip column because is looks like Generic: {0} ", propertyName);
                    classProp = null;
                    return false;
                }

                // Both "." and "/" separate parts, and empty parts are dropped:
                // "AssignedUser/DisplayName" gives "AssignedUser" and "DisplayName".
                var propNameParts = propertyName.Split(new string[] { ".", "/" }, StringSplitOptions.RemoveEmptyEntries);

                //Filter all property names, that contain $Class$
                if (propNameParts.Contains("$Class$"))
                {
                    // Any part that is exactly "$Class$" rejects the whole name.
                    classProp = null;
                    return false;
                }

                classProp = null;
                //Getting matching target class for exiting of property name in class or TP by iterating through
                ManagementPackClass cTarget = tpCurrent.TargetConstraint != null ? tpCurrent.TargetConstraint : tpCurrent.TargetType;
                try
                {
                    // Any exception from this lookup is treated as "not a property of the class".
                    // If the first part is a class property, true is returned and the rest of a
                    // multi-part name is never walked.
                    classProp = cTarget.AddPropertyToRetriev(propNameParts[0], queryOpt);
                }
                catch
                {
                    //Retrieve relationship property
                    if (propNameParts.Length == 1)
                    {
                        // A single part that is not a class property is read as a component alias
                        // on the projection.
                        ITypeProjectionComponent tpComponent = tpCurrent[propNameParts[0]];
                        if (tpComponent != null)
                        {
                            ManagementPackClass cTargetComponent = tpComponent.TargetConstraint != null ? tpComponent.TargetConstraint : tpComponent.TargetType;
                            // The Contains check keeps a component from being added twice when
                            // several expanded names go through it.
                            if (!queryOpt.ProjectionComponentsToRetrieve.Contains(tpComponent))
                            {
                                queryOpt.AddComponentsToRetrieve(tpComponent);
                            }

                            // The component stays added even when its class is abstract; only its
                            // properties are left out, and false is returned.
                            if (cTargetComponent.Abstract) // We are not able to retrieve abstract properties of a relationship based property
                            {
                                return false;
                            }
                            else
                            {
                                // Loads only the properties declared on the component's own class
                                // and its relationship extensions, not those of base classes.
                                queryOpt.AddPropertyRangeToRetrieve(cTargetComponent, cTargetComponent.GetProperties(BaseClassTraversalDepth.CurrentClassOnly, PropertyExtensionMode.ClassAndRelationship));
                                return true;
                            }
                        }
                        else
                        {
                            // Neither a property nor a component: a warning is logged and false
                            // returned.
                            tracer.WriteTrace(LogTraceLevel.Warn, "Can't find property '{0}' in class '{1}'. Based property value: '{2}'", propNameParts[0], cTarget.Name, propertyName);
                            return false;
                        }
                    }
                }
                if (classProp != null)
                {
                    return true;
                }

                //Add properties from related data
                ITypeProjectionComponent t = tpCurrent;

                // Walks every part except the last as nested component names from the projection
                // root. For ["AssignedUser","DisplayName"], the AssignedUser component is added,
                // and DisplayName is then looked up on its class.
                for (int i = 0; i < (propNameParts.Length - 1); i++)
                {
                    t = t[propNameParts[i]];

                    // Each component found along the path is added once, even if the walk later
                    // fails.
                    if (t != null && queryOpt.ProjectionComponentsToRetrieve.Contains(t) == false)
                    {
                        queryOpt.AddComponentsToRetrieve(t);
                    }

                    if (t == null)
                    {
                        // The walk stops at the first name that is not a component, and false is
                        // returned further down.
                        break;
                    }
                }

                if (t != null)
                {
                    ManagementPackClass tType = t.TargetConstraint != null ? t.TargetConstraint : t.TargetType;
                    //Try to add property to options
                    try
                    {
                        // The last part is looked up on the class reached by the walk; an
                        // exception there is logged and gives false.
                        classProp = tType.AddPropertyToRetriev(propNameParts[propNameParts.Length - 1], queryOpt);
                    }
                    catch (Exception)
                    {
                        tracer.WriteTrace(LogTraceLevel.Warn, "Can't find property '{0}' in class '{1}'. Based property value: '{2}'", propNameParts[propNameParts.Length - 1], tType.Name, propertyName);
                        return false;
                    }
                    return classProp != null;
                }

                return false;
            }

        }

        /// <summary>
        /// Convert reader EMOP into List<obsaLin.ITSMPortal.Shared.EMObject>
        /// </summary>
        /// <param name="queryParams">OData parameters</param>
        /// <param name="readerEMOP">Reader EMOP</param>
        /// <param name="tpCurrent">Targe TP</param>
        /// <returns>Typed List of EMObjects</returns>
        protected ejDataModel<EMObject> GetODataObjectFromReader(ODataQueryParams queryParams, IObjectProjectionReader<EnterpriseManagementObject> readerEMOP, ManagementPackTypeProjection tpCurrent)
        {
            // The wrapper converts SDK objects into EMObjects with full data. The model's Count is
            // always the reader's total, not the length of the page, so the caller can page.
            EMOWraperPortal wraper = new EMOWraperPortal(this.sdkService, useFullData: true);
            //Handle Top parameter
            if (queryParams.Top > 0)
            {
                // The page length is capped at Top and then trimmed so Skip plus length never
                // exceeds Count. Example: Count 25, Skip 20, Top 10 gives length 5. If Skip is
                // greater than Count, an empty page is returned.
                int endPosition = readerEMOP.Count > queryParams.Top ? queryParams.Top : readerEMOP.Count;

                //Fix position and count bounds
                endPosition = (endPosition + queryParams.Skip) > readerEMOP.Count ? readerEMOP.Count - queryParams.Skip : endPosition;
                // A negative length means Skip is beyond the end: for Count 25 and Skip 30 the
                // length is -5.
                if (endPosition < 0)
                {
                    return new ejDataModel<EMObject>(new List<EMObject>(), readerEMOP.Count);
                }

                // Only the Skip..Skip+length slice is read and wrapped.
                List<EMObject> queueEMO = wraper.WrapEmopReader(readerEMOP.GetRange(queryParams.Skip, endPosition), tpCurrent);
                return new ejDataModel<EMObject>(queueEMO, readerEMOP.Count);
            }
            else
            {
                // With Top at zero or below, Skip is ignored and the whole reader is wrapped.
                return new ejDataModel<EMObject>(wraper.WrapEmopReader(readerEMOP, tpCurrent), readerEMOP.Count);
            }

        }
        /// <summary>
        /// Convert reader EMO to List<obsaLin.ITSMPortal.Shared.EMObject>
        /// </summary>
        /// <param name="queryParams">OData parameters</param>
        /// <param name="readerEMO">Reader EMO</param>
        /// <returns>Typed List of EMObjects</returns>
        protected ejDataModel<EMObject> GetODataObjectFromReader(ODataQueryParams queryParams, IObjectReader<EnterpriseManagementObject> readerEMO)
        {
            // Same Top/Skip arithmetic for a class reader: Count 8, Skip 5 and Top 10 give a
            // length of min(10, 8) = 8, and since 8 + 5 exceeds 8 the length becomes 8 - 5 = 3.
            EMOWraperPortal wraper = new EMOWraperPortal(this.sdkService, useFullData: true);
            //Handle Top parameter
            if (queryParams.Top > 0)
            {
                int endPosition = readerEMO.Count > queryParams.Top ? queryParams.Top : readerEMO.Count;
                //Fix position and count bounds
                endPosition = (endPosition + queryParams.Skip) > readerEMO.Count ? readerEMO.Count - queryParams.Skip : endPosition;
                return new ejDataModel<EMObject>(wraper.WrapEmoReader(readerEMO.GetRange(queryParams.Skip, endPosition)), readerEMO.Count);
            }
            else
            {
                // Without Top, the whole reader is wrapped and Skip is not applied.
                return new ejDataModel<EMObject>(wraper.WrapEmoReader(readerEMO), readerEMO.Count);
            }
        }

        /// <summary>
        /// Get objects in group
        /// </summary>
        /// <param name="groupid">Id of group (should be instance of System.Group</param>
        /// <param name="queryParams">OData parameters</param>
        /// <param name="qo">ObjectQueryOptions</param>
        /// <returns>IObjectProjectionReader</returns>
        internal IObjectProjectionReader<EnterpriseManagementObject> GetEMOFromGroup(Guid groupid, ODataQueryParams queryParams, ObjectQueryOptions qo)
        {
            // Reads the members of a group through the fixed projection named by the constant.
            // groupid selects a class in the class cache. The instance of that class whose least
            // derived non-abstract class is a singleton provides the Id used in the criteria. The
            // criteria and the caller's options and parameters then go through GetEMOPReader
            // without a management pack.
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "Try to find group by ID: {0}", groupid);

                try
                {
                    // The cache is indexed by the class id, so groupid must be a class id and not
                    // an instance id.
                    var clsGroup = sdkService.EmgCache.MPCache.ClassCache[groupid];
                    // Only the instances' generic data is needed here, so no properties are
                    // retrieved.
                    var groupCollection = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(clsGroup, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None));

                    var group = groupCollection.Where(emo =>
                    {
                        var cls = emo.GetLeastDerivedNonAbstractClass();
                        return cls != null && cls.Singleton == true;
                    }).FirstOrDefault();

                    if (group == null)
                    {
                        // No singleton instance of that class exists, so there is no group to
                        // query; this is logged below and rethrown.
                        throw new ObjectNotFoundException(string.Format("Unable to find group instance by group Id {0}", groupid));
                    }

                    // Combines two conditions: the object status property, resolved through the
                    // declared "System" alias, is not equal to the fixed value, and the Id reached
                    // over the fixed relationship path equals the group instance Id put in at {0}.
                    // The rest of the text contains no other braces, so string.Format only fills
                    // {0}.
                    string criteriaXml = string.Format("<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>\r\n" +
                        //Reference
                        "<Reference Id=\"System.Library\" Version=\"7.5.0.0\" PublicKeyToken=\"31bf3856ad364e35\" Alias=\"System\" />\r\n" +
                        //CI Status
                        "<Expression>\r\n" +
                        "<And>\r\n" +
                        "  <Expression>\r\n" +
                        "\t<SimpleExpression>\r\n" +
                        "\t  <ValueExpressionLeft>\r\n" +
                        "\t\t<Property>$Context/Property[Type='System!System.ConfigItem']/ObjectStatus$</Property>\r\n" +
                        "\t  </ValueExpressionLeft>\r\n" +
                        "\t  <Operator>NotEqual</Operator>\r\n" +
                        "\t  <ValueExpressionRight>\r\n" +
                        "\t\t<Value>47101E64-237F-12C8-E3F5-EC5A665412FB</Value>\r\n" +
                        "\t  </ValueExpressionRight>\r\n" +
                        "\t</SimpleExpression>\r\n" +
                        "  </Expression>\r\n" +
                        //Rel Id
                        "  <Expression>\r\n" +
                        "\t<SimpleExpression>\r\n" +
                        "\t  <ValueExpressionLeft>\r\n" +
                        "\t\t<GenericProperty Path=\"$Context/Path[Relationship='FDD1EEB6-E022-761C-58F1-8AFD88FFAA88' SeedRole='Target']$\">Id</GenericProperty>\r\n" +
                        "\t  </ValueExpressionLeft>\r\n" +
                        "\t  <Operator>Equal</Operator>\r\n" +
                        "\t  <ValueExpressionRight>\r\n" +
                        "\t\t<Value>{0}</Value>\r\n" +
                        "\t  </ValueExpressionRight>\r\n" +
                        "\t</SimpleExpression>\r\n" +
                        "  </Expression>\r\n" +
                        "</And>\r\n" +
                        "</Expression>\r\n" +
                        "</Criteria>", group.Id);
                    var tp = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Microsoft_EnterpriseManagement_ServiceManager_UI_GlobalOperators_Projection];
                    // No management pack is passed, so the alias is resolved from the Reference
                    // element inside the criteria itself.
                    return GetEMOPReader(tp, null, queryParams, criteriaXml, qo);
                }
                catch (Exception ex)
                {
                    // Every failure, including the not-found case, is traced with its exception
                    // and rethrown unchanged.
                    tracer.WriteExceptionTrace(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Return projection criteria. Value is pair of TP and it's criteria
        /// </summary>
        /// <returns>Pair of TP - Criteria</returns>
        protected virtual List<Pair<ManagementPackTypeProjection, string>> GetProjectionCriteria()
        {
            // Each pair is one projection and the criteria XML used to read it. The multi-target
            // methods create one reader per pair, in list order.
            return new List<Pair<ManagementPackTypeProjection, string>>();
        }

        /// <summary>
        /// Return ObjectQueryOptions for TP
        /// </summary>
        /// <param name="tp">Target TP</param>
        /// <returns>ObjectQueryOptions</returns>
        protected virtual ObjectQueryOptions GetEmopOptions(ManagementPackTypeProjection tp)
        {
            // Null makes GetEMOPReader create its default options: no properties, non-buffered.
            return null;
        }

        /// <summary>
        /// Get EMO objects for multi type projection
        /// </summary>
        /// <param name="queryParams">OData parameters</param>
        /// <param name="managementPack">ManagementPack</param>
        /// <returns>Typed List of EMObjects</returns>
        protected ejDataModel<EMObject> GetMultiTargetViewObjects(ODataQueryParams queryParams, ManagementPack managementPack, Dictionary<string, List<string>> pseudoColumnMapping, bool runUnderAppPool = false, bool wrapperLightMode = false)
        {
            //For sorting we need to find sorting properties in all TP, otherwise we could remove by paging all objects with sorting property
            Dictionary<string, OrderByDirection> orderByDic;
            //Result wraper
            EMOWraperPortal wraper;
            // Reads every projection/criteria pair on its own task and appends the results in list
            // order. When the display orderby yields sort keys, the merged list is sorted in
            // memory. Pseudo columns are expanded first, and OrderBy is cleared so that no reader
            // sorts on its own. With an empty criteria list no task runs and null is returned.
            using (Tracer tracer = new Tracer())
            {
                try
                {
                    wraper = new EMOWraperPortal(this.sdkService, useFullData: true, lightmode: wrapperLightMode);

                    var criteriaList = GetProjectionCriteria();

                    List<IObjectProjectionReader<EnterpriseManagementObject>> readers = new List<IObjectProjectionReader<EnterpriseManagementObject>>();
                    List<Task<ejDataModel<EMObject>>> tasks = new List<Task<ejDataModel<EMObject>>>();

                    // Collects sort keys from all projections. A key keeps the direction of the
                    // first projection that produced it, and the order of Keys sets the sort
                    // priority in GetSortedList.
                    orderByDic = new Dictionary<string, OrderByDirection>();

                    //!!! We can't sort by projection. Remove projection sorting, because it works badly
                    string displayOrderby = ReplaceOrderByPseudoProperties(queryParams.OrderBy, pseudoColumnMapping);
                    // Pseudo columns in the filter become pipe lists, which GetEMOPReader resolves
                    // for each projection. baseFilter is taken after this replacement.
                    queryParams.Filter = ReplaceFilterPseudoProperties(queryParams.Filter, pseudoColumnMapping);
                    // Cleared so GetEMOPReader adds no SDK sort; any sort comes only from
                    // orderByDic.
                    queryParams.OrderBy = null;
                    string baseFilter = queryParams.Filter;
                    object filterLock = new object();

                    for (int i = 0; i < criteriaList.Count; i++)
                    {
                        Pair<ManagementPackTypeProjection, string> criteriaPair = criteriaList[i];
                        if (!string.IsNullOrEmpty(displayOrderby))
                        {
                            ODataTPExpressionHelper helper = new ODataTPExpressionHelper(criteriaPair.First);
                            // Each projection's helper reports the sort properties it recognises
                            // in the display orderby.
                            var partialOrderByDic = helper.GetSortProperties(displayOrderby);
                            //Add all property that sorting properties dic doesn't contain
                            foreach (string localDicKey in partialOrderByDic.Keys.Where(localDicKey => orderByDic.ContainsKey(localDicKey) == false))
                            {
                                orderByDic.Add(localDicKey, partialOrderByDic[localDicKey]);
                            }
                        }

                        // Each projection is read on its own task. queryParams is shared by every
                        // task, and so is wraper; each task resets the shared Filter and builds its
                        // reader under a lock, so a clause added for one projection stays with it.
                        var task = new Task<ejDataModel<EMObject>>(() =>
                        {
                            using (Tracer taskTracer = new Tracer())
                            {
                                try
                                {
                                    taskTracer.WriteTrace(LogTraceLevel.Info, "create reader for: '{0}'", criteriaPair.First.Name);
                                    // Tokens such as [me] and [mygroups] are only replaced when
                                    // running under the application pool; otherwise the criteria
                                    // text is passed on unchanged.
                                    string parsedCriteriaString = runUnderAppPool ?  ReplaceTokens(criteriaPair.Second) : criteriaPair.Second;
                                    IObjectProjectionReader<EnterpriseManagementObject> readerEMOP;
                                    lock (filterLock)
                                    {
                                        queryParams.Filter = baseFilter;
                                        readerEMOP = GetEMOPReader(criteriaPair.First, managementPack, queryParams, parsedCriteriaString, GetEmopOptions(criteriaPair.First), ignoreSortingError: true, tryRemoveSearch: true);
                                    }
                                    // Wrapping runs outside the lock, so the shared wrapper is
                                    // used by several tasks at the same time. The model carries
                                    // the reader's own Count.
                                    return new ejDataModel<EMObject>(wraper.WrapEmopReader(readerEMOP, criteriaPair.First), readerEMOP.Count);
                                }
                                catch (Exception ex)
                                {
                                    taskTracer.WriteExceptionTrace(ex, "Unable to process criteria pair {0}", criteriaPair.First?.Name);
                                    throw;
                                }
                            }

                        }
                            );
                        tasks.Add(task);
                        // Each task starts as soon as it is created, so readers are built while
                        // the loop goes on to the next pair.
                        task.Start();
                    }

                    try
                    {
                        Task[] tasksArray = tasks.ToArray();
                        // WaitAll raises an AggregateException if any task fails; every inner
                        // exception is traced, and the first one is rethrown.
                        Task.WaitAll(tasksArray);
                    }
                    catch (AggregateException ex)
                    {
                        foreach (var exception in ex.InnerExceptions)
                        {
                            tracer.WriteExceptionTrace(exception);
                        }
                        throw ex.InnerException;
                    }

                    //Write to field result
                    ejDataModel<EMObject> resultFields = null;
                    // Results are merged in criteria-list order. The first task's item list
                    // becomes the result list, and later lists are appended to it.
                    foreach (Task<ejDataModel<EMObject>> task in tasks)
                    {
                        if (task.Result == null)
                        {
                            // A task that returned null instead of a model stops the whole merge
                            // with an exception.
                            throw new ArgumentNullException("Result", "Result is null");
                        }

                        if (resultFields == null)
                        {
                            resultFields = new ejDataModel<EMObject>(task.Result.Items, task.Result.Items.Count);
                        }
                        else
                        {
                            resultFields.Items.AddRange(task.Result.Items);
                            // Count here is the sum of the item counts, not the reader totals:
                            // tasks with 3 and 4 items give a Count of 7.
                            resultFields.Count += task.Result.Items.Count;
                        }
                    }

                    //Perform splitted for sorting, because we were unable to obtain sorting from projection reader itself
                    if (orderByDic.Count > 0)
                    {
                        // The in-memory sort covers every merged item.
                        resultFields.Items = GetSortedList(orderByDic, resultFields.Items);
                    }

                    return resultFields;
                }
                catch (Exception ex)
                {
                    tracer.WriteExceptionTrace(ex, "Unable to get data");
                    throw;
                }
            }
        }

        /// <summary>
        /// Replaces pseudo properties with actual project properties in $orderby parameter
        /// </summary>
        private string ReplaceOrderByPseudoProperties(string orderby, Dictionary<string, List<string>> pseudoColumnMapping)
        {
            // Each key is replaced by its real names joined with commas: with "Comments" mapped to
            // ["A","B"], "Comments desc" becomes "A,B desc". Replacement is plain substring
            // replacement, done in dictionary order. A null mapping or a null orderby is returned
            // unchanged.
            if (pseudoColumnMapping == null || orderby == null)
            {
                return orderby;
            }
            foreach (var map in pseudoColumnMapping)
            {
                orderby = orderby.Replace(map.Key, string.Join(",", map.Value));
            }
            return orderby;
        }

        /// <summary>
        /// Only "key/Value" is replaced: with "Comments" mapped to ["A","B"], "Comments/Value eq
        /// 'x'" becomes "A|B/Value eq 'x'". That is the form the multivalued regex in GetEMOPReader
        /// matches and resolves for each projection.
        /// </summary>
        private string ReplaceFilterPseudoProperties(string filter, Dictionary<string, List<string>> pseudoColumnMapping)
        {
            if (pseudoColumnMapping == null || filter == null)
            {
                return filter;
            }

            foreach (var map in pseudoColumnMapping)
            {
                filter = filter.Replace(map.Key + "/Value", String.Join("|", map.Value) + "/Value");
            }
            return filter;
        }

        /// <summary>
        /// Gets EMO objects projections that can handle paging
        /// </summary>
        /// <param name="queryParams">OData parameters</param>
        /// <param name="managementPack">current MP</param>
        /// <returns>Typed List of EMObjects</returns>
        protected ejDataModel<EMObject> GetMultiTargetViewObjectsWithPaging(ODataQueryParams queryParams, ManagementPack managementPack, Dictionary<string, List<string>> pseudoColumnMapping, bool runUnderAppApool, bool wrapperLightMode = false)
        {
            //For sorting we need to find sorting properties in all TP, otherwise we could remove by paging all objects with sorting property
            Dictionary<string, OrderByDirection> orderByDic;
            //Result wraper
            EMOWraperPortal wraper;

            // Paged variant of the multi-target read. It splits Top and Skip across the
            // projections, builds each reader in turn and reads its Count, then moves the
            // shortfall of projections with too few rows to the others. After that it reads each
            // page slice on its own task, merges them and sorts the merged page in memory. The
            // result's Count is the sum of all reader counts.
            using (Tracer tracer = new Tracer())
            {
                wraper = new EMOWraperPortal(this.sdkService, useFullData: true, lightmode: wrapperLightMode);

                var criteriaList = GetProjectionCriteria();
                List<IObjectProjectionReader<EnterpriseManagementObject>> readers = new List<IObjectProjectionReader<EnterpriseManagementObject>>();

                int objectCount = 0;
                List<Task<ejDataModel<EMObject>>> tasks = new List<Task<ejDataModel<EMObject>>>();

                List<PagingData> pageDataList = new List<PagingData>();

                //##Performance
                //Assumption: Assume that reader.Count may take significant time and thus calcalute all counts as fast as possible before starting pagedv reades

                string displayOrderby = ReplaceOrderByPseudoProperties(queryParams.OrderBy, pseudoColumnMapping);
                queryParams.Filter = ReplaceFilterPseudoProperties(queryParams.Filter, pseudoColumnMapping);
                queryParams.OrderBy = null;

                // Top is split as evenly as possible, and the first projections take the
                // remainder. With Top 10 and 3 projections: topRest 1, topPerTask 3, giving tops
                // 4, 3, 3.
                if (queryParams.Top > 0)
                {
                    //Calculate Top and Skip values for paging

                    //Determine rest that we can't distribute by default new target
                    int topRest = queryParams.Top % criteriaList.Count;
                    //Get Top per target without rest
                    int topPerTask = (queryParams.Top - topRest) / criteriaList.Count;

                    //Same for skip
                    int skipRest = queryParams.Skip % criteriaList.Count;
                    // Skip is split the same way: Skip 20 over 3 projections gives skipRest 2 and
                    // skipPerTask 6, so skips 7, 7, 6. When Skip is smaller than the projection
                    // count, skipPerTask is 0 and every projection skips 0.
                    int skipPerTask = ((queryParams.Skip - skipRest) / criteriaList.Count);

                    //Distribute number we want to get per each target
                    for (int i = 0; i < criteriaList.Count; i++)
                    {
                        PagingData topSkip = new PagingData();

                        topSkip.Top = topPerTask + (topRest > 0 ? 1 : 0);

                        topSkip.Skip = (skipPerTask == 0 ? 0 : (skipPerTask + (skipRest > 0 ? 1 : 0)));

                        topSkip.Index = i;

                        pageDataList.Add(topSkip);

                        // The remainders go down once per projection, so only the first topRest
                        // and skipRest projections get the extra one.
                        topRest--;
                        skipRest--;
                    }
                }

                //create lists for Paging
                orderByDic = new Dictionary<string, OrderByDirection>();

                for (int i = 0; i < criteriaList.Count; i++)
                {
                    Pair<ManagementPackTypeProjection, string> criteriaPair = criteriaList[i];
                    // Without Top no paging entries exist yet, so each projection gets one that
                    // carries only its index.
                    if (pageDataList.Count <= i)
                    {
                        pageDataList.Add(new PagingData { Index = i });
                    }
                    PagingData pagingData = pageDataList[i];
                    pagingData.ReaderEMOP = null;
                    pagingData.TP = criteriaPair.First;

                    //Logging before
                    if (runUnderAppApool)
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "create reader for: '{0}'", criteriaPair.First.Name);
                        string parsedCriteriaString = ReplaceTokens(criteriaPair.Second);
                        pagingData.ReaderEMOP = GetEMOPReader(criteriaPair.First, managementPack, queryParams, parsedCriteriaString, GetEmopOptions(criteriaPair.First), ignoreSortingError: true, tryRemoveSearch: true);
                    }
                    else
                    {
                        sdkService.RunImpersonated(() =>
                        {
                            tracer.WriteTrace(LogTraceLevel.Info, "create reader for: '{0}'", criteriaPair.First.Name);
                            pagingData.ReaderEMOP = GetEMOPReader(criteriaPair.First, managementPack, queryParams, criteriaPair.Second, GetEmopOptions(criteriaPair.First), ignoreSortingError: true, tryRemoveSearch: true);
                        });
                    }

                    //##Performance
                    //Assumption: getter for reader.Count seems to cause significant load
                    //We can't sort data by projection reader, lsort sort all queries by display values
                    if (!string.IsNullOrEmpty(displayOrderby))
                    {
                        ODataTPExpressionHelper helper = new ODataTPExpressionHelper(pagingData.TP);
                        var partialOrderByDic = helper.GetSortProperties(displayOrderby);
                        //Add all property that sorting properties dic doesn't contain
                        foreach (string localDicKey in partialOrderByDic.Keys.Where(localDicKey => orderByDic.ContainsKey(localDicKey) == false))
                        {
                            orderByDic.Add(localDicKey, partialOrderByDic[localDicKey]);
                        }
                    }

                    //Gets maximum possible count from TP
                    pagingData.Count = pagingData.ReaderEMOP.Count;
                    objectCount += pagingData.ReaderEMOP.Count;
                }

                //Adjust paging, because some relationships may deliver less data than expected
                if (queryParams.Top > 0)
                {
                    for (int i = 0; i < criteriaList.Count; i++)
                    {
                        var paginingData = pageDataList[i];
                        // When a projection can supply fewer rows than its Top, as CountToRead
                        // reports, the difference is moved to other projections.
                        if (paginingData.CountToRead < paginingData.Top)
                        {
                            //Distribute missing parts
                            int diff = paginingData.Top - paginingData.CountToRead;
                            // The other projections are scanned from last to first. Each one's Top
                            // is raised one at a time, while its Skip plus CountToRead stays below
                            // its Count, until the difference is used up.
                            for (int k = pageDataList.Count - 1; k >= 0 && diff > 0; k--)
                            {
                                while (diff > 0 && pageDataList[k] != paginingData && pageDataList[k].Skip + pageDataList[k].CountToRead < pageDataList[k].Count)
                                {
                                    //plus for SQL works better then MOD ##Performance
                                    pageDataList[k].Top++;
                                    diff--;
                                }
                            }
                        }
                    }
                }

                //Create tasks to obtain EMO objects from pages
                for (int i = 0; i < pageDataList.Count; i++)
                {
                    PagingData pagingData = pageDataList[i];
                    // With Top, each task reads only the slice from Skip, CountToRead long;
                    // without Top, it wraps the whole reader. All tasks share one wrapper.
                    var task = new Task<ejDataModel<EMObject>>(() =>
                    {
                        if (queryParams.Top > 0)
                        {
                            //Set to Readers List!
                            var el = wraper.WrapEmopReader(pagingData.ReaderEMOP.GetRange(pagingData.Skip, pagingData.CountToRead), pagingData.TP);
                            return new ejDataModel<EMObject>(el, pagingData.ReaderEMOP.Count);
                        }
                        else
                        {
                            return new ejDataModel<EMObject>(wraper.WrapEmopReader(pagingData.ReaderEMOP, pagingData.TP), pagingData.ReaderEMOP.Count);
                        }
                    }
                     );
                    tasks.Add(task);
                    task.Start();
                }

                try
                {
                    Task[] tasksArray = tasks.ToArray();
                    Task.WaitAll(tasksArray);
                }
                catch (AggregateException ex)
                {
                    // The first inner exception is rethrown without tracing here.
                    throw ex.InnerException;
                }

                //Merge results into one
                ejDataModel<EMObject> res = null;
                foreach (Task<ejDataModel<EMObject>> task in tasks)
                {
                    if (res == null)
                    {
                        // The result's Count is objectCount, the sum of all reader counts, for
                        // example 40 + 25 = 65, rather than the page size.
                        res = new ejDataModel<EMObject>(task.Result.Items, objectCount);
                    }
                    else
                    {
                        res.Items.AddRange(task.Result.Items);
                    }
                }
                //Perform splitted sorting, because we were unable to obtain sorting from projection reader itself
                if (orderByDic.Count > 0)
                {
                    // Sorting only reorders the merged page, not the projections' full data.
                    res.Items = GetSortedList(orderByDic, res.Items);
                }

                return res;
            }
        }


        /// <summary>
        /// Sorts the merged items in memory by every key in orderByDic, using the first key in Keys
        /// as the primary one. Keys containing "|" are handled first: each item gets an entry under
        /// the combined key, so items from different projections sort on one shared name. Callers
        /// only call this with at least one key; First() throws on an empty dictionary.
        /// </summary>
        private List<EMObject> GetSortedList(Dictionary<string, OrderByDirection> orderByDic, List<EMObject> items)
        {
            if (orderByDic == null)
            {
                throw new ArgumentNullException("orderByDic");
            }
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            using (Tracer tracer = new Tracer())
            {
                List<string> dicKeys = orderByDic.Keys.ToList();
                //sort based on first rule
                string key = dicKeys.First();

                //Determine deviation list and process it first
                var deviationList = dicKeys.Where(k => k.Contains("|")).ToList();

                // deviationProcessing
                if (deviationList.Count > 0)
                {
                    foreach (EMObject item in items)
                    {
                        foreach (string key2 in deviationList)
                        {
                            EMObjectData data = null;
                            // For each item, the first alternative name whose value is
                            // EMObjectData provides the data for the combined key.
                            string[] parts = key2.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string part in parts)
                            {
                                if (item.ContainsKey(part))
                                {
                                    if (item[part] is EMObjectData itemData)
                                    {
                                        data = itemData;
                                        break;
                                    }
                                }
                            }

                            if (data == null)
                            {
                                EMObjectData idData = item["$Id$"] as EMObjectData;
                                // No alternative found: the item's $Id$ value, when present, is
                                // logged, and the item gets no combined-key entry, so it sorts as
                                // null.
                                tracer.WriteTrace(LogTraceLevel.Error, $"Unable to find property data for multi-part property '{ key2 }'in { (idData != null ? idData.Value : "Unknown") }");
                            }
                            else
                            {
                                if (!(data.Value is DateTime || data.Value is System.IO.Stream))
                                {
                                    // Values other than DateTime and Stream become strings, so
                                    // alternatives of different types compare as text. The same
                                    // EMObjectData instance sits under the original key too, so
                                    // the change shows there as well.
                                    data.Value = data.Value?.ToString();
                                }

                                item.Add(key2, data);
                            }
                        }
                    }
                }

                //Start sorting CI item list 
                //sort order but first condition a little bit differently
                var ret = (orderByDic[key] == OrderByDirection.Ascending) ? items.OrderBy(GetOrderByFunction(key, orderByDic[key])) : items.OrderByDescending(GetOrderByFunction(key, orderByDic[key]));
                //se rest of order rules
                for (int i = 1; i < dicKeys.Count; i++)
                {
                    ret = (orderByDic[dicKeys[i]] == OrderByDirection.Ascending) ? ret.ThenBy(GetOrderByFunction(dicKeys[i], orderByDic[dicKeys[i]])) : ret.ThenByDescending(GetOrderByFunction(dicKeys[i], orderByDic[dicKeys[i]]));
                }

                //Return ordered CI list
                var ret2 = ret.ToList();
                return ret2.ToList();
            }
        }
        /// <summary>
        /// Builds the key selector for one sort key. The key is normalised first: a trailing
        /// "/Value" (6 characters) is cut off, then a trailing "/DisplayName" (12 characters),
        /// which sets byDisplayName. After that "__" becomes "$" and "/" becomes ".". For example,
        /// "AffectedUser/Department/Value" becomes "AffectedUser.Department". A "|" picks the
        /// combined-key branch before "." is checked, and byDisplayName is only read in that
        /// branch.
        /// </summary>
        private Func<EMObject, object> GetOrderByFunction(string sortProperty, OrderByDirection direction)
        {
            if (string.IsNullOrEmpty(sortProperty))
            {
                throw new ArgumentNullException("sortProperty");
            }

            //Check if sortProperty Value ends with //DisplayName
            bool byDisplayName = false;

            if (sortProperty.EndsWith("/Value"))
            {
                sortProperty = sortProperty.Substring(0, sortProperty.Length - 6);
            }

            //Sort by Display Name?
            //NOTE alternatively fetch the right values in ReplaceOrderByPseudoProperties again creating EMObjectData values directly in the wrappers
            if (sortProperty.EndsWith("/DisplayName"))
            {
                sortProperty = sortProperty.Substring(0, sortProperty.Length - 12);
                byDisplayName = true;
            }

            //arrange sortProperty in presentation form to EMObject form. Example: AppliesTo/Value.DisplayName will go AppliesTo.DisplayName
            sortProperty = sortProperty.Replace("__", "$");
            sortProperty = sortProperty.Replace("/", ".");

            //deviations : property with multiple flavors (for instance ReviewersComments and ActivityImplementationReviewerComments in classes Cab and CabReview)
            bool deviation = sortProperty.IndexOf("|") >= 0;
            //hierarchy: it could be that for instance AppliesTo is property of class WorkItem, but Category is not property of WorkItem but of a subclass like ChangeRequest and therefore will not exist in the EMObject, and not be found for instance if sorting by Category in WorkItems API
            bool hierarchy = sortProperty.IndexOf(".") >= 0;

            if (deviation)
            {
                // Reads the combined-key entry that GetSortedList added: DisplayName when the key
                // ended in "/DisplayName", otherwise Value. Items without the entry sort as null.
                return (f) =>
                    {
                        EMObjectData data;
                        if (f.ContainsKey($"{sortProperty}") && (data = (f[$"{sortProperty}"] as EMObjectData)) != null)
                        {
                            return byDisplayName ? data.DisplayName : data.Value;
                        }
                        else
                        {
                            return null;
                        }
                    };
            }
            else if (hierarchy)
            {
                // A dotted key is followed level by level through nested EMObjects by
                // OrderEMObject.
                string[] propArray = sortProperty.Split('.');
                return (f) =>
                    {
                        return OrderEMObject(f, propArray, direction);
                    };
            }
            else
            {
                return (f) =>
               {
                   EMObjectData data;
                   if (f.ContainsKey($"{sortProperty}") && (data = (f[$"{sortProperty}"] as EMObjectData)) != null)
                   {
                       // Plain keys compare by their own value when it is comparable, otherwise
                       // by its text.
                       return data.Value is IComparable ? data.Value : data.Value?.ToString();
                   }
                   else
                   {
                       // Missing keys and non-EMObjectData values give null, which the default
                       // comparer places before every other value.
                       return null;
                   }
               };
            }

        }

        /// <summary>
        /// Recursive ordering for CI collections inside conifg item list
        /// </summary>
        /// <param name="f">CI item</param>
        /// <param name="propArray">array of sort parameters</param>
        private object OrderEMObject(EMObject f, string[] propArray, OrderByDirection sortDirection)
        {
            //Take item
            var k = f;
            for (int i = 0; i < propArray.Length; i++)
            {
                //if item collection doesn't contain property or value is null, return non - value
                if ((k.ContainsKey($"{propArray[i]}") == false) || (k[$"{propArray[i]}"]) == null)
                {
                    k = null;
                    break;
                }

                //Assuming item contains property
                //check if it contains EMO - otherwise it contains value

                //if sorted property is EMObject inside  - take it
                EMObject tmp = k[$"{propArray[i]}"] as EMObject;
                if (tmp != null)
                {
                    k = tmp;
                    continue;
                }

                List<EMObject> tmpLip = k[$"{propArray[i]}"] as List<EMObject>;
                if (tmpLip != null)
                {
                    //If sorted object is list of EMObject, try to sort it
                    string[] tmpPropArray = new string[propArray.Length - i - 1];
                    // Copies the parts after the current one, so the list's items are ordered by
                    // the rest of the path.
                    Array.Copy(propArray, i + 1, tmpPropArray, 0, tmpPropArray.Length);

                    //reorderd list in tmpLip
                    var ret = (sortDirection == OrderByDirection.Ascending) ? tmpLip.OrderBy(fInner => OrderEMObject(fInner, tmpPropArray, sortDirection)) : tmpLip.OrderByDescending(fInner => OrderEMObject(fInner, tmpPropArray, sortDirection));
                    // An empty list leaves k null, and null is returned.
                    k = ret?.FirstOrDefault();
                    if (k == null)
                    {
                        return null;
                    }
                    continue;
                }

                EMObjectData tmpEmo = k[$"{propArray[i]}"] as EMObjectData;
                if (tmpEmo != null)
                {
                    //Return value
                    return tmpEmo.Value;
                }

                //check if going down didn't lead to the end of tree.. if so return it, we're in propop object ot STREAM object
                if (k == null)
                {
                    return null;
                }
            }

            return k;
        }

        /// <summary>
        /// Fills the two placeholder tokens in criteria XML. "[me]" becomes a Value element holding
        /// the current user's object Id, and is left as it is when no current user is cached.
        /// "[mygroups]" becomes one Value element per AD group of the connected user, joined by
        /// newlines: groups g1 and g2 give "&lt;Value&gt;g1&lt;/Value&gt;", a newline, and
        /// "&lt;Value&gt;g2&lt;/Value&gt;". With no groups, the token is removed.
        /// </summary>
        protected string ReplaceTokens(string criteria)
        {
            // Placeholders
            if (sdkService.CacheHelper.EMOCurrentUser != null)
            {
                criteria = criteria.Replace("<Token>[me]</Token>", string.Format("<Value>{0}</Value>", sdkService.CacheHelper.EMOCurrentUser.Object.Id));
            }
            sdkService.RunImpersonated(() =>
            {
                // The group lookup runs impersonated, so it sees the connected user's groups; the
                // lambda writes its result back into criteria.
                var groups = sdkService.MG.GetConnectedUserAdGroups();
                criteria = criteria.Replace("<Token>[mygroups]</Token>", String.Join(Environment.NewLine, groups.Select(g => "<Value>" + g + "</Value>")));
            });

            return criteria;
        }
    }
}
