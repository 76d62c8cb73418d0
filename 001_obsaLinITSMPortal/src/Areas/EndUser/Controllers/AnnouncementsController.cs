/*
 * Serves announcements to the current end user and records which ones that user has dismissed.
 * GetAnnouncements first asks GetPreFilteredAnnouncments for the ids of the user's matching
 * announcement projections. It then reads the announcements that meet the language-aware criteria
 * and groups them into Critical, Low and Medium lists, marking each one dismissed when its id is
 * not in that set. DismissAnnouncements writes one user-preference object per user and
 * announcement and links it to the announcement. Both actions stop early when no current user is
 * resolved.
 */
using Microsoft.AspNetCore.Mvc;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.SDK;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Shared.Helpers;
using System;
using System.Collections.Generic;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Shared.EMO;
using System.Linq;
using System.Collections.ObjectModel;

namespace obsaLin.ITSMPortal.Areas.EndUser.Controllers
{
    /// <summary>
    /// Routed under the EndUser area; the injected service supplies the management group
    /// connection, the caches and the current user that the actions use.
    /// </summary>
    [Area("EndUser")]
    public class AnnouncementsController : Controller
    {
        ISdkService sdkService;

        public AnnouncementsController(ISdkService sdkService)
        {
            this.sdkService = sdkService;
        }

        /// <summary>
        /// Runs a projection query whose criteria has the user's object id inserted and keeps only
        /// the matched ids. Property retrieval is None because only ids are read. The returned
        /// sequence is a lazy Select over the reader, so the caller materializes it with ToList
        /// before checking ids many times.
        /// </summary>
        private IEnumerable<Guid> GetPreFilteredAnnouncments(EnterpriseManagementObjectProjection user)
        {
            var tpAnnouncementNotDismissed = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_Announcement_ProjectionType];
            var criteria = String.Format(Constants.Criteria_GetAnnouncementsNotDismissedForTheUser, user.Object.Id);
            var opts = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
            var pc = new ObjectProjectionCriteria(criteria, tpAnnouncementNotDismissed, sdkService.MG);
            var reader = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(pc, opts);
            return reader.Select(o => o.Object.Id);
        }

        [HttpGet]
        public EMObject GetAnnouncements()
        {
            using (var tracer = new Tracer())
            {
                EMObject retVal = new EMObject();
                // With no current user, the caller gets an empty EMObject with no priority keys at
                // all, not three empty lists.
                var emoCurrentUser = sdkService.CacheHelper.EMOCurrentUser;
                if (emoCurrentUser == null)
                    return retVal;
                var announcementsToCheck = GetPreFilteredAnnouncments(emoCurrentUser).ToList();
                var mpClass = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Announcement_Item];
                // The criteria expression is built with the portal extension's Language property
                // path and is logged at Info before it filters the announcement class.
                var strExpr = LanguageHelper.BuildExpressionWithLanguages(Constants.Criteria_GetAnnouncements, "$Context/Property[Type='obsaLinPortal!obsaLin.System.Announcement.Item.PortalExtension']/Language$", sdkService);
                tracer.WriteTrace(LogTraceLevel.Info, strExpr);
                var criteria = new EnterpriseManagementObjectCriteria(strExpr, mpClass, sdkService.MG);
                var objReader = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(criteria, ObjectQueryOptions.Default);
                var wraperPortal = new EMOWraperPortal(sdkService, true, false);
                // Only these three priorities are returned, and an announcement with any other
                // priority value lands in no list.
                Dictionary<string, Guid> priorities = new Dictionary<string, Guid>();
                priorities.Add("Critical", Constants.Enum_System_Announcement_PriorityEnum_Critical);
                priorities.Add("Low", Constants.Enum_System_Announcement_PriorityEnum_Low);
                priorities.Add("Medium", Constants.Enum_System_Announcement_PriorityEnum_Medium);
                foreach (var pair in priorities)
                {
                    List<EMObject> lstAnnouncements = new List<EMObject>();
                    // The same reader is filtered once per priority by comparing the id of the
                    // Priority enumeration with the pair's value.
                    foreach (var o in from obj in objReader where ((ManagementPackEnumeration)obj[(ManagementPackType)null, "Priority"].Value).Id == pair.Value select obj)
                    {
                        var announcement = wraperPortal.WrapObject(o);
                        // Example: if the pre-filter returned ids A and B, announcement C gets
                        // _dismissed true and A gets false.
                        announcement["_dismissed"] = !announcementsToCheck.Contains(o.Id);
                        lstAnnouncements.Add(announcement);
                    }
                    retVal.Add(pair.Key, lstAnnouncements);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Only the announcements that the reader returns for the given ids are processed.
        /// </summary>
        [HttpPost]
        public void DismissAnnouncements(Guid[] announcementIds)
        {
            using (var tracer = new Tracer())
            {
                var emoCurrentUser = sdkService.CacheHelper.EMOCurrentUser;
                if (emoCurrentUser == null)
                    return;
                var mpRelationship = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_obsaLin_AnnouncementItemHasDismissed];
                var reader = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(announcementIds, ObjectQueryOptions.Default);
                foreach (var emoAnnouncement in reader)
                {
                    // The key is computed from the preference class and both key property values,
                    // formatted as D-format guids. The lookup below uses it to find an existing
                    // preference for this user and announcement.
                    var key = IdUtils.GetManagedEntityInstanceIdAsGuid(Constants.Class_obsaLin_UserPreference_AnnouncementDismissed,
                        new ReadOnlyCollection<IdUtils.KeyProperty>(new List<IdUtils.KeyProperty>()
                            {
                                new IdUtils.KeyProperty(Constants.PropertyId_obsaLin_UserPreference_AnnouncementDismissed_User,
                                    false, emoCurrentUser.Object.Id.ToString("D")),
                                new IdUtils.KeyProperty(Constants.PropertyId_obsaLin_UserPreference_AnnouncementDismissed_Announcement,
                                    false, emoAnnouncement.Id.ToString("D"))
                            }));

                    EnterpriseManagementObjectProjection emop;
                    // When a preference with that key already exists, nothing is written, so
                    // dismissing the same announcement twice creates no second object.
                    if (!sdkService.MG.EntityObjects.TryGetEMOPByEMOId(key, sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_UserPreference_AnnouncementDismissed_ProjectionType], ObjectQueryOptions.Default, out emop))
                    {
                        // Create a new projection for the instance of the class as a whole. In this case, there are no nested objects. 
                        emop = new EnterpriseManagementObjectProjection(sdkService.MG, sdkService.EmgCache.MPCache.ClassCache[Constants.Class_obsaLin_UserPreference_AnnouncementDismissed]);
                        // The key properties get the same user and announcement ids that were used
                        // to compute the key above.
                        emop.Object[Constants.PropertyId_obsaLin_UserPreference_AnnouncementDismissed_User].Value = emoCurrentUser.Object.Id;
                        emop.Object[Constants.PropertyId_obsaLin_UserPreference_AnnouncementDismissed_Announcement].Value = emoAnnouncement.Id;
                        // Add the related object to the containment relationship.
                        emop.Add(emoAnnouncement, mpRelationship.Source);
                        // Save the changes back to the SCSM server.
                        emop.Commit();
                    }
                }
            }
        }

        public void Annoucements(Guid[] announcementIds)
        {
            using (var tracer = new Tracer())
            {

            }
        }
    }
}
