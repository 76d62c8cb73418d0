/*
 * Serves the end-user portal's work-item forms and the actions users take on them. Form turns a
 * GUID or, when settings allow, a work-item string id into an object id, gets a form model from
 * SCSMFormProcessor and renders the view that the model names. The other actions take an id or a
 * JSON body and load the target object through sdkService. Inside sdkService.RunImpersonated they
 * change status enumerations, dates, comments, relationships or attachments, then save with a
 * Commit or Overwrite. Classes, enumerations, relationships and type projections all come from
 * sdkService.EmgCache.MPCache, keyed by Constants or by ids taken from the portal settings.
 */
using obsaLin.ITSMPortal.Areas.EndUser.Models;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.Forms;
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Models.Settings;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;

namespace obsaLin.ITSMPortal.Areas.EndUser.Controllers
{
    /// <summary>
    /// Routed under the EndUser area. Every field is assigned in the constructor and only read
    /// afterwards, so no action writes state that another action depends on.
    /// </summary>
    [Area(nameof(ViewModeEnum.EndUser))]
    public class FormsController : Controller
    {
        /// <summary>
        /// Central dependency for most actions: it exposes the management group connection (MG),
        /// the management-pack cache (EmgCache), PortalSettings, RunImpersonated and the current
        /// user's object through CacheHelper.
        /// </summary>
        private ISdkService sdkService;
        /// <summary>
        /// Used only as an argument to SCSMFormProcessor in Form.
        /// </summary>
        private IHostingEnvironment env;
        private ICacheHelper cacheHelper;
        /// <summary>
        /// Like env, this is handed only to SCSMFormProcessor.
        /// </summary>
        private IHttpContextAccessor httpContextAccessor;
        /// <summary>
        /// Snapshot of the options taken at construction. CancelRequest, RateRequest and
        /// MarkActivity read end-user settings from here, while Form and GetFormContext read them
        /// through sdkService.PortalSettings.
        /// </summary>
        private ITSMPortalSettings portalSettings;
        /// <summary>
        /// Shared cache of FormModel instances, passed to SCSMFormProcessor so that
        /// GetFormModelCached can read from it and fill it.
        /// </summary>
        private readonly ITypedMemoryCache<FormModel> forModelCache;


        /// <summary>
        /// IOptions.Value is read once here, so this instance keeps the settings object it got at
        /// construction.
        /// </summary>
        public FormsController(ISdkService sdkService, IHostingEnvironment env, ICacheHelper cacheHelper, ITypedMemoryCache<FormModel> formModelCache, IHttpContextAccessor httpContextAccessor, IOptions<ITSMPortalSettings> portalSettings) // Get service from DI container
        {
            this.sdkService = sdkService;
            this.env = env;
            this.cacheHelper = cacheHelper;
            this.httpContextAccessor = httpContextAccessor;
            this.portalSettings = portalSettings.Value;
            this.forModelCache = formModelCache;
        }

        public IActionResult Index()
        {
            return View();
        }
        
