/*
 * Serves portal setup and lookup data over HTTP: console task permissions, roles, picker lists of
 * incidents, request offerings and Active Directory users, attachment copies, template and class
 * listings, and deletion of objects and templates. Most actions run their management group calls
 * inside sdkService.RunImpersonated and return the lambda's result. GetAllClasses and
 * GetAllTypeProjections call sdkService.MG directly instead. Objects read from the management
 * group are turned into EMObject dictionaries keyed by property name, mostly through
 * EMOWraperPortal. The two attachment copy actions pair a new System.FileAttachmentProjection
 * object with a file copy named by that object's $Id$ guid.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.dotnet;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.OData;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Models.Security;using obsaLin.ITSMPortal.Helpers.Security;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using obsaLin.SupportGroupAssigment.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Web;

namespace obsaLin.ITSMPortal.Controllers.API
{
    public partial class SDKController : Controller
    {
        #region Get Setup
        /// <summary>
        /// Returns whether the current user is an end user only
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public bool IsEndUserOnly()
        {
            using (var tracer = new Tracer())
            {
                // The flag is read from sdkService.EmgCache, not from a fresh management group
                // query.
                return sdkService.RunImpersonated<bool>(() =>
                {
                    return sdkService.EmgCache.IsEndUserOnly;
                });
            }
        }

        /// <summary>
        /// Returns the console task permission file as a JObject. The result is null both when the
        /// UseConsoleTaskPermissions setting is off and when the file does not exist, so callers
        /// cannot tell these two cases apart. Read or parse errors are traced and rethrown.
        /// </summary>
        [HttpGet]
        public JObject GetTaskPermissions()
        {
            using (var tracer = new Tracer())
            {
                try
                {
                    JsonSerializerSettings settings = new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        Converters = new List<JsonConverter>
                                {
                                    new StringEnumConverter(),
                                    new DataTableConverter(),
                                    new KeyValuePairConverter()
                                }
                    };

                    // The setting is checked before any file access, so turning it off skips the
                    // disk read completely.
                    if (sdkService.PortalSettings.AnalystPortalSettings.UseConsoleTaskPermissions == false)
                    {
                        return null;
                    }

                    // The "~" path is resolved under the web root, so the file has to sit in
                    // wwwroot/Settings.
                    string fullPath = hostingEnv.MapWwwRootPath("~/Settings/ConsoleTasksPermissions.json");

                    FileInfo permissionFileInfo = new FileInfo(fullPath);
                    if (permissionFileInfo.Exists)
                    {
                        JObject o = null;
                        using (StreamReader file = permissionFileInfo.OpenText())
                        {
                            o = JsonConvert.DeserializeObject<JObject>(file.ReadToEnd(), settings);
                            file.Close();
                        }
                        return o;
                    }
                }
                catch (Exception ex)
                {
                    tracer.WriteExceptionTrace(ex, "Unable to get console tasks permissions");
                    throw;
                }
                // Reached only when the permission file is absent.
                return null;
            }
        }

        [HttpGet]
        public List<UserRoleModel> GetRoles()
        {
            using (var tracer = new Tracer())
            {
                return sdkService.GetUserRoles();
            }
        }        
        #endregion

        #region Get Data
        /// <summary>
        /// Lists only incidents whose IsParent is true. NoStore keeps the response out of caches,
        /// so each call runs the query again.
        /// </summary>
        [HttpGet]
        [ResponseCache(NoStore = true)]
        public List<EMObject> ParentIncidentPickerControlData()
        {
            return sdkService.RunImpersonated<List<EMObject>>(() =>
           {
               ManagementPackClass classIncidentTemplate = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_Incident];

               // Starting from retrieval behavior None and then adding five properties limits each
               // returned object to Id, DisplayName, Status, Classification and IsParent.
               var queryOptions = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
               queryOptions.AddPropertyToRetrieve(classIncidentTemplate, classIncidentTemplate["Id"]);
               queryOptions.AddPropertyToRetrieve(classIncidentTemplate, classIncidentTemplate["DisplayName"]);
               queryOptions.AddPropertyToRetrieve(classIncidentTemplate, classIncidentTemplate["Status"]);
               queryOptions.AddPropertyToRetrieve(classIncidentTemplate, classIncidentTemplate["Classification"]);
               queryOptions.AddPropertyToRetrieve(classIncidentTemplate, classIncidentTemplate["IsParent"]);
               IObjectReader<EnterpriseManagementObject> objectReader = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(new EnterpriseManagementObjectCriteria("IsParent = 'true'", classIncidentTemplate), queryOptions);

               EMOWraperPortal wrapper = new EMOWraperPortal(sdkService);
               return wrapper.WrapEmoReader(objectReader);

           });
        }

        /// <summary>
        /// Loads the object by id and converts the named stream property from RTF to HTML. An
        /// unknown property name raises ArgumentException. A value that is null or not a Stream
        /// gives an empty string.
        /// </summary>
        [HttpGet]
        public string GetStreamAsHtml([FromQuery] Guid instanceId, [FromQuery] string property)
        {
            return sdkService.RunImpersonated<string>(() =>
            {
                var evt = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(instanceId, ObjectQueryOptions.Default);
                if (!evt.ContainsProperty(null, property))
                    throw new ArgumentException($"Unable to find property '{property}'", nameof(property));
                Stream stream = evt[null, property].Value as System.IO.Stream;
                string txt = "";
                if (stream != null)
                {
                    txt = sdkService.RTfStreamToHtml(stream);
                }
                return txt;
            });
        }

        /// <summary>
        /// Makes a new attachment object whose metadata is copied from the source. It gets a fresh
        /// Id and an AddedDate of UTC now. The source Content stream is then copied into a file
        /// named by the new object's $Id$ guid.
        /// </summary>
        [HttpPost]
        public EMObject CopyAttachmentObject(Guid instanceId)
        {
            return sdkService.RunImpersonated<EMObject>(() =>
            {
                var evt = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(instanceId, ObjectQueryOptions.Default);

                // Format "D" gives 32 hex digits with hyphens, for example
                // 00000000-0000-0000-0000-000000000000.
                var newId = Guid.NewGuid().ToString("D");
                Dictionary<string, object> properties = new Dictionary<string, object>
                {
                    { "Extension", evt[null,"Extension"].Value },
                    { "Description", evt[null,"Description"].Value },
                    { "Size", evt[null,"Size"].Value },
                    { "AddedDate", DateTime.UtcNow },
                    { "DisplayName", evt[null,"DisplayName"].Value },
                    { "Id", newId},
                };

                // FileAttachmentAddedBy is added only when a current user object is cached, so
                // anonymous or unresolved callers produce attachments with no author.
                if (sdkService.CacheHelper.EMOCurrentUser != null)
                {
                    properties.Add("FileAttachmentAddedBy", sdkService.CacheHelper.EMOCurrentUser.Object);
                }

                var newEmo = this.CreateNewProjectionObject(Guid.Empty, "System.FileAttachmentProjection", properties);

                // An explicit cast: a Content value that is not a Stream throws
                // InvalidCastException.
                Stream original = (Stream)evt[null, "Content"].Value;
                // The file name comes from the new object's $Id$, not from the newId string stored
                // in its Id property.
                sdkService.FileHelper.CopyStreamToFile(original, ((Guid)(newEmo["$Id$"] as EMObjectData).Value).ToString("D"));

                return newEmo;
            });
        }

        /// <summary>
        /// Every input check runs before impersonation, so a malformed body fails without touching
        /// the management group.
        /// </summary>
        [HttpPost]
        public EMObjectUpdatable CopyAttachmentFromServer([FromBody] EMObjectUpdatable fileEmo)
        {
            if (fileEmo == null)
                throw new ArgumentNullException(nameof(fileEmo));


            // $Id$ must be EMObjectData that holds a Guid. This old id names the existing file
            // that is copied below.
            var oldId = fileEmo.ContainsKey("$Id$") && fileEmo["$Id$"] is EMObjectData idData ? (idData.Value is Guid ? (Guid)idData.Value : throw new ArgumentException("The $Id$ property missing or has wrong type")) : throw new ArgumentException("The $Id$ property missing or has wrong type");
            // Only presence and type are checked here. The Value of Id is overwritten inside the
            // lambda.
            var tmpIdData = fileEmo.ContainsKey("Id") && fileEmo["Id"] is EMObjectData ? fileEmo["Id"] as EMObjectData : throw new ArgumentException("The Id property missing or has wrong type");
            // $IsNew$ must be EMObjectData holding a bool true. A missing key, a wrong type or
            // false all end in the ArgumentException below.
            var isNew = fileEmo.ContainsKey("$IsNew$") && fileEmo["$IsNew$"] is EMObjectData && (fileEmo["$IsNew$"] as EMObjectData).Value is bool && (bool)((fileEmo["$IsNew$"] as EMObjectData).Value);
            if (!isNew)
                throw new ArgumentException("The $IsNew$ property missing or is not true");
            return sdkService.RunImpersonated<EMObjectUpdatable>(() =>
            {
                // The same fresh id is written into the caller's Id property and used for the new
                // projection, so both carry the same Id.
                var tmpId = Guid.NewGuid().ToString("D");
                tmpIdData.Value = tmpId;
                var newEmo = this.CreateNewProjectionObject(Guid.Empty, "System.FileAttachmentProjection", new Dictionary<string, object> { { "Id", tmpId } });

                // The caller's $Id$ is replaced with the new object's $Id$. The file is then
                // copied from the old name to the new name, and the changed input object itself is
                // returned.
                Guid newId = (Guid)((newEmo["$Id$"] as EMObjectData).Value);
                (fileEmo["$Id$"] as EMObjectData).Value = newId;

                sdkService.FileHelper.CopyFile(oldId.ToString("D"), newId.ToString("D"));
                return fileEmo;
            });
        }

        /// <summary>
        /// Looks up a component of the type projection by alias and returns its path mapping. The
        /// `as` cast passes null to ComponentPath when the alias does not resolve to a
        /// ManagementPackTypeProjectionComponent.
        /// </summary>
        [HttpGet]
        public Dictionary<string, string> GetProjectionComponentData(Guid tpId, string alias)
        {
            return sdkService.RunImpersonated<Dictionary<string, string>>(() =>
            {
                ManagementPackTypeProjection typeProjection = sdkService.MG.EntityTypes.GetTypeProjection(tpId);
                return EMOWraper.ComponentPath(typeProjection[alias] as ManagementPackTypeProjectionComponent);
            });

        }

        /// <summary>
        /// AllowAnonymous together with no impersonation means the settings object is returned to
        /// callers who are not signed in.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public Models.Settings.ITSMPortalSettings GetPortalSettings()
        {
            return sdkService.PortalSettings;
        }


        /// <summary>
        /// Fetches every request offering in admin view, ordered by title. It keeps those whose
        /// target template resolves to classId, or to any class when classId is Guid.Empty. The
        /// resolved class is a direct class or a projection's target type. instanceFits caches the
        /// verdict per template guid, so five offerings that share one template cost one
        /// GetObjectTemplate call.
        /// </summary>
        [HttpGet]
        [ResponseCache(NoStore = true)]
        public IList<EMObject> RequestOfferingPickerData(Guid classId)
        {
            using (var tracer = new Tracer())
            {
                var oDataRequestOffering = new ODataGlobalSearchQuery(sdkService, Models.MVC.ViewModeEnum.Admin);
                var odataParams = new ODataQueryParams
                {
                    OrderBy = "Title/Value",
                    Expand = new string[] { "Title", "BriefDescription", "Category", "TargetTemplate" }
                };
                var allData = oDataRequestOffering.GetROData(odataParams, httpContextAccessor).Items;

                List<EMObject> result = new List<EMObject>();
                Dictionary<Guid, bool> instanceFits = new Dictionary<Guid, bool>();

                foreach (var ro in allData)
                {
                    // A null TargetTemplate wrapper makes this line throw NullReferenceException.
                    var templateId = (string)((ro["TargetTemplate"] as EMObjectData).Value);

                    var templateIdGuid = GetTemplateByStringId(templateId);

                    bool instaceOfClass = false;
                    if (instanceFits.ContainsKey(templateIdGuid))
                    {
                        instaceOfClass = instanceFits[templateIdGuid];
                    }
                    else
                    {
                        var template = sdkService.MG.Templates.GetObjectTemplate(templateIdGuid);
                        var templateClass = template.TypeID.GetElement();

                        ManagementPackClass mpClassInstance = null;
                        if (templateClass is ManagementPackClass c)
                        {
                            mpClassInstance = c;
                        }
                        else if (templateClass is ManagementPackTypeProjection tp)
                        {
                            mpClassInstance = tp.TargetType;
                        }
                        // Example: with classId empty, a template whose element is a class or
                        // projection passes. With classId set to the incident class id, only
                        // templates targeting that exact class pass, not its subclasses. An
                        // element that is neither kind always fails.
                        instaceOfClass = mpClassInstance != null && (classId == Guid.Empty || mpClassInstance.Id == classId);
                        instanceFits.Add(templateIdGuid, instaceOfClass);
                    }
                    if (instaceOfClass == true)
                    {
                        // The parsed template guid is attached as _TemplateId, so the client need
                        // not parse the TargetTemplate string itself.
                        ro.AddOrUpdate("_TemplateId", new EMObjectData { Value = templateIdGuid, Name = "_TemplateId" });
                        result.Add(ro);

                    }
                }
                return result;
            }
        }

        [HttpGet]
        [ResponseCache(NoStore = true)]
        public IList<EMObject> RequestOfferingAffectedUserPickerData()
        {
            // Guid.Empty turns off the class filter, so every offering whose template resolves to
            // a class or projection is returned.
            return this.RequestOfferingPickerData(Guid.Empty);
        }

        /// <summary>
        /// Parses the string form of an extension identifier and returns its guid. Parse errors
        /// from ExtensionIdentifier propagate to the caller.
        /// </summary>
        public Guid GetTemplateByStringId(string id)
        {
            ExtensionIdentifier splittedRequestTemplateId = ExtensionIdentifier.Parse(id);
            return ExtensionIdentifier.GetGuidID(splittedRequestTemplateId);
        }

        [HttpGet]
        [ResponseCache(NoStore = true)]
        public IList<EMObject> GetAdGroupMembersInstances([FromQuery] string groupDomain, [FromQuery] string groupName)
        {
            using (var tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, $"Domain: {groupDomain}, GroupName: { groupName }");
                // Runs outside impersonation. Each member's domain and name are mapped to a user
                // instance id through IdUtils.GetUserInstanceId.
                var adGroupMembers = ADHelper.GetGroupMembers(groupDomain, groupName, true, IdentityType.Name);
                var allIds = adGroupMembers.Select(gm => IdUtils.GetUserInstanceId(gm.Domain, gm.Name)).ToList();
                // An empty group returns null, not an empty list, and no management group query is
                // made.
                if (allIds.Count == 0)
                {
                    return null;
                }
                return sdkService.RunImpersonated<IList<EMObject>>(() =>
                {
                    var instances = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(allIds, ObjectQueryOptions.Default);
                    EMOWraperPortal wrapper = new EMOWraperPortal(sdkService);
                    return wrapper.WrapEmoReader(instances);
                });
            }
        }

        [HttpGet]
        [ResponseCache(NoStore = true)]
        public IList<EMObject> GetAdGroupsByUser([FromQuery] string userDomain, [FromQuery] string userName)
        {
            using (var tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, $"Domain: {userDomain}, UserName: { userName }");
                var adGroups = ADHelper.GetGroups(userDomain, userName, IdentityType.SamAccountName);
                // Runs outside impersonation and returns only Domain and GroupName pairs built
                // from the AD result, not management group objects.
                var adGroupMembersEmo = adGroups.Select(g => new EMObject { { "Domain", g.Domain }, { "GroupName", g.Name } }).ToList();
                return adGroupMembersEmo;
            }
        }

        [HttpDelete]
        public void RemoveObject(Guid objectId)
        {
            using (var tracer = new Tracer())
            {
                // The empty guid is rejected before impersonation, so no lookup is attempted for
                // it.
                if (objectId == Guid.Empty)
                    throw new ArgumentException("objectId must be set");

                sdkService.RunImpersonated(() =>
                {
                    var instance = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, ObjectQueryOptions.Default);
                    sdkService.RemoveEmo(instance);
                });
            }
        }

        [HttpGet]
        public EMObject GetTemplate(Guid templateId)
        {
            using (var tracer = new Tracer())
            {
                if (templateId == Guid.Empty)
                    throw new ArgumentException("templateId must be set");

                // Returns four template fields. ManagementPackId identifies the pack that owns the
                // template.
                return sdkService.RunImpersonated<EMObject>(() =>
                {
                    var instance = sdkService.MG.Templates.GetObjectTemplate(templateId);
                    return new EMObject
                    {
                        { "DisplayName", instance.DisplayName },
                        { "Description", instance.Description },
                        { "Name", instance.Name },
                        { "ManagementPackId", instance.GetManagementPack().Id },
                    };
                });
            }
        }

        [HttpGet]
        public List<EMObject> GetAllClasses(ODataQueryParams oDataQueryParams = null)
        {
            using (var tracer = new Tracer())
            {
                // The OData Filter text is passed unchanged as ManagementPackClassCriteria. A null
                // or empty filter returns all classes.
                var classes = string.IsNullOrEmpty(oDataQueryParams?.Filter) ? sdkService.MG.EntityTypes.GetClasses() : sdkService.MG.EntityTypes.GetClasses(new ManagementPackClassCriteria(oDataQueryParams?.Filter));
                IEnumerable<EMObject> emCls = classes.Select(c => c.ToEMObject());
                // Paging is applied only when Top is positive, and Skip is ignored otherwise.
                // Example: Skip 20 and Top 10 returns items 21 to 30, while Top 0 with Skip 20
                // returns everything.
                if (oDataQueryParams != null && oDataQueryParams.Top > 0)
                {
                    return emCls.Skip(oDataQueryParams.Skip).Take(oDataQueryParams.Top).ToList();
                }
                else
                {
                    return emCls.ToList();
                }
            }
        }

        [HttpGet]
        public List<EMObject> GetAllTypeProjections(ODataQueryParams oDataQueryParams = null)
        {
            using (var tracer = new Tracer())
            {
                // Works the same way as GetAllClasses, with a ManagementPackTypeProjectionCriteria
                // filter and the same Skip and Top rule.
                var tps = string.IsNullOrEmpty(oDataQueryParams?.Filter) ? sdkService.MG.EntityTypes.GetTypeProjections() : sdkService.MG.EntityTypes.GetTypeProjections(new ManagementPackTypeProjectionCriteria(oDataQueryParams?.Filter));
                IEnumerable<EMObject> emTps = tps.Select(c => c.ToEMObject());
                if (oDataQueryParams != null && oDataQueryParams.Top > 0)
                {
                    return emTps.Skip(oDataQueryParams.Skip).Take(oDataQueryParams.Top).ToList();
                }
                else
                {
                    return emTps.ToList();
                }
            }
        }

        /// <summary>
        /// Marks the template PendingDelete, then commits through AcceptChanges on its owning
        /// management pack. Without that call the status change would stay in memory only. Returns
        /// 202 Accepted.
        /// </summary>
        public ActionResult DeleteObjectTemplate(Guid templateId)
        {
            using (var tracer = new Tracer())
            {
                sdkService.RunImpersonated(() =>
                {
                    var template = sdkService.MG.Templates.GetObjectTemplate(templateId);
                    template.Status = ManagementPackElementStatus.PendingDelete;
                    template.GetManagementPack().AcceptChanges();
                });
                return Accepted();
            }
        }

        #endregion
    }
}
