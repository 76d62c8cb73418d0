#region Imports

using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.MVC;
using obsaLin.ITSMPortal.Helpers.Security;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.OData;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

#endregion

namespace obsaLin.ITSMPortal.Controllers.API
{
    [RunImpersonatedForAnonymous]
    public partial class SDKController : Controller
    {
        #region Properties


        #endregion

        #region Methods

        #region Classes

        [HttpGet]
        [ActionName("GetParentClasses")]
        public List<EMObjectData> GetParentClasses(Guid classId, bool extensions = true)
        {
            using (Tracer tracer = new Tracer("GetParentClasses"))
            {
                if (classId == Guid.Empty)
                {
                    throw new ArgumentException("Please provide class id", "classId");
                }

                // The class is resolved from the cache for this management group. An empty id is
                // rejected first.
                ManagementPackClass mpc = sdkService.EmgCache.MPCache.ClassCache[classId, sdkService.MG];

                return (from cl in mpc.GetBaseTypes().Cast<ManagementPackClass>()
                        where !cl.Extension || extensions
                        select cl).Select(cl => EMObjectDataHelper.ToEmoObjectData(cl)).ToList(); ;
            }
        }

        [HttpGet]
        [ActionName("IsClassAbstract")]
        public bool IsClassAbstract(Guid classId)
        {
            using (Tracer tracer = new Tracer("IsClassAbstract"))
            {
                if (classId == Guid.Empty)
                {
                    throw new ArgumentException("Please provide class id", "classId");
                }

                ManagementPackClass mpc = sdkService.EmgCache.MPCache.ClassCache[classId, sdkService.MG];

                return mpc.Abstract;
            }
        }

        [HttpGet]
        [ActionName("GetClasses")]
        public List<EMObjectData> GetClasses(Guid objectId)
        {
            using (Tracer tracer = new Tracer("GetClasses"))
            {
                if (objectId == Guid.Empty)
                {
                    throw new ArgumentException("objectId", "Please provide object id");
                }

                EnterpriseManagementObject emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All));

                // Recursive traversal returns the object's own classes together with all of their
                // base classes.
                IList<ManagementPackClass> retVal = emo.GetClasses(BaseClassTraversalDepth.Recursive);

                List<EMObjectData> list = new List<EMObjectData>();
                foreach (ManagementPackClass mpc in retVal)
                {
                    list.Add(EMObjectDataHelper.ToEmoObjectData(mpc));
                }