        /// <summary>
        /// id may be an object GUID or a string id. The popup flag switches the layout, parent is
        /// copied onto the model, and viewId, when present, is stored on the model and turns on the
        /// grid.
        /// </summary>
        public ActionResult Form(string id, [FromQuery] Guid? viewId, [FromQuery] bool popup, [FromQuery] bool parent)
        {
            Guid objectId;
            // A GUID string goes straight through. Any other text, for example "abc", fails
            // TryParse and falls into the string-id lookup below.
            if (!Guid.TryParse(id, out objectId))
            {
                //  string to check if the parameter is guid or displayName 
                if (sdkService.PortalSettings.AllowUseWorkItemIdInUrl == false)
                {
                    // When string ids are not allowed, a non-GUID id returns 403 before any lookup
                    // runs.
                    return new StatusCodeResult((int)HttpStatusCode.Forbidden);
                }

                // The lookup signals "no match" with Guid.Empty, which becomes a 404.
                objectId = sdkService.GuidInternalIdByStringId(id);
                if (objectId == Guid.Empty)
                {
                    return NotFound();
                }
            }
            
            // A new processor is built on every request. The only state it shares with other
            // requests is the form-model cache passed in.
            SCSMFormProcessor formProcessor = new SCSMFormProcessor(ViewModeEnum.EndUser, sdkService, env, forModelCache, httpContextAccessor);
            var model = formProcessor.GetFormModelCached(objectId);

            // These flags come from the query string, not from the object, so they are written
            // onto the model after it is fetched.
            model.IsPopup = popup;
            model.IsParent = parent;

            if (model.IsPopup)
            {
                // Only popup requests replace the layout; otherwise the model keeps the Layout it
                // came with.
                model.Layout = "_LayoutEndUserPopupForms";
            }

            // With no viewId, ViewId is reset to Guid.Empty and ShowGrid is never set.
            if (viewId != null)
            {
                model.ViewId = viewId.Value;
                ViewBag.ShowGrid = true;
            }
            else
                model.ViewId = Guid.Empty;

            ViewBag.FormTypeProjection = model.TargetTypeProjectionName;
            // This is always the resolved GUID, even when the request used a string id.
            ViewBag.ObjectId = objectId;

            ViewData.Add("ViewMode", ViewModeEnum.EndUser);

            // The view name comes from the model, so each form type renders its own Razor view.
            return View(model.FormName, model);
        }

        /// <summary>
        /// NoStore keeps the response out of HTTP caches. The returned EMObject is the object's
        /// form context in end-user mode.
        /// </summary>
        [ResponseCache(NoStore = true)]
        public EMObject GetFormContext(Guid objectId, bool withAccessRights = false)
        {
            using (Tracer tracer = new Tracer(objectId))
            {
                // Gets the object
                if (sdkService.PortalSettings.EndUserPortalSettings.DoNotQueryPermissions == true)
                    withAccessRights = false;

                return sdkService.GetFormContext(objectId, ViewModeEnum.EndUser, withAccessRights: withAccessRights);
            }
        }
         
        public ActionResult ActionLogTemplate()
        {
            return View();
        }

        /// <summary>
        /// Cancels an incident, a service request or a change request, with an optional comment.
        /// Any other class throws before anything is committed.
        /// </summary>
        public ActionResult CancelRequest([FromBody] CommentDataModel data)
        {
            using (Tracer tracer = new Tracer(data.objectId))
            {
                sdkService.RunImpersonated(() =>
                {
                    // Get object
                    var emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(data.objectId, ObjectQueryOptions.Default);
                    // Null when the current user has no object. In that case a cancelled incident
                    // gets no resolved-by link.
                    var currentUserEmo = sdkService.CacheHelper.EMOCurrentUser?.Object;

                    // Incident
                    if (emo.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_Incident]))
                    {
                        // Incident changes go through a projection so that the property changes
                        // and the comment and resolved-by relationships are saved together by
                        // emop.Commit.
                        var emop = new EnterpriseManagementObjectProjection(emo);
                        // Configured status and resolution category ids replace the defaults; when
                        // a setting is null, ?? falls back to the Constants enumeration.
                        emop.Object[null, Constants.Property_Status].Value = sdkService.EmgCache.MPCache.EnumerationCache[portalSettings.EndUserPortalSettings.IncidentCancelStatusId ?? Constants.Enum_IncidentStatusEnum_Resolved];
                        emop.Object[null, Constants.Property_ResolutionCategory].Value = sdkService.EmgCache.MPCache.EnumerationCache[portalSettings.EndUserPortalSettings.IncidentCanceledResolutionCategoryStatusId ?? Constants.Enum_IncidentResolutionCategoryEnum_Cancelled];
                        emop.Object[null, Constants.Property_ResolvedDate].Value = DateTime.UtcNow;
                        if (!string.IsNullOrEmpty(data.commentText))
                        {
                            // A non-empty comment does two jobs: it becomes the resolution
                            // description and a new user comment linked through the trouble-ticket
                            // comment relationship.
                            emop.Object[null, Constants.Property_ResolutionDescription].Value = data.commentText;

                            var createdComment = sdkService.CreateUserComment(data.commentText);
                            var relCommentTo = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItem_TroubleTicketHasUserComment];
                            emop.Add(createdComment, relCommentTo.Target);
                        }
                        // copy ResolvedBy to the resolved by user
                        if (currentUserEmo != null)
                        {
                            var relResolvedBy = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItem_TroubleTicketResolvedByUser];
                            emop.Add(currentUserEmo, relResolvedBy.Target);
                        }
                        // After this commit, execution still continues to the shared emo.Commit
                        // below, like every branch that does not throw.
                        emop.Commit();

                    }

