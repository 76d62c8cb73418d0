/*
 * Exposes service management SDK data to the portal over HTTP: the cached current user, single
 * objects or type projections by id, a user's notification addresses, an object's change history
 * since a client timestamp, commits of edited objects, and enumeration trees flattened for a
 * client list. Every action reaches the SDK through the injected sdkService, using its management
 * group connection (MG) and its cache of management pack types. Only GetCurrentUser reads
 * cacheHelper. GetUserSIP, GetUserEmails and GetAffectedUserEmails all funnel into GetUserAddress,
 * and GetFormContext falls back to GetObject when no projection name is given.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.Security;
using obsaLin.ITSMPortal.Models;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace obsaLin.ITSMPortal.Controllers.API
{
    [RunImpersonatedForAnonymous]
    public partial class SDKController : Controller
    {
        /// <summary>
        /// Supplies the management group connection (MG), the cached type projections and
        /// relationships (EmgCache) and the instance id used by the actions below.
        /// </summary>
        private ISdkService sdkService;
        /// <summary>
        /// Holds the current user's projection, photo and SIP address; GetCurrentUser returns null
        /// when no user projection is cached.
        /// </summary>
        private ICacheHelper cacheHelper;
        private IHostingEnvironment hostingEnv;
        private IHttpContextAccessor httpContextAccessor;

        public SDKController(ISdkService sdkService, ICacheHelper cacheHelper, IHostingEnvironment env, IHttpContextAccessor httpContextAccessor)
        {
            this.sdkService = sdkService;
            this.cacheHelper = cacheHelper;
            this.hostingEnv = env;
            this.httpContextAccessor = httpContextAccessor;
        }

        #region Get Current User

        /// <summary>
        /// With fullData true the user is wrapped through the user-with-address projection, and the
        /// cached photo and SIP address are attached when present; with fullData false only the
        /// bare object is wrapped.
        /// </summary>
        [HttpGet]
        [ActionName("GetCurrentUser")]
        public EMObject GetCurrentUser(bool fullData =true)
        {
            using (Tracer tracer = new Tracer("GetCurrentUser"))
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "instanceId: {0}", sdkService.InstanceId);
                EMOWraperPortal EMOWraper = new EMOWraperPortal(sdkService);

                if (cacheHelper.EMOCurrentUser != null)
                {
                    if (fullData)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Proceed with user {0}", cacheHelper.EMOCurrentUser.Object.DisplayName);
                        EnterpriseManagementObjectProjection UserProjection = cacheHelper.EMOCurrentUser;
                        tracer.WriteTrace(LogTraceLevel.Debug, "Wrap user object");
                        // The projection is taken from the type projection cache by constant key,
                        // so the wrapped result includes the projection's related components and
                        // not just the user's own properties.
                        EMObject emo = EMOWraper.WrapObject(UserProjection, sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortal_Analyst_UserWithAddress_Projection]);
                        tracer.WriteTrace(LogTraceLevel.Debug, "Adding photo");
                        // The "_UserFoto" and "_SIPAddress" keys are added only when the cached
                        // values are non-null, so clients must treat both as optional.
                        if (cacheHelper.UserFoto != null)
                        {
                            emo.Add("_UserFoto", cacheHelper.UserFoto);
                        }
                        tracer.WriteTrace(LogTraceLevel.Debug, "Adding SIP Address");
                        if (cacheHelper.UserSipAddress != null)
                        {
                            emo.Add("_SIPAddress", cacheHelper.UserSipAddress);
                        }
                        return emo;
                    }
                    else
                    {
                        // Wraps only the user's own properties, with no projection components,
                        // photo or SIP address.
                        return EMOWraper.WrapObject(cacheHelper.EMOCurrentUser.Object);
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion

        #region Get Object

        /// <summary>
        /// Get generic SDK object by object id
        /// </summary>
        /// <param name="objectId">GUID Object ID</param>
        /// <returns>EMObject</returns>
        [HttpGet]
        public EMObject GetObject(Guid objectId)
        {
            using (Tracer tracer = new Tracer("GetObject", LogTraceLevel.Debug, objectId))
            {
                EMOWraperPortal EMOWraper = new EMOWraperPortal(sdkService);
                // Loads the object with default query options and wraps it without any type
                // projection.
                EnterpriseManagementObject eGo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, ObjectQueryOptions.Default);
                return EMOWraper.WrapObject(eGo);
            }
        }
        /// <summary>
        /// Returns a plain object when typeProjectionName is null or empty; otherwise it looks the
        /// projection up by name and loads that projection for the object id.
        /// </summary>
        [HttpGet]
		[ActionName("GetFormContext")]
		public EMObject GetFormContext(Guid objectId, string typeProjectionName)
		{
			using (Tracer tracer = new Tracer("GetFormContext", LogTraceLevel.Debug, objectId))
			{
				EMOWraperPortal EMOWraper = new EMOWraperPortal(sdkService);
				if (String.IsNullOrEmpty(typeProjectionName))
				{
					tracer.WriteTrace(LogTraceLevel.Info, "Type projection not provided, return simple object");
					return GetObject(objectId);
				}
				else
				{
					// Single quotes are doubled so a name containing an apostrophe stays one
					// string literal in the criteria, e.g. O'Brien becomes O''Brien.
					ManagementPackTypeProjectionCriteria projectionCriteria = new ManagementPackTypeProjectionCriteria(String.Format("Name = '{0}'", typeProjectionName.Replace("'", "''")));
					ManagementPackTypeProjection typeProjection = sdkService.MG.EntityTypes.GetTypeProjections(projectionCriteria).FirstOrDefault();
					ObjectProjectionCriteria projectionByIdCriteria = new ObjectProjectionCriteria(String.Format(Constants.CriteriaGetObjectById, objectId), typeProjection, sdkService.MG);
					IObjectProjectionReader<EnterpriseManagementObject> eGoP = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(projectionByIdCriteria, ObjectQueryOptions.Default);
					// Exactly one projection instance must match the id; zero or several matches
					// return null.
					if (eGoP.Count == 1)
					{
						return EMOWraper.WrapObject(eGoP.GetData(0), typeProjection);
					}
					else
					{
						return null;
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Returns the target addresses of the user's notification addresses whose ChannelName
		/// equals type, skipping empty ones and joining the rest with ";". For example, two SMTP
		/// addresses a and b give "a;b", and no match gives "".
		/// </summary>
		[HttpGet]
        public string GetUserAddress(Guid userId, string type)
        {
            using (Tracer tracer = new Tracer("GetUserAddress", LogTraceLevel.Debug, userId))
            {
                ManagementPackTypeProjection userAddressProjection = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortal_Analyst_UserWithAddress_Projection];
                // Retrieval behavior None loads no properties except the two added below, so only
                // ChannelName and TargetAddress are fetched for the address objects.
                ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
                // The "NotificationAddress" component of the projection gives the relationship
                // endpoint, and its TargetConstraint is the class of the address objects.
                var mpP = userAddressProjection["NotificationAddress"];
                ManagementPackClass notificationAddressClass = mpP.TargetConstraint;
                options.AddPropertyToRetrieve(notificationAddressClass, notificationAddressClass["ChannelName"]);
                options.AddPropertyToRetrieve(notificationAddressClass, notificationAddressClass["TargetAddress"]);
                EnterpriseManagementObjectProjection UserEMOP = sdkService.MG.EntityObjects.GetEMOPByEMOId(userId, userAddressProjection, options);
                IList<IComposableProjection> composableClass = UserEMOP[mpP.TargetEndpoint, mpP.TargetConstraint];
                List<string> addresses = new List<string>();
                // String == is ordinal and case-sensitive, so a stored channel "smtp" would not
                // match the requested "SMTP".
                foreach (IComposableProjection emo in composableClass.Where(emo => (string)emo.Object[(ManagementPackType)null, "ChannelName"].Value == type))
                {
                    if (!string.IsNullOrEmpty((string)emo.Object[(ManagementPackType)null, "TargetAddress"].Value))
                    {
                        addresses.Add((string)emo.Object[(ManagementPackType)null, "TargetAddress"].Value);
                    }
                }
                return string.Join(";", addresses.ToArray());
            }
        }

        /// <summary>
        /// Same as GetUserAddress with the channel fixed to "SIP".
        /// </summary>
        [HttpGet]
        public string GetUserSIP(Guid userId)
        {
            using (Tracer tracer = new Tracer("GetUserSIP", LogTraceLevel.Debug, userId))
            {
                return GetUserAddress(userId, "SIP");
            }
        }

        /// <summary>
        /// Same as GetUserAddress with the channel fixed to "SMTP".
        /// </summary>
        [HttpGet]
        public string GetUserEmails(Guid userId)
        {
            using (Tracer tracer = new Tracer("GetUserEmails", LogTraceLevel.Debug, userId))
            {
                return GetUserAddress(userId, "SMTP");
            }
        }

        /// <summary>
        /// Get the affected user email addresses for a work item
        /// </summary>
        /// <param name="instanceId">work item instance id (GUID)</param>
        /// <returns>List of email addresses, seperated semicolon</returns>
        [HttpGet]
        public string GetAffectedUserEmails(Guid instanceId)
        {
            using (Tracer tracer = new Tracer("GetAffectedUserEmails", LogTraceLevel.Debug, instanceId))
            {
                // Takes the first object related one level through the affected-user relationship.
                // No properties are retrieved because only its Id is used, and any further related
                // users are ignored.
                EnterpriseManagementObject affectedUser = sdkService.MG.EntityObjects.GetRelatedObjects<EnterpriseManagementObject>(instanceId, sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItemAffectedUser], TraversalDepth.OneLevel, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None)).FirstOrDefault();
                if (affectedUser != null)
                {
                    return GetUserAddress(affectedUser.Id, "SMTP");
                }
                else
                {
                    //We didn't find an affected user
                    return "";
                }
            }
        }

        #region ChangeState

        /// <summary>
        /// Returns {"Changed": false} unless the object was modified after the client's time and at
        /// least one later transaction holds a property change. In that case it returns {"Changed":
        /// true, "Changes": [...]}, where each transaction entry has DateOccurred, ChangedBy and a
        /// Changes list of per-class property changes.
        /// </summary>
        public JToken GetChangeState(Guid objectId, DateTime clientLastModifiedTime)
        {
            using (Tracer tracer = new Tracer("GetChangeState", LogTraceLevel.Debug, objectId))
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "clientLastModifiedUTCTime: {0:O}", clientLastModifiedTime);

                // An Unspecified time is taken as already UTC and only relabelled, while a Local
                // time is converted; for example, Local 10:00 at UTC+2 becomes 08:00 UTC.
                if (clientLastModifiedTime.Kind == DateTimeKind.Unspecified)
                {
                    clientLastModifiedTime = DateTime.SpecifyKind(clientLastModifiedTime, DateTimeKind.Utc);
                }
                else
                {
                    clientLastModifiedTime = clientLastModifiedTime.ToUniversalTime();
                }

                var emObject = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None));
                // The SDK's LastModified is relabelled as UTC without conversion before comparing.
                // This quick check skips loading the history entirely when the object has not
                // changed.
                if (DateTime.SpecifyKind(emObject.LastModified, DateTimeKind.Utc) > clientLastModifiedTime)
                {
                    bool hasChanges = false;
                    JArray transHistoryArray = new JArray();
                    var objTransactions = sdkService.MG.EntityObjects.GetObjectHistoryTransactions(emObject);
                    // Only transactions strictly after the client time are kept, so a transaction
                    // stamped exactly at clientLastModifiedTime is not reported.
                    foreach (EnterpriseManagementObjectHistoryTransaction hist in objTransactions.Where(h => DateTime.SpecifyKind(h.DateOccurred, DateTimeKind.Utc) > clientLastModifiedTime))
                    {
                        JObject transEntry = new JObject();
                        transEntry["DateOccurred"] = hist.DateOccurred;
                        transEntry["ChangedBy"] = hist.UserName;

                        JArray transHistory = new JArray();
                        foreach (var objHist in hist.ObjectHistory.Values)
                        {
                            // Class histories with no property changes are left out. If every kept
                            // transaction lacks property changes, hasChanges stays false and the
                            // result is Changed false even though LastModified moved.
                            if (objHist.ClassHistory.Count > 0)
                            {
                                foreach (var chist in objHist.ClassHistory)
                                {
                                    if (chist.PropertyChanges.Count > 0)
                                    {
                                        hasChanges = true;
                                        JObject historyEntry = new JObject();
                                        historyEntry["ChangeType"] = chist.ChangeType.ToString();
                                        historyEntry["MPClassId"] = chist.ManagementPackClassId;

                                        JArray propertyChangesArray = new JArray();
                                        foreach (ManagementPackProperty prop in chist.PropertyChanges.Keys)
                                        {
                                            JObject propertyChangeEntry = new JObject();
                                            propertyChangeEntry["Name"] = prop.Name;
                                            propertyChangeEntry["Type"] = prop.Type.ToString();
                                            // Enum values are reported by display name when they
                                            // are enumeration objects and raw otherwise; binary
                                            // properties get only Name and Type with no values;
                                            // all other types report raw values.
                                            switch (prop.Type)
                                            {
                                                case ManagementPackEntityPropertyTypes.@enum:
                                                    // First holds the old value and Second the new one,
                                                    // as mapped into OldValue and NewValue here.
                                                    if (chist.PropertyChanges[prop].First.Value is ManagementPackEnumeration)
                                                    {
                                                        propertyChangeEntry["OldValue"] = new JValue(((ManagementPackEnumeration)chist.PropertyChanges[prop].First.Value).DisplayName);
                                                    }
                                                    else
                                                    {
                                                        propertyChangeEntry["OldValue"] = new JValue(chist.PropertyChanges[prop].First.Value);
                                                    }

                                                    if (chist.PropertyChanges[prop].Second.Value is ManagementPackEnumeration)
                                                    {
                                                        propertyChangeEntry["NewValue"] = new JValue(((ManagementPackEnumeration)chist.PropertyChanges[prop].Second.Value).DisplayName);
                                                    }
                                                    else
                                                    {
                                                        propertyChangeEntry["NewValue"] = new JValue(chist.PropertyChanges[prop].Second.Value);
                                                    }
                                                    break;
                                                // Binary changes carry no OldValue or NewValue keys,
                                                // so clients must not expect them on every entry.
                                                case ManagementPackEntityPropertyTypes.binary:
                                                    break;
                                                default:
                                                    propertyChangeEntry["OldValue"] = new JValue(chist.PropertyChanges[prop].First.Value);
                                                    propertyChangeEntry["NewValue"] = new JValue(chist.PropertyChanges[prop].Second.Value);
                                                    break;
                                            }
                                            propertyChangesArray.Add(propertyChangeEntry);
                                        }
                                        historyEntry["ChangedProperties"] = propertyChangesArray;
                                        transHistory.Add(historyEntry);
                                    }
                                }
                            }
                        }
                        transEntry["Changes"] = transHistory;
                        transHistoryArray.Add(transEntry);
                    }
                    if (hasChanges)
                    {
                        return new JObject()
                        {
                            ["Changed"] = true,
                            ["Changes"] = transHistoryArray
                        };
                    }
                }
                return new JObject() { ["Changed"] = false };
            }
        }
        #endregion

        #region CommitActions
        /// <summary>
        /// Post updates to the service manager database
        /// </summary>
        /// <param name="emobject">EMObjectUpdatable</param>
        /// <returns>EMObjectUpdatable</returns>
        [HttpPost]
        public EMObjectUpdatable CommitObject([FromBody]EMObjectUpdatable emobject)
        {
            using (Tracer tracer = new Tracer("CommitObject"))
            {
                if (emobject == null)
                {
                    throw new ArgumentNullException("emobject", "Please provide value or check converter logs");
                }
                emobject.Commit(this.sdkService);
                return emobject;
            }
        }

		#endregion

		#region GetEjEnums
		/// <summary>
		/// Builds a flat list of the enumerations returned by GetChildEnumerations for enumId,
		/// sorted by Ordinal. Each item gets a sequential numeric id from 1 and, where its parent
		/// is also in the list, a parentId pointing to that parent's numeric id.
		/// </summary>
		[HttpGet]
		[ActionName("GetEjEnums")]
		public JArray GetEjEnums([FromQuery]Guid enumId, [FromQuery]bool byParent = false)
		{
			using (Tracer tracer = new Tracer("GetEjEnums"))
			{
				JArray result = new JArray();
				// With byParent set, the walk climbs from the given enumeration to its root, so
				// the whole tree of that root is listed, not just the part below enumId.
				if (byParent)
				{
					ManagementPackEnumeration parentEnum = sdkService.MG.EntityTypes.GetEnumeration(enumId);
					while (parentEnum.Parent != null)
					{
						parentEnum = parentEnum.Parent.GetElement();
					}
					enumId = parentEnum.Id;
				}
				IList<ManagementPackEnumeration> childs = sdkService.MG.EntityTypes.GetChildEnumerations(enumId, TraversalDepth.Recursive);
				int i = 1;
				// Sorting runs across the whole recursive set, and ids follow that order; for
				// example, three items with ordinals 2, 1 and 3 get ids 2, 1 and 3. OrderBy is
				// stable, so equal ordinals keep the SDK's order.
				foreach (ManagementPackEnumeration enumClass in childs.OrderBy(e => e.Ordinal))
				{
					dynamic enumData = new JObject();
					enumData.text = enumClass.DisplayName;
					enumData.id = i++;
					enumData.enumId = enumClass.Id;
					// parentEnumId is set for any item with a parent, even when that parent is the
					// root, which does not appear in the list.
					if (enumClass.Parent != null)
					{
						enumData.parentEnumId = enumClass.Parent.Id;
					}
					result.Add(enumData);
				}

				// A second pass is needed because a parent can sort after its child, so every
				// numeric id must exist before links are resolved. Each lookup scans the whole
				// list.
				foreach (JToken enumData in result)
				{
					// Items whose parentEnumId is missing, or names an enumeration not in the list
					// (such as the root), get no parentId and act as top-level entries.
					var enumparent = result.Where(e => enumData["parentEnumId"] != null
						&& (Guid)e["enumId"] == (Guid)enumData["parentEnumId"])
						.FirstOrDefault();
					if (enumparent != null)
					{
						enumData["parentId"] = enumparent["id"];
					}
				}

				return result;
			}
		}
		#endregion
	}
}