                return list;
            }
        }

        #endregion

        #region Objects

        [HttpGet]
        [ActionName("GetObjects")]
        public List<EMObject> GetObjectByClass(Guid classId, [ModelBinder(BinderType=typeof(JQAjaxArrayBinder))] string[] properties, string searchString = "", int top = 0)
        {
            using (Tracer tracer = new Tracer("GetObjectByClass"))
            {
                // The query runs inside RunImpersonated, so validation errors are thrown from
                // within that call as well.
                return sdkService.RunImpersonated<List<EMObject>>(() =>
                    {
                        if (classId == Guid.Empty)
                        {
                            throw new ArgumentException("classId", "Please provide class id");
                        }

                        ManagementPackClass mpc = sdkService.EmgCache.MPCache.ClassCache[classId];

                        if (mpc == null)
                        {
                            throw new ObjectNotFoundException(typeof(ManagementPackClass), classId);
                        }

                        // Buffered retrieval is used only when a top limit is set, so that a range
                        // can be taken from the reader.
                        ObjectQueryOptions objectOptions = top > 0
                                                               ? new ObjectQueryOptions
                                                                     {
                                                                         ObjectRetrievalMode
                                                                             =
                                                                             ObjectRetrievalOptions
                                                                             .Buffered
                                                                     }
                                                               : ObjectQueryOptions.Default;

                        List<string> criteriaStrings =
                            new List<string>(new[]
                                                 {
                                                     string.Format("DisplayName like '%{0}%'", EscapeCriteriaValue(searchString))
                                                 });
                        if (properties != null)
                        {
                            if (properties.Length != 0)
                            {
                                // When specific properties are named, the DisplayName criterion is
                                // dropped, so only those properties are searched. An empty array
                                // keeps the DisplayName search but still switches the retrieval
                                // options.
                                criteriaStrings.Clear();
                            }

                            // Retrieval options are rebuilt here, so the buffered mode has to be
                            // reapplied when top is set.
                            objectOptions = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                            if (top > 0)
                            {
                                objectOptions.ObjectRetrievalMode = ObjectRetrievalOptions.Buffered;
                            }

                            foreach (string sProperty in properties)
                            {
                                // Unknown property names are skipped with a warning instead of
                                // failing the whole search.
                                if (mpc.TryGetProperty(sProperty, out ManagementPackProperty property))
                                {
                                    criteriaStrings.Add(string.Format("{0} like '%{1}%'", sProperty, EscapeCriteriaValue(searchString)));

                                    objectOptions.AddPropertyToRetrieve(mpc, property);
                                }
                                else
                                {
                                    tracer.WriteTrace(LogTraceLevel.Warn,
                                                      "Unable to find property {0} in class {1}",
                                                      sProperty,
                                                      mpc.Name);
                                }
                            }
                        }

                        IObjectReader<EnterpriseManagementObject> emor = null;

                        // With no search text the criteria list is ignored and every instance of
                        // the class is read.
                        if (string.IsNullOrEmpty(searchString))
                        {
                            emor = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(mpc,
                                                                                                           objectOptions);
                        }
                        else
                        {
                            // The criteria are joined with "or", so an object matches if any one
                            // searched property contains the text.
                            emor = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(
                                                                                                           new EnterpriseManagementObjectCriteria(
                                                                                                               string
                                                                                                                   .Join(" or ",
                                                                                                                         criteriaStrings
                                                                                                                             .ToArray

                                                                                                                              ()),
                                                                                                               mpc),
                                                                                                           objectOptions);
                        }

                        EMOWraper wraper = new EMOWraperPortal(sdkService, true);

                        if (top > 0)
                        {
                            // Only the first top objects are wrapped.
                            return wraper.WrapEmoReader(emor.GetRange(0, emor.Count > top ? top : emor.Count));
                        }

                        return wraper.WrapEmoReader(emor);
                    });
            }
        }

        [HttpGet("api/SDK/GetObjectsFiltered/{classId}")]
        public ejDataModel<EMObject> GetObjectByClassEj([FromRoute] Guid classId, ODataQueryParams queryParams)
        {
            using (Tracer tracer = new Tracer("GetObjectByClassEj"))
            {
                return sdkService.RunImpersonated<ejDataModel<EMObject>>(() =>
                    {
                        if (classId == Guid.Empty)
                        {
                            throw new ArgumentException("classId", "Please provide class id");
                        }

                        ManagementPackClass mpc = sdkService.EmgCache.MPCache.ClassCache[classId];

                        if (mpc == null)
                        {
                            throw new ObjectNotFoundException(typeof(ManagementPackClass), classId);
                        }

                        ObjectQueryOptions objectOptions = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None)
                        {
                            ObjectRetrievalMode = ObjectRetrievalOptions.Buffered
                        };

                        ODataSdkQuery odata = new ODataSdkQuery(sdkService);
                        IObjectReader<EnterpriseManagementObject> emor = odata.GetEMOReader(mpc, null, queryParams, null,
                                                                                            objectOptions);

                        EMOWraper wraper = new EMOWraperPortal(sdkService, true);

                        List<EMObject> retVal = new List<EMObject>();
                        // A Top of 0 or less means no paging, so the whole reader is returned.
                        if (queryParams.Top > 0)
                        {
                            int count = emor.Count > queryParams.Top ? queryParams.Top : emor.Count;
                            // Clamps the page so it stays within the total count. For example,
                            // with Count 25, Top 10 and Skip 20, the first step gives 10; then 10
                            // + 20 > 25, so the page becomes 25 - 20 = 5 items.
                            count = count + queryParams.Skip > emor.Count ? emor.Count - queryParams.Skip : count;
                            retVal = wraper.WrapEmoReader(emor.GetRange(queryParams.Skip, count));
                        }
                        else
                        {
                            retVal = wraper.WrapEmoReader(emor);
                        }

                        // The total count of the reader is returned alongside the page so the
                        // client can size its pager.
                        return new ejDataModel<EMObject>(retVal, emor.Count);
                    });
            }
        }

        [HttpGet("api/SDK/GetTPObjectsFiltered/{tpId}")]
        public ejDataModel<EMObject> GetTPObjectByClassEj([FromRoute] Guid tpId, ODataQueryParams queryParams)
        {
            using (Tracer tracer = new Tracer("GetTPObjectByClassEj"))
            {
                return sdkService.RunImpersonated<ejDataModel<EMObject>>(() =>
                    {
                        if (tpId == Guid.Empty)
                        {
                            throw new ArgumentException("tpId", "Please provide type projection id");
                        }

                        ManagementPackTypeProjection mptp = sdkService.EmgCache.MPCache.TypeProjectionCache[tpId];

                        ObjectQueryOptions objectOptions = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None)
                        {
                            ObjectRetrievalMode = ObjectRetrievalOptions.Buffered
                        };

                        ODataSdkQuery odata = new ODataSdkQuery(sdkService);
                        IObjectProjectionReader<EnterpriseManagementObject> emor = odata.GetEMOPReader(mptp, null,
                                                                                            queryParams, null,
                                                                                            objectOptions);

                        EMOWraper wraper = new EMOWraperPortal(sdkService, true);

                        List<EMObject> retVal = new List<EMObject>();
                        if (queryParams.Top > 0)
                        {
                            int count = emor.Count > queryParams.Top ? queryParams.Top : emor.Count;
                            // Same clamping as for class readers. For example, with Count 25, Top
                            // 10 and Skip 20, this returns 5 items.
                            count = count + queryParams.Skip > emor.Count ? emor.Count - queryParams.Skip : count;
                            retVal = wraper.WrapEmopReader(emor.GetRange(queryParams.Skip, count), mptp);
                        }
                        else
                        {
                            retVal = wraper.WrapEmopReader(emor, mptp);
                        }

                        return new ejDataModel<EMObject>(retVal, emor.Count);
                    });
            }
        }

        [HttpGet("api/SDK/GetObjectsFromGlobalOperators")]
        public ejDataModel<EMObject> GetObjectFromGlobalOperatorsEj(ODataQueryParams queryParams)
        {
            using (Tracer tracer = new Tracer("GetObjectFromGlobalOperatorsEj"))
            {
                return sdkService.RunImpersonated<ejDataModel<EMObject>>(() =>
                {
                    ObjectQueryOptions objectOptions = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None)
                    {
                        ObjectRetrievalMode = ObjectRetrievalOptions.Buffered
                    };

                    ODataSdkQuery odata = new ODataSdkQuery(sdkService);

                    // Members come from the global users group. The reader yields projections, so
                    // each one is reduced to its root object below.
                    IObjectProjectionReader<EnterpriseManagementObject> emop = odata.GetEMOFromGroup(obsaLin.ITSMPortal.Shared.Helpers.Constants.Class_Microsoft_EnterpriseManagement_ServiceManager_UI_GlobalUsersInstanceGroup, queryParams, objectOptions);

                    EMOWraper wraper = new EMOWraperPortal(sdkService, true);
                    List<EMObject> retVal = new List<EMObject>();


                    if (queryParams.Top > 0)
                    {
                        int count = emop.Count > queryParams.Top ? queryParams.Top : emop.Count;
                        // Same clamping as the other paged endpoints, applied to the projection
                        // reader before its target objects are taken.
                        count = count + queryParams.Skip > emop.Count ? emop.Count - queryParams.Skip : count;
                        retVal = wraper.WrapEmoReader(emop.GetRange(queryParams.Skip, count).Select(projection => projection.Object));
                    }
                    else
                    {
                        // Without paging, every projection is read by taking the range from 0 to
                        // Count.
                        retVal = wraper.WrapEmoReader(emop.GetRange(0, emop.Count).Select(projection => projection.Object));
                    }

                    return new ejDataModel<EMObject>(retVal, emop.Count);
                });
            }
        }

        [HttpPost]
        public EMObject CreateNewObject([FromQuery] Guid classId,
                                        [FromBody] Dictionary<string, object> properties)
        {
            using (Tracer tracer = new Tracer("CreateNewObject"))
            {
                return sdkService.RunImpersonated<EMObject>(() =>
                    {
                        if (classId == Guid.Empty)
                        {
                            throw new ArgumentException("classId", "Please provide class id");
                        }

                        ManagementPackClass mpc = sdkService.MG.EntityTypes.GetClass(classId);

                        // The object is only built in memory here and returned wrapped. No commit
                        // is made in this method.
                        CreatableEnterpriseManagementObject newEmo =
                            new CreatableEnterpriseManagementObject(sdkService.MG, mpc);


                        if (properties != null)
                        {
                            foreach (string key in properties.Keys)
                            {
                                //If property does not exist we will ignore it
                                if (newEmo.ContainsProperty(null, key))
                                    UpdateSimpleProperty(newEmo, key, properties[key]);
                            }

                            // DisplayName is written last with the raw posted value. This
                            // overrides whatever the loop may have set for it.
                            if (properties.ContainsKey("DisplayName"))
                            {
                                newEmo[null, "DisplayName"].Value = properties["DisplayName"];
                            }
                        }

                        EMOWraperPortal wraper = new EMOWraperPortal(sdkService, true);
                        return wraper.WrapObject(newEmo);
                    });
            }
        }

        private void UpdateSimpleProperty(EnterpriseManagementObject emo, string propName, dynamic value)
        {
            using (Tracer tracer = new Tracer("UpdateSimpleProperty"))
            {
                try
                {
                    EnterpriseManagementSimpleObject simpleOject = emo[null, propName];
                    if (simpleOject.Type.Type == ManagementPackEntityPropertyTypes.Id
                        && value is string)
                    {
                        // Id properties need a Guid, but JSON bodies deliver them as strings. A
                        // string that is not a valid Guid throws here and is wrapped by the catch
                        // below.
                        value = new Guid(value);
                    }

                    if (simpleOject.Type.Type == ManagementPackEntityPropertyTypes.Blob
                        && value is string)
                    {
                        // Blob properties take a stream, so the posted text is written into an
                        // in-memory stream.
                        MemoryStream stream = new MemoryStream();
                        StreamWriter writer = new StreamWriter(stream);
                        // AutoFlush pushes the written characters into the stream immediately.
                        // Without it the bytes could still sit in the writer's buffer when the
                        // position is reset.
                        writer.AutoFlush = true;
                        writer.Write((string)value);
                        // Rewind so the consumer reads the blob from its first byte rather than
                        // from the end.
                        stream.Position = 0;
                        value = stream;
                    }

                    emo[null, propName].Value = value;
                }
                catch (Exception ex)
                {
                    // Any failure while converting or assigning is rethrown with the property name
                    // and the offending value, keeping the original exception as the inner one.
                    throw new Exception(string.Format("Unable to set property {0} to value {1}", propName, value), ex);
                }
            }
        }

        private static string EscapeCriteriaValue(string value)
        {
            // Doubling single quotes keeps the value inside the quoted literal of the criteria
            // string. A null value stays null.
            return value?.Replace("'", "''");
        }

        [HttpPost]
        public EMObject CreateNewProjectionObject([FromQuery] Guid typeProjectionId,
                                        [FromQuery] string typeProjectionName,
                                        [FromBody] Dictionary<string,object> properties)
        {
            using (Tracer tracer = new Tracer("CreateNewProjectionObject"))
            {
                ManagementPackTypeProjection mptp=null;
                if (!string.IsNullOrEmpty(typeProjectionName))
                {
                    mptp = sdkService.MG.EntityTypes.GetTypeProjections(new ManagementPackTypeProjectionCriteria("Name = '" + EscapeCriteriaValue(typeProjectionName) + "'")).FirstOrDefault();
                    if (mptp == null)
                    {
                        throw new Exception("Unable to find type projection with name '" + typeProjectionName + "'");
                    }
                    // When a name is given, it takes precedence and replaces any id passed in the
                    // query.
                    typeProjectionId = mptp.Id;
                }
                else
                {
                    if (typeProjectionId == Guid.Empty)
                    {
                        throw new ArgumentException("typeProjectionId", "Please provide class id");
                    }
                    mptp = sdkService.MG.EntityTypes.GetTypeProjection(typeProjectionId);
                }

                // The new projection is rooted at a new object of the projection's target class.
                // Related objects are attached to it below.
                EnterpriseManagementObjectProjection emop = new EnterpriseManagementObjectProjection(sdkService.MG, mptp.TargetType);

                if (properties != null)
                {                  
                    foreach (string key in properties.Keys)                   
                    {
                        // Keys are dot-separated paths. Each segment is either a component alias
                        // of the type projection (a relationship) or a simple property of the root
                        // object.
                        string[] subpaths = key.Split('.');
                        ITypeProjectionComponent currentlevelProjection = mptp;
                        IComposableProjection currentlevelObject = emop;
                        for (int i=0; i < subpaths.Length; i++){
                            // A segment is looked up as a component on the level the path has
                            // reached. If it is not found, it is treated as a simple property.
                            if (currentlevelProjection[subpaths[i]] != null)
                            {
                                //it's a projection
                                if (currentlevelObject == null)
                                {
                                    throw new Exception("Unable to find child object in type projection " + mptp.Name + " by path " + key + " and subpath " + subpaths[i]);
                                }
                                // Only the last segment of a path carries the value. Earlier
                                // segments just move down to a child object.
                                if (i == subpaths.Length - 1)
                                {
                                    //it's the target of the value
                                    dynamic relVal = properties[key];
                                    // A string value holds a single related object id. It must
                                    // parse as a Guid, or the constructor throws.
                                    if (relVal is string)
                                    {
                                        // The related object is loaded by id with default options
                                        // before being attached to the current level.
                                        EnterpriseManagementObject emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(new Guid((string)relVal), ObjectQueryOptions.Default);
                                        currentlevelObject.Add(emo, currentlevelProjection[subpaths[i]].TargetEndpoint);
                                    }
                                    else
                                    {
                                        // An array value attaches each listed object id under the
                                        // same endpoint. Any other value type is ignored without
                                        // error.
                                        if (relVal is JArray)
                                        {
                                            // it's an array , might be two MPs/Objects
                                            foreach (JToken val in relVal)
                                            {
                                                EnterpriseManagementObject emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(new Guid(val.Value<string>()), ObjectQueryOptions.Default);
                                                currentlevelObject.Add(emo, currentlevelProjection[subpaths[i]].TargetEndpoint);
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    //it's a projection with sub paths
                                    currentlevelObject = currentlevelObject[currentlevelProjection[subpaths[i]].TargetEndpoint].FirstOrDefault();
                                    currentlevelProjection = currentlevelProjection[subpaths[i]];
                                }

                            }
                            else
                            {
                                // A non-component segment is always applied to the root object,
                                // whatever level the path has reached.
                                if (emop.Object.ContainsProperty(null, subpaths[i]))
                                {
                                    //it's a simple property
                                    if (emop.Object.ContainsProperty(null, subpaths[i]))
                                        UpdateSimpleProperty(emop.Object, subpaths[i], properties[key]);
                                    // After a simple property is set, the walk moves on to any
                                    // remaining segments of the same key.
                                    continue;
                                }

                                //not a projection, not a simple property - problem
                                throw new Exception("Unable to find component in type projection " + mptp.Name + " by path " + key);


                            }
                        }
                        
                    }

                    // DisplayName is assigned again after all other keys, so the raw posted value
                    // is what remains.
                    if (properties.ContainsKey("DisplayName"))
                    {
                        emop.Object[null, "DisplayName"].Value = properties["DisplayName"];
                    }
                }

                EMOWraperPortal wraper = new EMOWraperPortal(sdkService, true);
                return wraper.WrapObject(emop, mptp);




            }
        }

        #endregion

        #endregion
    }
}