                    // Service request
                    else if (emo.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_ServiceRequest]))
                    {
                        // Service and change requests are changed directly on the object and saved
                        // by the emo.Commit at the end.
                        emo[null, Constants.Property_Status].Value = sdkService.EmgCache.MPCache.EnumerationCache[portalSettings.EndUserPortalSettings.ServiceRequestCancelStatusId ?? Constants.Enum_ServiceRequestStatusEnum_Canceled];
                        emo[null, Constants.Property_ImplementationResults].Value = sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_ServiceRequestImplementationResultsEnum_Canceled];

                        // append comment
                        if (!string.IsNullOrEmpty(data.commentText))
                        {

                            var createdComment = sdkService.CreateUserComment(data.commentText);
                            var relCommentTo = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItemHasCommentLog];
                            // The comment link is committed as its own relationship object right
                            // away, before the request's status change is committed below.
                            var rCO = new CreatableEnterpriseManagementRelationshipObject(sdkService.MG, relCommentTo);
                            rCO.SetSource(emo);
                            rCO.SetTarget(createdComment);
                            rCO.Commit();


                        }
                    }

                    // Change request
                    else if (emo.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_ChangeRequest]))
                    {
                        emo[null, Constants.Property_Status].Value = sdkService.EmgCache.MPCache.EnumerationCache[portalSettings.EndUserPortalSettings.ChangeRequestCancelStatusId ?? Constants.Enum_ChangeStatusEnum_Cancelled];
                        emo[null, Constants.Property_ImplementationResults].Value = sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_ChangeImplementationResultsEnum_Cancelled];

                        // append comment to the notes
                        if (!string.IsNullOrEmpty(data.commentText))
                        {
                            // The comment is appended to Notes on a new line. With Notes "a" and
                            // comment "b" the result is "a", a newline, then "b"; with empty Notes
                            // it is just "b".
                            emo[null, Constants.Property_Notes].Value = string.IsNullOrEmpty((string)emo[null, Constants.Property_Notes].Value) ? data.commentText : (string)emo[null, Constants.Property_Notes].Value + Environment.NewLine + data.commentText;
                        }

                    }

                    // Not Supported
                    else
                    { throw new Exception(string.Format("Unsupported object type: {0}", emo.GetLeastDerivedNonAbstractClass().Name)); }

                    emo.Commit();

                });
                return new StatusCodeResult((int)HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Returns an incident to Active status, clears its resolution fields and drops its
        /// resolved-by link. A non-empty comment is recorded as a reopened action-log entry.
        /// </summary>
        public ActionResult ReopenRequest([FromBody] CommentDataModel data)
        {
            using (Tracer tracer = new Tracer(data.objectId))
            {
                sdkService.RunImpersonated(() =>
                {
                    // Loading through this projection type brings in the resolved-by relationship,
                    // which must be present to be removed further down.
                    var emop = sdkService.GetEMOPByEMOId(data.objectId, Constants.TP_obsaLin_WorkItem_Incident_ResolvedBy_ProjectionType);
                    emop.Object[null, Constants.Property_Status].Value = sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_IncidentStatusEnum_Active];
                    // Category and date are set to null, but the description is blanked with an
                    // empty string.
                    emop.Object[null, Constants.Property_ResolutionCategory].Value = null;
                    emop.Object[null, Constants.Property_ResolvedDate].Value = null;
                    emop.Object[null, Constants.Property_ResolutionDescription].Value = "";

                    var relResolvedBy = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItem_TroubleTicketResolvedByUser];


                    if (!string.IsNullOrEmpty(data.commentText))
                    {
                        ManagementPackRelationship relResult = null;
                        // CreateActionLogEntry returns the entry and, through the out parameter,
                        // the relationship whose Target end is used to link it.
                        var comment = sdkService.CreateActionLogEntry(emop.Object, out relResult, data.commentText, Constants.Enum_System_WorkItem_ActionLogEnum_RecordReopened);
                        emop.Add(comment, relResult.Target);
                    }
                    // Only the first resolved-by link is removed. FirstOrDefault with ?. makes a
                    // missing link a no-op.
                    emop[relResolvedBy.Target].FirstOrDefault()?.Remove();
                    emop.Commit();
                });
                return new StatusCodeResult((int)HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Sets the Closed status for incidents, service requests and change requests. Any other
        /// class throws before a property is touched.
        /// </summary>
        public ActionResult CloseRequest([FromBody] CommentDataModel data)
        {
            using (Tracer tracer = new Tracer(data.objectId))
            {
                sdkService.RunImpersonated(() =>
                {
                    var emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(data.objectId, ObjectQueryOptions.Default);

                    // Set the status
                    ManagementPackEnumeration closeEnum = null;

                    if (emo.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_Incident]))
                    {
                        closeEnum = sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_IncidentStatusEnum_Closed];
                    }
                    else if (emo.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_ServiceRequest]))
                    {
                        closeEnum = sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_ServiceRequestStatusEnum_Closed];
                    }
                    else if (emo.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_ChangeRequest]))
                    {
                        closeEnum = sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_ChangeStatusEnum_Closed];
                    }
                    else
                    {
                        throw new Exception(string.Format("Unable to close object of the '{0}' type", emo.GetLeastDerivedNonAbstractClass().Name));
                    }


                    if (closeEnum != null)
                        emo[null, Constants.Property_Status].Value = closeEnum;



                    // Set closed date
                    if (emo.ContainsProperty(null, Constants.Property_ClosedDate))
                    {
                        emo[null, Constants.Property_ClosedDate].Value = DateTime.UtcNow;
                    }

                    emo.Commit();
                });
                return new StatusCodeResult((int)HttpStatusCode.OK);
            }
        }


        /// <summary>
        /// Stores the customer satisfaction rating and an optional comment. With CloseOnRate on,
        /// incidents, service requests and change requests are also closed; other classes only get
        /// a warning trace and keep their status.
        /// </summary>
        public ActionResult RateRequest([FromBody] RateRequestDataModel data)
        {
            using (Tracer tracer = new Tracer())
            {
                sdkService.RunImpersonated(() =>
                {
                    // Get object
                    var emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(data.objectId, ObjectQueryOptions.Default);

                    if (portalSettings.EndUserPortalSettings.CloseOnRate == true)
                    {
                        // Set the status
                        ManagementPackEnumeration closeEnum = null;

                        if (emo.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_Incident]))
                        {
                            closeEnum = sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_IncidentStatusEnum_Closed];
                        }
                        else if (emo.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_ServiceRequest]))
                        {
                            closeEnum = sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_ServiceRequestStatusEnum_Closed];
                        }
                        else if (emo.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_ChangeRequest]))
                        {
                            closeEnum = sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_ChangeStatusEnum_Closed];
                        }
                        else
                        {
                            // log a warning if the class is not supported
                            tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find status to close the object of '{0}' type", emo.GetLeastDerivedNonAbstractClass().Name);
                        }


                        if (closeEnum != null)
                            emo[null, Constants.Property_Status].Value = closeEnum;
                    }

                    // Set rate
                    emo[null, Constants.Property_CustomerSatisfaction].Value = data.rate;

                    // An empty comment leaves any existing satisfaction comment unchanged.
                    if (!string.IsNullOrEmpty(data.commentText))
                    {
                        emo[null, Constants.Property_CustomerSatisfactionComment].Value = data.commentText;
                    }

                    emo.Commit();

                });
                return new StatusCodeResult((int)HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Adds an optional user comment and any uploaded files to a work item in one projection
        /// commit, then removes the uploaded copies.
        /// </summary>
        public ActionResult AddCommentWithAttachments([FromBody] CommentDataModel data)
        {
            using (Tracer tracer = new Tracer())
            {

                sdkService.RunImpersonated(() =>
                {
                    // Get object
                    var emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(data.objectId, ObjectQueryOptions.Default);
                    var emop = new EnterpriseManagementObjectProjection(emo);

                    // Stays false when the request carries neither a comment nor files, so nothing
                    // is committed in that case.
                    bool haveToCommit = false;
                    // Add comment
                    if (!string.IsNullOrEmpty(data.commentText))
                    {
                        ManagementPackRelationship commentRelationShip = null;
                        // Trouble tickets use their user-comment relationship; every other work
                        // item uses the comment-log relationship.
                        if (emo.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_TroubleTicket]))
                        {
                            commentRelationShip = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItem_TroubleTicketHasUserComment];
                        }
                        else
                        {
                            commentRelationShip = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItemHasCommentLog];
                        }

                        tracer.WriteTrace(LogTraceLevel.Debug, "Adding comments...");

                        var createdComment = sdkService.CreateUserComment(data.commentText);

                        emop.Add(createdComment, commentRelationShip.Target);
                        haveToCommit = true;
                    }

                    // Add Attachemnts
                    if (data.fileList.Count > 0)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Adding files...");
                        foreach (var file in data.fileList)
                        {
                            // Each file is identified by its upload fileId and attached under its
                            // name to the same projection, so it is saved by the single commit
                            // below.
                            sdkService.AddAttachemntToObject(file.fileId, file.name, emop);
                        }
                        haveToCommit = true;
                    }

                    // Commit
                    if (haveToCommit)
                        emop.Commit();

                    // Remove
                    foreach (var file in data.fileList)
                    {
                        sdkService.RemoveUploadedFile(file.fileId);
                    }
                });
                return new StatusCodeResult((int)HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Records one approve or reject decision on a review activity, either for the listed
        /// reviewer objects or for the reviewer tied to the current user.
        /// </summary>
        [HttpPost]
        public ActionResult ApproveActivity([FromBody] ReviewDecisionModel model)
        {
            using (Tracer tracer = new Tracer())
            {
                sdkService.RunImpersonated(() =>
                {
                    Guid objectId = model.ObjectId;
                    bool isApproved = model.Decision;
                    string commentText = model.CommentText;
                    // Comments are cut to 256 characters; a 300-character comment keeps its first
                    // 256.
                    if (!string.IsNullOrEmpty(commentText) && commentText.Length > 256)
                    {
                        commentText = commentText.Substring(0, 256);
                    }
                    Guid[] reviewObjects = model.ReviewObjects;

                    var reviewActivityProjection = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Jaldania_ITSMPortalSupporting_Objects_ReviewActivity_ProjectionType];
                    var relReviewActivityHasReviewer = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_ReviewActivityHasReviewer];
                    var relReviewerVotedByUser = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_ReviewerVotedByUser];
                    var relReviewerIsUser = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_ReviewerIsUser];

                    // The criteria template is formatted with the activity id, so the reader
                    // returns only that activity's projection.
                    ObjectProjectionCriteria objectProjectionCriteria = new ObjectProjectionCriteria(String.Format(Constants.CriteriaGetObjectById, objectId), reviewActivityProjection, sdkService.MG);
                    var objGenericEOP = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(objectProjectionCriteria, ObjectQueryOptions.Default);


                    // No matching projection means the activity id is unknown, and an
                    // ObjectNotFoundException is thrown.
                    if (objGenericEOP.Count == 0) throw new ObjectNotFoundException(typeof(EnterpriseManagementObject), objectId);

                    var objEMOP = objGenericEOP.GetData(0);
                    var sourceMembers = objEMOP[relReviewActivityHasReviewer.Target];
                    var projCurrentUser = sdkService.CacheHelper.EMOCurrentUser?.Object;
                    // When reviewer ids are given, each listed reviewer gets the decision.
                    // Otherwise the decision goes only to the first reviewer linked to the current
                    // user.
                    if (reviewObjects?.Length > 0)
                    {
                        foreach (var id in reviewObjects)
                        {
                            // The indexer selects the reviewer under the has-reviewer relationship
                            // whose id matches.
                            var reviewerRel = objEMOP[relReviewActivityHasReviewer.Target, id];
                            reviewerRel.Object[null, Constants.Property_Comments].Value = commentText;
                            reviewerRel.Object[null, Constants.Property_Decision].Value = isApproved ? sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_DesicionEnum_Approved] : sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_DesicionEnum_Rejected];
                            reviewerRel.Object[null, Constants.Property_DecisionDate].Value = DateTime.UtcNow;
                            // The voted-by link is added only when the current user has an object.
                            // The decision itself is written either way.
                            if (projCurrentUser != null) reviewerRel.Add(projCurrentUser, relReviewerVotedByUser.Target);
                        }
                    }
                    else
                    {
                        foreach (var reviewerRel in sourceMembers)
                        {
                            IComposableProjection projReviewPerson = null;
                            // A failed lookup leaves projReviewPerson null, so that reviewer is
                            // skipped and the loop goes on to the next one.
                            try
                            {
                                projReviewPerson = reviewerRel[relReviewerIsUser.Target, projCurrentUser.Id];
                            }
                            catch { }
                            if (projReviewPerson != null)
                            {
                                reviewerRel.Object[null, Constants.Property_Comments].Value = commentText;
                                reviewerRel.Object[null, Constants.Property_Decision].Value = isApproved ? sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_DesicionEnum_Approved] : sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_DesicionEnum_Rejected];
                                reviewerRel.Object[null, Constants.Property_DecisionDate].Value = DateTime.UtcNow;
                                if (projCurrentUser != null) reviewerRel.Add(projCurrentUser, relReviewerVotedByUser.Target);
                                // Stops after the first match, so a user linked to several
                                // reviewers votes only once.
                                break;
                            }
                        }
                    }
                    // One commit saves the decisions and voted-by links for every reviewer that
                    // was changed.
                    objEMOP.Commit();
                });
                return new StatusCodeResult((int)HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// IsMark true sets the activity to Completed and false sets it to Failed. An optional
        /// comment is appended to Notes, and a completed-by user link is added when configured.
        /// </summary>
        public ActionResult MarkActivity([FromBody] MarkActivityModel model)
        {
            using (Tracer tracer = new Tracer())
            {
                sdkService.RunImpersonated(() =>
                {
                    Guid objectId = model.ObjectId;
                    bool isMark = model.IsMark;
                    string commentText = model.CommentText;

                    var emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, ObjectQueryOptions.Default);

                    emo[null, Constants.Property_Status].Value = isMark ? sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_ActivityStatusEnum_Completed] : sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_ActivityStatusEnum_Failed];
                    if (!string.IsNullOrEmpty(commentText))
                    {
                        var commentValue = string.IsNullOrEmpty((string)emo[null, Constants.Property_Notes].Value) ? commentText : (string)emo[null, Constants.Property_Notes].Value + Environment.NewLine + commentText;
                        // Notes are capped at 4000 characters. For example, 3990 existing
                        // characters plus a newline plus a 20-character comment go over 4000 and
                        // are cut to 4000, which drops the end of the new comment.
                        if (commentValue.Length > 4000) commentValue = commentValue.Substring(0, 4000);
                        emo[null, Constants.Property_Notes].Value = commentValue;
                    }
                    if (isMark == true)
                    {
                        // ActualEndDate is set only on completion, and only when the class defines
                        // that property.
                        if (emo.ContainsProperty(null, Constants.Property_ActualEndDate))
                            emo[null, Constants.Property_ActualEndDate].Value = DateTime.UtcNow;
                    }

                    // check if relationship is set
                    if (isMark == true && portalSettings.EndUserPortalSettings.ManualActivityCompletedRelationshipId != Guid.Empty && sdkService.CacheHelper.EMOCurrentUser != null)
                    {
                        var userCompletedRel = sdkService.EmgCache.MPCache.RelationshipCache[portalSettings.EndUserPortalSettings.ManualActivityCompletedRelationshipId];

                        var emop = new EnterpriseManagementObjectProjection(emo);
                        emop.Add(sdkService.CacheHelper.EMOCurrentUser.Object, userCompletedRel.Target);
                        emop.Commit();
                    }
                    else
                    {
                        emo.Commit();
                    }
                });
                return new StatusCodeResult((int)HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Checks or unchecks a checklist task, keeping its comment, completed date and
        /// completed-by links in step with the new state.
        /// </summary>
        public ActionResult SetCheckListTask([FromBody] SetCheckListTaskDataModel model)
        {
            using (Tracer tracer = new Tracer())
            {
                sdkService.RunImpersonated(() =>
                {
                    Guid objectId = model.objectId;
                    bool isCompleted = model.isCompleted;
                    string commentText = model.commentText;

                    var emop = sdkService.GetEMOPByEMOId(objectId, Constants.TP_Jaldania_ChecklistTask_ProjectionType);
                    var userCompletedRel = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_Jaldania_ChecklistTaskCompletedBy];

                    emop.Object[null, Constants.Property_IsCompleted].Value = isCompleted;
                    // The comment is stored only when completing; unchecking clears it to an empty
                    // string.
                    emop.Object[null, Constants.Property_Comment].Value = isCompleted ? commentText : "";
                    if (isCompleted == true)
                    {
                        // The completed-by link needs a current user object, but the completed
                        // date is set either way.
                        if (sdkService.CacheHelper.EMOCurrentUser != null)
                            emop.Add(sdkService.CacheHelper.EMOCurrentUser.Object, userCompletedRel.Target);
                        emop.Object[null, Constants.Property_CompletedDate].Value = DateTime.UtcNow;
                    }
                    else
                    {
                        // remove relationship

                        emop.Object[null, Constants.Property_CompletedDate].Value = null;

                        // Unchecking removes every completed-by link, not just the first one.
                        foreach (var rel in emop[userCompletedRel.Target])
                        {
                            rel.Remove();
                        }
                    }

                    emop.Commit();
                });
                return new StatusCodeResult((int)HttpStatusCode.OK);
            }
        }

        [HttpPost]
        public EMObjectUpdatable CommitObject([FromBody] EMObjectUpdatable emobject)
        {
            using (Tracer tracer = new Tracer())
            {
                // A missing body fails here, before any impersonated call is made.
                if (emobject == null)
                {
                    throw new ArgumentNullException("emobject", "Please provide value or check converter logs");
                }
                
                sdkService.RunImpersonated(() =>
                {
                    // Commit changes
                    emobject.Commit(sdkService);
                });

                // The posted instance is returned after its Commit has run.
                return emobject;
            }
        }

        /// <summary>
        /// Returns the object's child activities as EMObjects, each wrapped through EMOWraperPortal
        /// in end-user mode.
        /// </summary>
        public IList<EMObject> GetActivities(Guid objectId)
        {
            using (Tracer tracer = new Tracer())
            {
                EMOWraperPortal emowraper = new EMOWraperPortal(sdkService, true, false);
                return sdkService.GetChildActivities(objectId, emowraper, ViewModeEnum.EndUser, true);
            }
        }

        /// <summary>
        /// objectId is the attachment to delete and wiId is the work item that receives a
        /// file-deleted action-log entry.
        /// </summary>
        public void RemoveAttachment(Guid objectId, Guid wiId)
        {
            using (Tracer tracer = new Tracer())
            {
                // Both ids are checked before impersonation, so an empty one throws without
                // contacting the management group.
                if (objectId == Guid.Empty)
                {
                    throw new ArgumentException("objectId must be set");
                }
                if (wiId == Guid.Empty)
                {
                    throw new ArgumentException("wiId must be set");
                }

                sdkService.RunImpersonated(() =>
                {
                    // Remove the attachment
                    var emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, ObjectQueryOptions.Default);
                    sdkService.RemoveEmo(emo);

                    // Create a log action
                    var emoWi = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(wiId, ObjectQueryOptions.Default);
                    var emopWI = new EnterpriseManagementObjectProjection(emoWi);

                    ManagementPackRelationship rel;
                    // The removed attachment's DisplayName is read from the instance loaded before
                    // RemoveEmo and becomes the text of the log entry.
                    var newActionLogEmo = sdkService.CreateActionLogEntry(emoWi, out rel, emo.DisplayName, Constants.Enum_System_WorkItem_ActionLogEnum_FileDeleted);
                    emopWI.Add(newActionLogEmo, rel.Target);
                    // The work item with its new action-log link is saved with Overwrite rather
                    // than Commit.
                    emopWI.Overwrite();
                });
            }
        }

    }
}
