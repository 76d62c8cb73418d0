using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.Extensions.Localization;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.dotnet;
using obsaLin.ITSMPortal.Helpers.MVC;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.Settings;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.ServiceCatalog;
using Microsoft.AspNetCore.Builder;
using obsaLin.ITSMPortal.Models.Forms;
using obsaLin.ITSMPortal.Models.MVC;
using projectionConstants = obsaLin.ITSMPortal.Shared.Helpers.Constants;



namespace obsaLin.ITSMPortal.Models.SDK {
    /// <summary>
    /// Service that acts for the signed-in web user against the management group: impersonation,
    /// user and role lookups, form contexts, new ticket preparation, attachments, action logs,
    /// history, navigation and templates.
    /// </summary>
    public class SdkService : ISdkService {
        IStringLocalizer<GlobalStrings> globalLocalizer;
        ITSMPortalSettings options;
        ICacheHelper cacheHelper;
        RequestLocalizationOptions localizationOpts;
        IHttpContextAccessor httpContextAccessor;
        Microsoft.AspNetCore.Hosting.IHostingEnvironment hostingEnv;
        readonly obsaLin.ITSMPortal.Models.Cache.ITypedMemoryCache<obsaLin.ITSMPortal.Models.Forms.FormModel> formModelCache;
        readonly obsaLin.ITSMPortal.Models.Cache.ITypedMemoryCache<obsaLin.ITSMPortal.Models.SDK.SCSMViewParser> viewCache;

        readonly IEmgCache _emgCache;
        readonly EmgConnectionManager _emgConnectionManager;

        /// <summary>
        /// Filled on the first GetAnonymousUser call and then reused for the lifetime of this
        /// instance.
        /// </summary>
        EnterpriseManagementObject _anonymousUserObject;
        Guid _instanceId = Guid.NewGuid();

        public Guid InstanceId
        {
            get {
                return _instanceId;
            }
        }

        ISession session {
            get {
                return httpContextAccessor.HttpContext?.Session;
            }
        }

        public SdkService(Microsoft.Extensions.Options.IOptions<ITSMPortalSettings> optionsAccessor, ICacheHelper cacheHelper, ITypedMemoryCache<FormModel> formModelCache, ITypedMemoryCache<SCSMViewParser> viewCache, Microsoft.Extensions.Options.IOptions<RequestLocalizationOptions> locOptions, IHttpContextAccessor httpContextAccessor, Microsoft.AspNetCore.Hosting.IHostingEnvironment env, IStringLocalizer<GlobalStrings> globalLocalizer, IFileHelper fileHelper, IEmgCache emgCache, EmgConnectionManager emgConnectionManager) {
            using (new Tracer(".ctor")) {
                this.options = optionsAccessor.Value;
                this.cacheHelper = cacheHelper;
                this.localizationOpts = locOptions.Value;
                this.httpContextAccessor = httpContextAccessor;
                this.globalLocalizer = globalLocalizer;
                this.hostingEnv = env;
                this._emgCache = emgCache;
                this._emgConnectionManager = emgConnectionManager;
                this.FileHelper = fileHelper;
                this.formModelCache = formModelCache;
                this.viewCache = viewCache;
            }
        }

        public IStringLocalizer<GlobalStrings> GlobalLocalizer {
            get {
                return globalLocalizer;
            }
        }
        public RequestLocalizationOptions Localization {
            get {
                return this.localizationOpts;
            }
        }

        public ICacheHelper CacheHelper {
            get {
                return cacheHelper;
            }
        }
        public IFileHelper FileHelper {
            get;
        }
        public ITSMPortalSettings PortalSettings {
            get {
                return this.options;
            }
        }

        /// <summary>
        /// Culture of the current request
        /// </summary>
        public CultureInfo UserCulture {
            get {
                return httpContextAccessor.HttpContext.Features.Get<Microsoft.AspNetCore.Localization.IRequestCultureFeature>().RequestCulture.Culture;
            }
        }

        /// <summary>
        /// UI culture of the current request
        /// </summary>
        public CultureInfo UserUICulture {
            get {
                return httpContextAccessor.HttpContext.Features.Get<Microsoft.AspNetCore.Localization.IRequestCultureFeature>().RequestCulture.UICulture;
            }
        }

        public ISession Session {
            get {
                return session;
            }
        }


        /// <summary>
        /// Runs the action as the web user's Windows identity. With no HTTP context it runs under
        /// the service account. If the thread is already impersonating, it runs the action directly
        /// rather than impersonating a second time.
        /// </summary>
        public void RunImpersonated(Action action) {
            using (var trace = new Tracer("RunImpersonated", "Security")) {
                if (httpContextAccessor.HttpContext == null) {
                    trace.WriteTrace(LogTraceLevel.Debug, "No impersonation because call is anonymous, execute under current service account");
                    action();
                    return;
                }
                using (WindowsIdentity wi = WindowsIdentity.GetCurrent()) {
                    // WindowsIdentity.ImpersonationLevel throws under Mono, so only there the token decides: it is the
                    // effective uid, and the portal runs as root (uid 0, the token Impersonate(IntPtr.Zero) reverts to), so
                    // any other token is an impersonation, as the level Impersonation says on Windows.
                    var impersonationLevel = Type.GetType("Mono.Runtime") == null ? wi.ImpersonationLevel
                        : wi.Token != IntPtr.Zero ? TokenImpersonationLevel.Impersonation : TokenImpersonationLevel.None;
                    trace.WriteTrace(LogTraceLevel.Debug, "Current identity context:\r\nUserName: {0}\r\nImpersonationLevel: {1}\r\nIsAuthenticated: {2}\r\n", wi.Name, impersonationLevel, wi.IsAuthenticated);
                    if (wi.IsAuthenticated && impersonationLevel == TokenImpersonationLevel.Impersonation) {
                        trace.WriteTrace(LogTraceLevel.Info, "User already impersonated");
                        action();
                        return;
                    }
                }
                // From here on, a request without a WindowsIdentity throws. The generic overload
                // instead runs such a request under the service account.
                if (httpContextAccessor.HttpContext == null || httpContextAccessor.HttpContext.User == null || !(httpContextAccessor.HttpContext.User.Identity is WindowsIdentity)) {
                    // When anonymous access is enabled, the message points to the IISSiteName
                    // setting, because that is where the user context is expected to come from.
                    if (IsAnonymous && PortalSettings.EndUserPortalSettings.EnableAnonymousAccess) {
                        throw new Exception("No user context found match for impersonation, please refer to documentation and check IISSiteName setting in appsettings.json");
                    }
                    else {
                        throw new Exception("No user context found match for impersonation");
                    }
                }
                WindowsIdentity identity = (WindowsIdentity)httpContextAccessor.HttpContext.User.Identity;
                trace.WriteTrace(LogTraceLevel.Info, "Impersonate using {0}", identity.Name);
                // Collecting the session keys costs work, so it happens only at Debug trace level.
                if (trace.TraceLevel == LogTraceLevel.Debug) {
                    trace.WriteTrace(LogTraceLevel.Debug, "Thread Info:\r\nCurrentPrincipal: {0}\r\nManagedThreadId: {1}\r\n", System.Threading.Thread.CurrentPrincipal.Identity?.Name, System.Threading.Thread.CurrentThread.ManagedThreadId);
                    trace.WriteTrace(LogTraceLevel.Debug, "Session Info:\r\nId: {0}\r\nKeys: {1}\r\n", httpContextAccessor.HttpContext.Session.Id, string.Join(";", httpContextAccessor.HttpContext.Session.Keys.ToArray()));
                }
                // Disposing the impersonation context restores the previous thread identity, even
                // if the action throws.
                using (identity.Impersonate()) {
                    action();
                }
            }
        }

        /// <summary>
        /// Behaves like RunImpersonated(Action), with one difference: a non-Windows HTTP identity
        /// runs under the service account instead of throwing.
        /// </summary>
        public T RunImpersonated<T>(Func<T> action) {
            using (var trace = new Tracer("RunImpersonated", "Security")) {
                if (httpContextAccessor.HttpContext == null) {
                    trace.WriteTrace(LogTraceLevel.Debug, "No impersonation because call is anonymous, execute under current service account");
                    return action();
                }
                // Throws if HttpContext.User is null, because the null check further down is
                // reached only after this line.
                IIdentity httpIdentity = httpContextAccessor.HttpContext.User.Identity;
                if (!(httpIdentity is WindowsIdentity)) {
                    trace.WriteTrace(LogTraceLevel.Debug, "No impersonation because call is anonymous, execute under current service account");
                    return action();
                }
                using (WindowsIdentity wi = WindowsIdentity.GetCurrent()) {
                    // Reading the identity names is for logging only, so any failure while tracing
                    // is ignored.
                    try {
                        trace.WriteTrace(LogTraceLevel.Debug, "Current windows identity:\r\nUserName: {0}\r\nImpersonationLevel: {1}\r\nIsAuthenticated: {2}", wi.Name, wi.ImpersonationLevel, wi.IsAuthenticated);
                        trace.WriteTrace(LogTraceLevel.Debug, "Current HTPPContext identity:\r\nUserName: {0}\r\nAuthenticationType: {1}\r\nIsAuthenticated: {2}", httpIdentity.Name, httpIdentity.AuthenticationType, httpIdentity.IsAuthenticated);
                    }
                    catch { }

                    // Under Mono ImpersonationLevel throws; a token other than root's uid 0 is an impersonation (see above).
                    if (wi.IsAuthenticated && (Type.GetType("Mono.Runtime") == null ? wi.ImpersonationLevel == TokenImpersonationLevel.Impersonation : wi.Token != IntPtr.Zero)) {
                        trace.WriteTrace(LogTraceLevel.Info, "User already impersonated");
                        return action();
                    }
                }

                // This guard repeats checks already made above. With the current early returns, it
                // cannot throw.
                if (httpContextAccessor.HttpContext == null || httpContextAccessor.HttpContext.User == null || !(httpContextAccessor.HttpContext.User.Identity is WindowsIdentity)) {
                    throw new Exception("No user context found match for impersonation");
                }
                var identity = (WindowsIdentity)httpContextAccessor.HttpContext.User.Identity;
                trace.WriteTrace(LogTraceLevel.Info, "Impersonate using {0}", identity.Name);
                if (trace.TraceLevel == LogTraceLevel.Debug) {
                    trace.WriteTrace(LogTraceLevel.Debug, "Thread Info:\r\nCurrentPrincipal: {0}\r\nManagedThreadId: {1}\r\n", System.Threading.Thread.CurrentPrincipal.Identity?.Name, System.Threading.Thread.CurrentThread.ManagedThreadId);
                    trace.WriteTrace(LogTraceLevel.Debug, "Session Info:\r\nId: {0}\r\nKeys: {1}\r\n", httpContextAccessor.HttpContext.Session.Id, string.Join(";", httpContextAccessor.HttpContext.Session.Keys.ToArray()));
                }
                using (identity.Impersonate()) {
                    return action();
                }
            }
        }

        /// <summary>
        /// Clear object cache and list cache
        /// </summary>
        public void Clear() {
            cacheHelper.Clear();
        }

        /// <summary>
        /// Get access to underling EnterpriseManagementGroup object. Please use with Impersonated call!
        /// </summary>
        public EnterpriseManagementGroup MG {
            get {
                using (new Tracer("MG", "MG")) {
                    return EmgCache.Emg;
                }
            }
        }

        /// <summary>
        /// Get access to underling EnterpriseManagementGroup object which belongs to application pool account.
        /// </summary>
        public EmgCachedModel EmgCache {
            get {
                using (new Tracer("EmgCache", "MG")) {

                    return _emgCache.Get();
                }

            }
        }

        /// <summary>
        /// Get access to underling EnterpriseManagementGroup object.
        /// </summary>
        public EmgCachedModel EmgCacheImpersonated {
            get {
                using (new Tracer("EmgCacheImpersonated", "MG")) {

                    // The cache Get is done under the web user's identity, so the connection is
                    // taken as that user.
                    return RunImpersonated(() => {
                        return _emgCache.Get();
                    });
                }

            }
        }

        /// <summary>
        /// Check membership of logged-in user in specific SCSM profiles
        /// </summary>
        public bool IsUserInProfile(UserRoleProfileEnum userProfile) {
            using (var trace = new Tracer("IsUserInProfile", userProfile)) {
                try {
                    // The profile check runs under the user's identity, so the answer applies to
                    // that user and not to the pool account.
                    return RunImpersonated(() => {

                        switch (userProfile) {
                        case UserRoleProfileEnum.ActivityImplementer:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ActivityImplementer);
                        case UserRoleProfileEnum.Administrator:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_Administrator);
                        case UserRoleProfileEnum.AdvancedOperator:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_AdvancedOperator);
                        case UserRoleProfileEnum.Author:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_Author);
                        case UserRoleProfileEnum.ChangeInitiator:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ChangeInitiator);
                        case UserRoleProfileEnum.ChangeManager:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ChangeManager);
                        case UserRoleProfileEnum.EndUser:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_EndUser);
                        case UserRoleProfileEnum.ImpliedActivityEditor:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ImpliedActivityEditor);
                        case UserRoleProfileEnum.ImpliedConfigItemCustodian:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ImpliedConfigItemCustodian);
                        case UserRoleProfileEnum.ImpliedIncidentAffectedUser:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ImpliedIncidentAffectedUser);
                        case UserRoleProfileEnum.ImpliedPrimaryComputerUser:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ImpliedPrimaryComputerUser);
                        case UserRoleProfileEnum.ImpliedReviewer:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ImpliedReviewer);
                        case UserRoleProfileEnum.ImpliedUserPreference:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ImpliedUserPreference);
                        case UserRoleProfileEnum.IncidentResolver:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_IncidentResolver);
                        case UserRoleProfileEnum.Operator:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_Operator);
                        case UserRoleProfileEnum.ProblemAnalyst:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ProblemAnalyst);
                        case UserRoleProfileEnum.ReadOnlyOperator:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ReadOnlyOperator);
                        case UserRoleProfileEnum.ReleaseManager:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ReleaseManager);
                        case UserRoleProfileEnum.ServiceRequestAnalyst:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_ServiceRequestAnalyst);
                        case UserRoleProfileEnum.Workflow:
                            return this.MG.Security.IsUserInProfile(projectionConstants.SecProfile_Workflow);
                        default:
                            return false;

                        }
                    });
                }
                catch {
                    return false;
                }
            }
        }

        /// <summary>
        /// Are user in specific service manager role
        /// </summary>
        public bool IsUserInSMRole(Guid roleId) {
            using (var trace = new Tracer("IsUserInSMRole", roleId)) {
                return RunImpersonated(() => {
                    // A null role list counts as "not in role".
                    Guid[] userRoles = EmgCache.GetSmUserRoles(this);
                    if (userRoles == null)
                        return false;
                    return userRoles.Contains(roleId);
                });
            }
        }


        /// <summary>
        /// Are user in specific service manager role
        /// </summary>
        public bool IsUserInSMRole(Guid roleId, string userName) {
            using (var trace = new Tracer("IsUserInSMRole", userName)) {

                bool isSystemIdentity = false;
                using (WindowsIdentity wi = WindowsIdentity.GetCurrent()) {
                    // A SYSTEM identity is left as it is. Reverting it to the process token would
                    // gain nothing.
                    isSystemIdentity = wi.IsSystem;
                }
                WindowsImpersonationContext impersonatedUser = null;
                try {
                    if (!isSystemIdentity) {
                        //reset asp.net impersonation so that we use the application pool account
                        trace.WriteTrace(LogTraceLevel.Info,"Revert to application pool account");
                        // Impersonating IntPtr.Zero reverts the thread to the process token.
                        // Disposing the returned context in the finally block restores the web
                        // user.
                        impersonatedUser = WindowsIdentity.Impersonate(IntPtr.Zero);
                    }
                    var userRoles = MG.Security.GetUserRolesForOperationAndUser(projectionConstants.Operation_Object__Get, userName).ToArray();
                    return userRoles.Contains(roleId);
                }
                finally {
                    if (impersonatedUser != null) {
                        impersonatedUser.Dispose();

                    }
                }
            }
        }

        /// <summary>
        /// Get projection of current user from user object by sid
        /// </summary>
        public EnterpriseManagementObjectProjection GetCurrentUserByToken(EnterpriseManagementGroup mg) {
            using (var trace = new Tracer("GetCurrentUserByToken")) {
                EnterpriseManagementObjectProjection currentUserProjection = null;
                if (IsAnonymous) {
                    trace.WriteTrace(LogTraceLevel.Debug, "Anonymous call");
                    var anonUser = GetAnonymousUser();
                    if (anonUser != null) {
                        trace.WriteTrace(LogTraceLevel.Debug, "Using anonynouse user {0}", anonUser.DisplayName);
                    }

                    // If no anonymous user is configured, anonUser is null and goes straight into
                    // the projection constructor.
                    return new EnterpriseManagementObjectProjection(anonUser);
                }
                else {
                    var typeProjectionUserSip = _emgCache.Get().MPCache.TypeProjectionCache[projectionConstants.TP_obsaLin_ITSMPortal_Analyst_UserWithAddress_Projection];


                    var crit = new ObjectProjectionCriteria(string.Format(projectionConstants.CriteriaGetCurrentUserByToken), typeProjectionUserSip, mg);
                    currentUserProjection = mg.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(crit, ObjectQueryOptions.Default).FirstOrDefault();
                    return currentUserProjection;
                }
            }
        }

        public EnterpriseManagementObjectProjection GetCurrentUser() {
            using (var trace = new Tracer("GetCurrentUser")) {
                if (IsAnonymous) {
                    trace.WriteTrace(LogTraceLevel.Debug, "Anonymous call");
                    var anonUser = GetAnonymousUser();
                    if (anonUser != null) {
                        trace.WriteTrace(LogTraceLevel.Debug, "Using anonynouse user {0}", anonUser.DisplayName);
                    }

                    return new EnterpriseManagementObjectProjection(anonUser);
                }
                else {
                    // Connects in the request's UI culture, so display names and enum texts come
                    // back localized.
                    return RunImpersonated(() => {
                        var cultureInfo = httpContextAccessor.HttpContext.Features.Get<Microsoft.AspNetCore.Localization.IRequestCultureFeature>().RequestCulture.UICulture;
                        var emg = _emgConnectionManager.Connect(cultureInfo);

                        EnterpriseManagementObjectProjection currentUserProjection = null;

                        //get user from cmdb
                        currentUserProjection = GetCurrentUserByToken(emg);
                        trace.WriteTrace(LogTraceLevel.Debug, "User from SDK: {0}", currentUserProjection != null ? currentUserProjection.Object.DisplayName : "null");
                        try {
                            // The real group user name is logged only. A failure here must not
                            // break user resolution.
                            trace.WriteTrace(LogTraceLevel.Debug, "Real management group user: {0}", emg.GetUserName());
                        }
                        catch { }
                        if (currentUserProjection != null) {
                            var typeProjectionUserSip = _emgCache.Get().MPCache.TypeProjectionCache[projectionConstants.TP_obsaLin_ITSMPortal_Analyst_UserWithAddress_Projection];


                            // Only notification addresses with ChannelName "SIP" count. The first
                            // one with a non-empty TargetAddress becomes the cached SIP address,
                            // and the rest are ignored.
                            IList<IComposableProjection> addresses = currentUserProjection[typeProjectionUserSip["NotificationAddress"].TargetEndpoint, typeProjectionUserSip["NotificationAddress"].TargetConstraint];
                            foreach (IComposableProjection emo in addresses.Where((emo) => {
                                return ((string)emo.Object[null, "ChannelName"].Value) == "SIP";
                            })) {
                                if (!string.IsNullOrEmpty((string)emo.Object[null, "TargetAddress"].Value)) {
                                    cacheHelper.UserSipAddress = (string)emo.Object[null, "TargetAddress"].Value;
                                    break;
                                }

                            }
                        }
                        // The photo is read after the SIP lookup and is also read when the user
                        // was not found.
                        obsaLin.ITSMPortal.Helpers.API.ActiveDirectoryHelper.ReadUserFoto(cacheHelper);

                        return currentUserProjection;
                    });
                }
            }
        }

        /// <summary>
        /// Delete object from CMDB. Please use it for problematic objects only
        /// </summary>
        public void RemoveEmo(EnterpriseManagementObject emo) {
            using (new Tracer("RemoveEmo")) {
                var discoData = new Microsoft.EnterpriseManagement.ConnectorFramework.IncrementalDiscoveryData();
                discoData.Remove(emo);
                discoData.Commit(this.MG);
            }
        }


        /// <summary>
        /// Get history records for CMDB object by unique id
        /// </summary>
        public IList<EnterpriseManagementObjectHistoryTransaction> GetObjectHistory(Guid objectId) {
            using (new Tracer("GetObjectHistory")) {
                var emg = _emgCache.Get().Emg;
                // The object is fetched without properties, because only its identity is needed to
                // read the history transactions.
                var history = emg.EntityObjects.GetObjectHistoryTransactions(emg.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None)));
                return history;
            }
        }

        /// <summary>
        /// Get EMO projection by projectionId
        /// </summary>
        public EnterpriseManagementObjectProjection GetEMOPByEMOId(Guid emo, Guid targetTypeProjectionId) {
            return this.MG.EntityObjects.GetEMOPByEMOId(emo, this._emgCache.Get().MPCache.TypeProjectionCache[targetTypeProjectionId]);
        }

        /// <summary>
        /// Load all child activities recursively
        /// </summary>
        /// <param name="wrappedObject">Object where activities should be added</param>
        public void LoadChildActivities(Guid objectId, EMObject wrappedObject) {
            using (new Tracer("LoadChildActivities")) {
                var wraper = new EMOWraperPortal(this, true);
                var relWIContainsActivity = _emgCache.Get().MPCache.RelationshipCache[projectionConstants.Rel_System_WorkItemContainsActivity];
                var projection = GetEMOPByEMOId(objectId, projectionConstants.TP_obsaLin_ITSMPortal_Analyst_WorkItemActivities_Projection);
                if (projection[relWIContainsActivity.Target].Count > 0) {
                    var activitiesCollection = new List<EMObject>();
                    foreach (var emop in projection[relWIContainsActivity.Target]) {
                        var wrappedActivity = wraper.WrapObject(emop.Object);
                        LoadChildActivities(emop.Object.Id, wrappedActivity);
                        activitiesCollection.Add(wrappedActivity);
                    }
                    wrappedObject.Add("Activities", activitiesCollection);
                }
            }
        }


        /// <summary>
        /// Get child activities for Work Item
        /// </summary>
        public List<EMObject> GetChildActivities(Guid objectId, Shared.EMO.EMOWraper wraper, ViewModeEnum viewMode, bool isRecursive) {
            using (var trace = new Tracer("GetChildActivities")) {
                ManagementPackRelationship relationshipWIContainsActivity = _emgCache.Get().MPCache.RelationshipCache[projectionConstants.Rel_System_WorkItemContainsActivity, MG];
                // In recursive mode every nested containment link is loaded in one call. The tree
                // is then rebuilt in memory from the source ids.
                IList<EnterpriseManagementRelationshipObject<EnterpriseManagementObject>> allActivities = MG.EntityObjects.GetRelationshipObjectsWhereSource<EnterpriseManagementObject>(objectId, relationshipWIContainsActivity, DerivedClassTraversalDepth.None, isRecursive ? TraversalDepth.Recursive : TraversalDepth.OneLevel, ObjectQueryOptions.Default);
                if (isRecursive) {
                    trace.WriteTrace(LogTraceLevel.Info,"Load activities recursive");
                    return GetHierarhievalActivities(wraper, objectId, allActivities, viewMode);
                }
                else {
                    trace.WriteTrace(LogTraceLevel.Info,"Load activities with one level");
                    List<EMObject> retVal = new List<EMObject>();
                    foreach (var activity in allActivities) {
                        retVal.Add(wrapActivity(wraper, activity.TargetObject, viewMode));
                    }
                    return retVal;
                }
            }
        }

        /// <summary>
        /// Get recursively hierarhieval activities
        /// </summary>
        List<EMObject> GetHierarhievalActivities(EMOWraper wraper, Guid parentObjectId, IList<EnterpriseManagementRelationshipObject<EnterpriseManagementObject>> allActivities, ViewModeEnum viewMode) {
            using (new Tracer("GetHierarhievalActivities")) {
                List<EMObject> retVal = new List<EMObject>();
                // Records whether any activity has an integer SequenceId. This decides how
                // activities without a SequenceId are ordered.
                bool isSequenceId = allActivities.Any((relObj) => {
                    var value =relObj.TargetObject[null, "SequenceId"].Value ;
                    return value is int;
                });
                
                // Sort key: SequenceId when present. Otherwise int.MaxValue if siblings are
                // sequenced, which puts unsequenced items last. Otherwise the Id string. Example:
                // sequences 2, 0 and none give the order 0, 2, none.
                foreach (var activity in from relObj in allActivities where relObj.SourceObject.Id == parentObjectId orderby  relObj.TargetObject[null, "SequenceId"].Value != null ? (object)(int)relObj.TargetObject[null, "SequenceId"].Value : isSequenceId? (object)int.MaxValue: relObj.TargetObject[null, "Id"].Value   select relObj) {

                    var emo = wrapActivity(wraper, activity.TargetObject, viewMode);
                    var targetObjectId = activity.TargetObject.Id;
                    // Recurses only when the activity is itself the source of a containment link.
                    // Leaves therefore get no "Activities" key.
                    if (allActivities.Where((relObj) => {
                        return (relObj.SourceObject.Id == targetObjectId);
                    }).Count() > 0) {
                        emo.Add("Activities", GetHierarhievalActivities(wraper, targetObjectId, allActivities, viewMode));
                    }
                    retVal.Add(emo);
                }
                return retVal;
            }
        }

        /// <summary>
        /// This method wraps a child activity into an object which contains all properties required for UI.
        /// </summary>
        EMObject wrapActivity(EMOWraper wraper, EnterpriseManagementObject acivitiy, ViewModeEnum viewMode) {
            using (var trace = new Tracer("wrapActivity")) {
                EMObject wrappedActivity = null;
                trace.WriteTrace(LogTraceLevel.Debug, "Wrap activity {0}", acivitiy[null, "Id"].Value);

                trace.WriteTrace(LogTraceLevel.Debug, "Load Assigned To For Activities");
                ManagementPackClass reviewActivityClass = _emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Activity_ReviewActivity, MG];
                if (acivitiy.IsInstanceOf(reviewActivityClass)) {
                    var formProcessor = new SCSMFormProcessor(viewMode, this, hostingEnv, formModelCache, this.httpContextAccessor);
                    var formModel = formProcessor.GetFormModelByClass(reviewActivityClass.Id);
                    var typeProjection = _emgCache.Get().MPCache.TypeProjectionCache[formModel.TargetTypeProjectionName];
                    wrappedActivity = wraper.WrapObject(MG.EntityObjects.GetEMOPByEMOId(acivitiy.Id, typeProjection), typeProjection);
                }
                else {
                    wrappedActivity = wraper.WrapObject(acivitiy);
                    var assignmentTarget = _emgCache.Get().MPCache.RelationshipCache[projectionConstants.Rel_System_WorkItemAssignedToUser, MG];
                    var assignUsers = MG.EntityObjects.GetRelationshipObjectsWhereSource<EnterpriseManagementObject>(acivitiy.Id, assignmentTarget, DerivedClassTraversalDepth.None, TraversalDepth.OneLevel, ObjectQueryOptions.Default);
                    if (assignUsers.Count > 0) {
                        // When several assigned users exist, only the first link is shown.
                        wrappedActivity.Add("AssignedUser", wraper.WrapObject(assignUsers.FirstOrDefault().TargetObject));
                    }
                }
                // Marks the wrapped activity with the activities projection and its alias. Later
                // saves and template code read the "$MergedTypeProjection$" key.
                wrappedActivity.Add("$MergedTypeProjection$", new Dictionary<string, object>() { { "TypeProjectionId", projectionConstants.TP_obsaLin_ITSMPortal_Analyst_WorkItemActivities_Projection }, { "Alias", "Activities" } });
                return wrappedActivity;
            }
        }

        /// <summary>
        /// Get SLA instance information of a work item by id
        /// </summary>
        public List<EMObject> GetSLAInfo(Guid objectId) {
            using (new Tracer("GetSLAInfo", objectId)) {
                var wraper = new EMOWraperPortal(this, true);
                var relWIHasSLAInfo = this.EmgCache.MPCache.RelationshipCache[projectionConstants.Rel_System_WorkItemHasSLAInstanceInformation];
                // SLA objects are read without properties here, because only their ids are needed
                // to build the projection criteria below.
                var allRelatedSLAObjects = this.MG.EntityObjects.GetRelationshipObjectsWhereSource<EnterpriseManagementObject>(objectId, relWIHasSLAInfo, DerivedClassTraversalDepth.None, TraversalDepth.OneLevel, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None));
                var typeProjectionSLAInstance = _emgCache.Get().MPCache.TypeProjectionCache[projectionConstants.TP_obsaLin_ITSMPortal_Analyst_SLAInstanceInformation_Projection];
                var criteriaIds = allRelatedSLAObjects.Select((relObj) => { return $"<Value>{relObj.TargetObject.Id}</Value>"; });
                // With no related SLA objects the query is skipped, since an empty value list
                // would make the criteria invalid. An empty list is returned.
                if (criteriaIds.Count() > 0) {
                    var criteria = new ObjectProjectionCriteria(string.Format(projectionConstants.CriteriaGetObjectsByIds, string.Join("", criteriaIds)), typeProjectionSLAInstance, this.MG);
                    var reader = MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria, ObjectQueryOptions.Default);
                    return wraper.WrapEmopReader(reader, typeProjectionSLAInstance);
                }
                else {
                    return new List<EMObject>();
                }
            }
        }

        /// <summary>
        /// Set key properties before save
        /// </summary>
        public void PrepareNewEmop(EnterpriseManagementObjectProjection emop) {
            using (new Tracer("PrepareNewEmop")) {
                if (emop == null)
                    throw new ArgumentNullException("emop");

                if (!emop.Object.IsNew)
                    throw new ArgumentException("We can prepare only new EMOP", "emop");

                //for all Work Items
                if (emop.Object.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem])) {

                    // Source is filled only when the class has the property and the caller left it
                    // empty. Both ServiceRequest and Incident get the Portal source value.
                    if (emop.Object.ContainsProperty(null, "Source") && emop.Object[null, "Source"].Value == null) {
                        if (emop.Object.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_ServiceRequest])) {
                            emop.Object[null, "Source"].Value = _emgCache.Get().MPCache.EnumerationCache[projectionConstants.Enum_ServiceRequestSourceEnum_Portal];
                        }
                        else if (emop.Object.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Incident])) {
                            emop.Object[null, "Source"].Value = _emgCache.Get().MPCache.EnumerationCache[projectionConstants.Enum_IncidentSourceEnum_Portal];
                        }
                    }

                    //update statusses for SCSM 2012 portal
                    if (emop.Object.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Incident])) {
                        // Status is always overwritten for incidents, service requests and
                        // problems, whatever the caller set.
                        emop.Object[null, "Status"].Value = _emgCache.Get().MPCache.EnumerationCache[projectionConstants.Enum_IncidentStatusEnum_Active];
                    }
                    else if (emop.Object.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_ServiceRequest])) {
                        emop.Object[null, "Status"].Value = _emgCache.Get().MPCache.EnumerationCache[projectionConstants.Enum_ServiceRequestStatusEnum_New];
                    }
                    else if (emop.Object.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Problem])) {
                        emop.Object[null, "Status"].Value = _emgCache.Get().MPCache.EnumerationCache[projectionConstants.Enum_ProblemStatusEnum_Active];
                    }
                    SetIdPrefix(emop.Object);
                    // Child activities inside the projection need the same prefix, display name
                    // and creator treatment as the parent.
                    SetIdPrefixToChildActivity(emop);
                    UpdateDisplayName(emop.Object);
                    SetWorkItemCreatedBy(emop);
                }
                else if (emop.Object.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_Knowledge_Article])) {
                    if (CacheHelper.EMOCurrentUser != null) {
                        // Knowledge articles store the creator as display-name text plus a UTC
                        // date. Nothing is set when the current user is unknown.
                        emop.Object[null, "CreatedBy"].Value = CacheHelper.EMOCurrentUser.Object.DisplayName;
                        emop.Object[null, "CreatedDate"].Value = DateTime.UtcNow;
                    }
                }
            }
        }

        /// <summary>
        /// Links the cached current user as creator. This is skipped silently when the current user
        /// is not known.
        /// </summary>
        void SetWorkItemCreatedBy(IComposableProjection emop) {
            if (CacheHelper.EMOCurrentUser != null) {
                var relWIAssignedUser = this._emgCache.Get().MPCache.RelationshipCache[projectionConstants.Rel_System_WorkItemCreatedByUser];
                var userObject = CacheHelper.EMOCurrentUser.Object;
                emop.Add(userObject, relWIAssignedUser.Target);
            }
        }

        /// <summary>
        /// Fills DisplayName only when it is empty, as "Id - Title". Example: Id "IR12" and Title
        /// "Printer" give "IR12 - Printer".
        /// </summary>
        void UpdateDisplayName(EnterpriseManagementObject emo) {
            if (String.IsNullOrEmpty((string)emo[null, "DisplayName"].Value)) {
                emo[null, "DisplayName"].Value = (string)emo[null, "Id"].Value + " - " + (string)emo[null, "Title"].Value;
            }
        }

        /// <summary>
        /// Set properties responsible for ID
        /// </summary>
        public void SetIdPrefix(EnterpriseManagementObject emo) {
            string prefix = "";
            if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Incident])) {
                var incSettings = MG.EntityObjects.GetObject<EnterpriseManagementObject>(new Guid("{613c9f3e-9b94-1fef-4088-16c33bfd0be1}"), ObjectQueryOptions.Default);
                prefix = (string)incSettings[null, "PrefixForId"].Value;
                // A new incident without a TierQueue gets the default tier queue from the incident
                // settings object.
                if (emo.IsNew && emo[null, "TierQueue"].Value == null) {
                    emo[null, "TierQueue"].Value = incSettings[null, "DefaultTierQueue"].Value;
                }
            }
            else if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_ServiceRequest])) {
                var setiings = MG.EntityObjects.GetObject<EnterpriseManagementObject>(new Guid("{fa662352-1660-33ae-6316-7fe1c9fecc6d}"), ObjectQueryOptions.Default);
                prefix = (string)setiings[null, "ServiceRequestPrefix"].Value;
            }
            else if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_ChangeRequest])) {
                var setiings = MG.EntityObjects.GetObject<EnterpriseManagementObject>(new Guid("{c7fe33bb-9760-3f88-59fc-0951e3221be4}"), ObjectQueryOptions.Default);
                prefix = (string)setiings[null, "SystemWorkItemChangeRequestIdPrefix"].Value;
            }
            else if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_ReleaseRecord])) {
                var setiings = MG.EntityObjects.GetObject<EnterpriseManagementObject>(new Guid("{6712c1b4-295c-1ac7-4726-d671f31ec4f4}"), ObjectQueryOptions.Default);
                prefix = (string)setiings[null, "SystemWorkItemReleaseRecordIdPrefix"].Value;
            }
            else if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Problem])) {
                var setiings = MG.EntityObjects.GetObject<EnterpriseManagementObject>(new Guid("{da0eeac9-9c85-e72b-f321-44a3fcec9c9a}"), ObjectQueryOptions.Default);
                prefix = (string)setiings[null, "ProblemIdPrefix"].Value;
            }
            else if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Activity])) {
                // In free licence mode, form-filling activities are always rejected. Checklist
                // activities are rejected only when the checklist licence is not Valid.
                if (CacheHelper.LicenseModel.IsInFreeMode) {
                    if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_Jaldania_Activity_FormFillingActivity])) {
                        throw new Exception("Form Filling Activities and Checklist Activities are not supported in the Free Edition of ITSM Portal");
                    }
                    else if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_Jaldania_WorkItem_Activity_ChecklistActivity])) {
                        if (CacheHelper.LicenseModel.CheckListActivityLicenseState != Helpers.Licensing.LicenseModel.LicenseStateEnum.Valid)
                            throw new Exception("Form Filling Activities and Checklist Activities are not supported in the Free Edition of ITSM Portal");
                    }
                }

                // The literal "AC" is replaced at once by the generic activity prefix from the
                // activity settings object.
                prefix = "AC";
                var targetSetting = MG.EntityObjects.GetObject<EnterpriseManagementObject>(projectionConstants.Class_System_GlobalSetting_ActivitySettings, ObjectQueryOptions.Default);
                prefix = (string)targetSetting[null, projectionConstants.Property_SystemWorkItemActivityIdPrefix].Value;

                if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Activity_ManualActivity])) {
                    prefix = (string)targetSetting[null, projectionConstants.Property_SystemWorkItemActivityManualActivityIdPrefix].Value;
                }
                else if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Activity_ReviewActivity])) {
                    prefix = (string)targetSetting[null, projectionConstants.Property_SystemWorkItemActivityReviewActivityIdPrefix].Value;
                }
                else if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Activity_ParallelActivity])) {
                    prefix = (string)targetSetting[null, projectionConstants.Property_SystemWorkItemActivityParallelActivityIdPrefix].Value;
                }
                else if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Activity_SequentialActivity])) {
                    prefix = (string)targetSetting[null, projectionConstants.Property_SystemWorkItemActivitySequentialActivityIdPrefix].Value;
                }
                else if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Activity_DependentActivity])) {
                    prefix = (string)targetSetting[null, projectionConstants.Property_SystemWorkItemActivityDependentActivityIdPrefix].Value;
                }
                else if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_Microsoft_SystemCenter_Orchestrator_RunbookAutomationActivity_Base])) {
                    prefix = (string)targetSetting[null, projectionConstants.Property_MicrosoftSystemCenterOrchestratorRunbookAutomationActivityBaseIdPrefix].Value;
                }
                else {
                    // Custom activity classes get a prefix from the capital letters of the last
                    // name segment: the first capital alone if there is one, otherwise the first
                    // and last. Example: "Foo.BarTaskActivity" gives "BA". A name with no capitals
                    // keeps the generic activity prefix.
                    string name = emo.GetLeastDerivedNonAbstractClass().Name;
                    name = name.Substring(name.LastIndexOf('.') + 1);
                    MatchCollection matches = Regex.Matches(name, "(\\p{Lu})", RegexOptions.Compiled);
                    if (matches.Count > 0) {
                        if (matches.Count == 1) {
                            prefix = matches[0].Value;
                        }
                        else {
                            prefix = matches[0].Value + matches[matches.Count - 1].Value;
                        }
                    }
                }
            }
            // Classes that match none of the branches get an empty prefix, so the Id stays
            // unchanged.
            emo[null, "Id"].Value = prefix + (string)emo[null, "Id"].Value;
        }

        /// <summary>
        /// Recurses through all nested contained activities, so every level is prepared the same
        /// way as the root work item.
        /// </summary>
        void SetIdPrefixToChildActivity(IComposableProjection objProjectionComponent) {
            foreach (var childProjObj in objProjectionComponent[_emgCache.Get().MPCache.RelationshipCache[projectionConstants.Rel_System_WorkItemContainsActivity].Target]) {
                SetIdPrefix(childProjObj.Object);
                UpdateDisplayName(childProjObj.Object);
                SetWorkItemCreatedBy(childProjObj);
                SetIdPrefixToChildActivity(childProjObj);
            }
        }

        /// <summary>
        /// Matches a favourite view by view id, by the current user's object id, and by a
        /// preference relationship whose target is the caller token [me]. All three conditions must
        /// hold.
        /// </summary>
        public ObjectProjectionCriteria GetFavViewCriteria(Guid viewId) {
            var currentUserProjection = CacheHelper.EMOCurrentUser;
            // A favourites query needs the cached CMDB user. Without it the method throws instead
            // of querying for every user.
            if (currentUserProjection == null)
                throw new Exception("Unable to find current user in CMDB");

            return new ObjectProjectionCriteria(
                $@"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.SupportingItem.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='SupportingItem' />
  <Reference Id='obsaLin.ITSMPortal.Analyst.Library' Version='0.0.0.2' PublicKeyToken='ba0c09c599f9f764' Alias='ITSMPortalAnalyst' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft>
            <Property>$Context/Property[Type='ITSMPortalAnalyst!obsaLin.ITSMPortal.Analyst.FavoriteView']/ViewId$</Property>
          </ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight>
            <Value>{viewId}</Value>
          </ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft>
            <Property>$Context/Property[Type='ITSMPortalAnalyst!obsaLin.ITSMPortal.Analyst.FavoriteView']/UserId$</Property>
          </ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight>
            <Value>{currentUserProjection.Object.Id}</Value>
          </ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft>
            <GenericProperty Path=""$Context/Path[Relationship='SupportingItem!System.UserHasPreference' SeedRole='Target']$"">Id</GenericProperty>
          </ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight>
            <Token>[me]</Token>
          </ValueExpressionRight>
        </SimpleExpression>
      </Expression>
    </And>
  </Expression>
</Criteria>", this._emgCache.Get().MPCache.TypeProjectionCache[projectionConstants.TP_obsaLin_ITSMPortal_Analyst_FavoriteViews], MG);
        }

        /// <summary>
        /// Merge two type projections using addtional aliases which could came from forms
        /// </summary>
        /// <param name="targetTp">Target type projection to add more components</param>
        /// <param name="emop">Emop projection component with configuration aliases for objects</param>
        /// <param name="mergeTpOrig">Merge type projection to merge</param>
        /// <param name="aliasToMerge">Alias to merge</param>
        public void AddTypeProjectionComponentsFromEmop(IComposableProjection emop, ITypeProjectionComponent targetTp, ITypeProjectionComponent mergeTpOrig, string aliasToMerge, SCSMFormProcessor formProcessor) {
            using (new Tracer("AddTypeProjectionComponentsFromEmop")) {
                if (targetTp == null)
                    throw new ArgumentNullException("targetTp");
                if (mergeTpOrig == null)
                    throw new ArgumentNullException("mergeTpOrig");

                // When the merge source is a ManagementPackTypeProjection, a new one built from it
                // is used, so the merges below act on that instance instead of the one passed in.
                var mergeTp = (mergeTpOrig as ManagementPackTypeProjection) != null ? new ManagementPackTypeProjection((ManagementPackTypeProjection)mergeTpOrig) : mergeTpOrig;
                ManagementPackTypeProjectionComponent mergeTpCompoent = (ManagementPackTypeProjectionComponent)mergeTp[aliasToMerge];
                // An unknown alias throws before anything is changed.
                if (mergeTpCompoent == null)
                    throw new ArgumentException("aliasToMerge", "Unable to find alias " + aliasToMerge);

                var collection = targetTp.GetComponentCollection();
                var objects = emop[mergeTpCompoent.TargetEndpoint];
                if (objects.Count > 0) {
                    foreach (var childObject in objects) {
                        FormModel childFormModel = formProcessor.GetFormModelCached(childObject.Object);
                        //let's specify which projection should be used for each nested component
                        if (!childFormModel.IsGeneric && !string.IsNullOrEmpty(childFormModel.TargetTypeProjectionName)) {
                            var tpCriteria = new ManagementPackTypeProjectionCriteria($"Name = '{childFormModel.TargetTypeProjectionName}'");
                            var tpProjection = MG.EntityTypes.GetTypeProjections(tpCriteria).FirstOrDefault();
                            mergeTpCompoent.MergeTypeProjectionComponents(tpProjection);
                        }

                        //build tp from EMOP
                        AddTypeProjectionComponentsFromEmop(childObject, mergeTpCompoent, mergeTp, aliasToMerge, formProcessor);
                    }

                    //add component only if it has some assosiated objects
                    if (!collection.Contains(mergeTpCompoent)) {
                        collection.Add(mergeTpCompoent);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the emop and merges the type projection of each nested object's form into the
        /// matching component. Components with no matching endpoint are skipped with a warning.
        /// </summary>
        public void PrepareEmopForForm(IComposableProjection emop, ITypeProjectionComponent targetTypeProjection, SCSMFormProcessor formProcessor) {
            using (var trace = new Tracer("PrepareEmopForForm")) {
                foreach (var emopComponent in emop) {
                    var targetComponent = targetTypeProjection.GetComponentCollection().FirstOrDefault((k) => {
                        return k.TargetEndpoint == emopComponent.Key;
                    });
                    if (targetComponent == null) {
                        trace.WriteTrace(LogTraceLevel.Warn, "Unable to find component for object of type and alias");
                        continue;
                    }

                    var formModel = formProcessor.GetFormModelCached(emopComponent.Value.Object);
                    if (!formModel.IsGeneric && !string.IsNullOrEmpty(formModel.TargetTypeProjectionName)) {
                        //let's specify which projection should be used for each nested component
                        var tpCriteria = new ManagementPackTypeProjectionCriteria($"Name = '{formModel.TargetTypeProjectionName}'");
                        var tpProjection = MG.EntityTypes.GetTypeProjections(tpCriteria).FirstOrDefault();
                        targetComponent.MergeTypeProjectionComponents(tpProjection);
                    }

                    //build tp from EMOP
                    PrepareEmopForForm(emopComponent.Value, targetComponent, formProcessor);
                }
            }
        }

        /// <summary>
        /// Get a fully populated projected object for the form
        /// </summary>
        public EMObject GetFormContext(Guid objectId, ViewModeEnum viewMode, bool withAccessRights = false) {
            if (withAccessRights)
                return GetFormContextWithAccessRights(objectId, viewMode);
            else
                return GetFormContextSimple(objectId, viewMode);
        }

        EMObject GetFormContextWithAccessRights(Guid objectId, ViewModeEnum viewMode) {
            using (var trace = new Tracer("GetFormContextWithAccessRights", objectId)) {
                EMObject retObj = null;
                var formProcessor = new SCSMFormProcessor(viewMode, this, hostingEnv, formModelCache, httpContextAccessor);
                var formModel = formProcessor.GetFormModelCached(objectId);
                var wraper = new EMOWraperPortal(this);
                if (string.IsNullOrEmpty(formModel.TargetTypeProjectionName)) {
                    trace.WriteTrace(LogTraceLevel.Info, "Type projection not provided, return simple object");
                    RunImpersonated(() => {
                        EnterpriseManagementObject affectedUserObject = null;
                        // Retries only on ObjectNotFoundException, sleeping
                        // GetObjectAttemptDelaySec seconds between tries, for up to
                        // GetObjectMaxAttemptsCount tries. Any other error ends the call at once.
                        for (var i = 0; i < this.PortalSettings.EndUserPortalSettings.GetObjectMaxAttemptsCount && affectedUserObject == null;) {
                            try {
                                affectedUserObject = MG.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, ObjectQueryOptions.Default);
                            }
                            catch (ObjectNotFoundException) {
                                i++;
                                System.Threading.Thread.Sleep(this.PortalSettings.EndUserPortalSettings.GetObjectAttemptDelaySec * 1000);
                            }
                        }
                        if (affectedUserObject == null) {
                            throw new ObjectNotFoundException(typeof(EnterpriseManagementObject), objectId);
                        }
                        retObj = wraper.WrapObject(affectedUserObject);
                        return;
                    });
                }
                else {
                    var tpCriteria = new ManagementPackTypeProjectionCriteria($"Name = '{formModel.TargetTypeProjectionName}'");
                    // A projection name from the form that is not found in the group throws before
                    // any impersonated work starts.
                    ManagementPackTypeProjection tp = MG.EntityTypes.GetTypeProjections(tpCriteria).FirstOrDefault();
                    if (tp == null) {
                        throw new ObjectNotFoundException(typeof(ManagementPackTypeProjection), formModel.TargetTypeProjectionName);
                    }
                    RunImpersonated(() => {
                        EnterpriseManagementObjectProjection affectedUserObject = null;
                        using (var perf = new PerfTracer("_GetFormContextWithAccessRights", objectId)) {
                            // Attempts are counted from 1, so at most GetObjectMaxAttemptsCount-1
                            // loads are tried. Example: a setting of 3 allows 2 tries. Any
                            // exception counts as a failed try.
                            for (var i = 1; i < this.PortalSettings.EndUserPortalSettings.GetObjectMaxAttemptsCount && affectedUserObject == null;) {
                                try {
                                    affectedUserObject = MG.EntityObjects.GetObjectProjectionWithAccessRights<EnterpriseManagementObject>(objectId, tp);
                                    perf.WriteMark("_GetFormContextWithAccessRights_GetObjectProjectionWithAccessRights");
                                }
                                catch (Exception) {
                                    i++;
                                    System.Threading.Thread.Sleep(this.PortalSettings.EndUserPortalSettings.GetObjectAttemptDelaySec * 1000);
                                }
                            }
                            if (affectedUserObject == null) {
                                throw new ObjectNotFoundException(typeof(EnterpriseManagementObjectProjection), objectId);
                            }
                            // Access rights are filled after the load and before wrapping, so the
                            // wrapper can see them.
                            affectedUserObject.PopulateAccessRights(MG);
                            perf.WriteMark("_GetFormContextWithAccessRights_PopulateAccessRights");

                            var emo = wraper.WrapObject(affectedUserObject, tp);
                            perf.WriteMark("_GetFormContextWithAccessRights_WrapObject");

                            // Only work items get their full activity tree under "Activities".
                            if (affectedUserObject.Object.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem])) {
                                emo.AddOrUpdate("Activities", GetChildActivities(objectId, wraper, viewMode, true));
                                perf.WriteMark("_GetFormContextWithAccessRights_Activities");
                            }
                            retObj = emo;
                        }
                    });
                }
                return retObj;
            }
        }

        EMObject GetFormContextSimple(Guid objectId, ViewModeEnum viewMode) {
            using (var tracer = new Tracer("GetFormContextSimple", objectId)) {
                EMObject retObj = null;
                var formProcessor = new SCSMFormProcessor(viewMode, this, hostingEnv, formModelCache, this.httpContextAccessor);
                var formModel = formProcessor.GetFormModelCached(objectId);
                var wraper = new EMOWraperPortal(this);
                if (string.IsNullOrEmpty(formModel.TargetTypeProjectionName)) {
                    tracer.WriteTrace(LogTraceLevel.Info, "Type projection not provided, return simple object");
                    RunImpersonated(() => {
                        EnterpriseManagementObject affectedUserObject = null;
                        // Remembers the last not-found error so the caller gets the SDK's own
                        // exception instead of a generic one.
                        ObjectNotFoundException lastException = null;

                        for (var i = 0; i < this.PortalSettings.EndUserPortalSettings.GetObjectMaxAttemptsCount && affectedUserObject == null;) {
                            try {
                                affectedUserObject = MG.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, ObjectQueryOptions.Default);
                            }
                            catch (ObjectNotFoundException ex) {
                                i++;
                                System.Threading.Thread.Sleep(this.PortalSettings.EndUserPortalSettings.GetObjectAttemptDelaySec * 1000);
                                lastException = ex;
                            }
                        }
                        if (affectedUserObject == null) {
                            tracer.WriteTrace(LogTraceLevel.Error, "Unable to get object for user " + MG.GetUserName());
                            if (lastException == null) {
                                throw new ObjectNotFoundException(typeof(EnterpriseManagementObject), objectId);
                            }
                            else {
                                throw lastException;
                            }
                        }
                        retObj = wraper.WrapObject(affectedUserObject);
                        return;
                    });
                }
                else {
                    var tpCriteria = new ManagementPackTypeProjectionCriteria($"Name = '{formModel.TargetTypeProjectionName}'");
                    ManagementPackTypeProjection tp = MG.EntityTypes.GetTypeProjections(tpCriteria).FirstOrDefault();
                    if (tp == null) {
                        throw new ObjectNotFoundException(typeof(ManagementPackTypeProjection), formModel.TargetTypeProjectionName);
                    }
                    RunImpersonated(() => {
                        EnterpriseManagementObjectProjection affectedUserObject = null;
                        using (var perf = new PerfTracer("_GetFormContextSimple", objectId)) {

                            // As in the access-rights variant, tries start at 1, so a setting of N
                            // allows N-1 loads. Each failure is logged with its stack trace before
                            // the delay.
                            for (var i = 1; i < this.PortalSettings.EndUserPortalSettings.GetObjectMaxAttemptsCount && affectedUserObject == null;) {
                                try {
                                    affectedUserObject = MG.EntityObjects.GetEMOPByEMOId(objectId, tp);
                                    perf.WriteMark("_GetFormContextSimple_GetEMOPByEMOId");
                                }
                                catch (Exception ex) {
                                    tracer.WriteTrace(LogTraceLevel.Info, "Attempt to get object failed: " + ex.Message + "\r\n" + ex.StackTrace);
                                    i++;
                                    System.Threading.Thread.Sleep(this.PortalSettings.EndUserPortalSettings.GetObjectAttemptDelaySec * 1000);
                                }
                            }
                            if (affectedUserObject == null) {
                                tracer.WriteTrace(LogTraceLevel.Error, "Unable to get object for user " + MG.GetUserName());
                                throw new ObjectNotFoundException(typeof(EnterpriseManagementObjectProjection), objectId);
                            }

                            var emo = wraper.WrapObject(affectedUserObject, tp);
                            // End-user view mode skips the activity tree, which saves the
                            // recursive relationship load.
                            if (viewMode != ViewModeEnum.EndUser) {
                                perf.WriteMark("_GetFormContextSimple_WrapObject");
                                if (affectedUserObject.Object.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem])) {
                                    emo.AddOrUpdate("Activities", GetChildActivities(objectId, wraper, viewMode, true));
                                    perf.WriteMark("_GetFormContextSimple_Activities");
                                }
                            }

                            retObj = emo;
                        }
                    });
                }
                return retObj;
            }
        }

        /// <summary>
        /// Create a comment for WI
        /// </summary>
        public CreatableEnterpriseManagementObject CreateUserComment(string commentText) {
            var userLogEntry = _emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_TroubleTicket_UserCommentLog];
            var userLogEntryObject = new CreatableEnterpriseManagementObject(MG, userLogEntry);
            userLogEntryObject[null, "Comment"].Value = commentText;
            if (CacheHelper.EMOCurrentUser != null) {
                userLogEntryObject[null, "EnteredBy"].Value = CacheHelper.EMOCurrentUser.Object.DisplayName;
            }
            else {
                // With no cached CMDB user, the Windows name of the current thread identity is
                // recorded instead.
                userLogEntryObject[null, "EnteredBy"].Value = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            }

            userLogEntryObject[null, "EnteredDate"].Value = DateTime.UtcNow;
            userLogEntryObject[null, "Id"].Value = userLogEntryObject[null, "DisplayName"].Value = Guid.NewGuid().ToString();
            return userLogEntryObject;
        }

        /// <summary>
        /// Create action log entry for Work Item
        /// </summary>
        public CreatableEnterpriseManagementObject CreateActionLogEntry(EnterpriseManagementObject emo, out ManagementPackRelationship relWIHasActionLogEntry, string description, Guid actionLogType) {
            var actionLogEntry = _emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_TroubleTicket_ActionLog];
            var actionLogEntryObject = new CreatableEnterpriseManagementObject(MG, actionLogEntry);
            string actionTitle = "";
            if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_EmailSent) {
                actionTitle = (string)globalLocalizer["ActionEmailSent"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_FileAttached) {
                actionTitle = (string)globalLocalizer["FileAttachmentAdded"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_FileDeleted) {
                actionTitle = (string)globalLocalizer["FileAttachmentRemovedActionLogTitle"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_RecordAssigned) {
                actionTitle = (string)globalLocalizer["ActionRecordAssigned"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_RecordClosed) {
                actionTitle = (string)globalLocalizer["ActionRecordClosed"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_RecordDispatched) {
                actionTitle = (string)globalLocalizer["ActionRecordDispatched"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_RecordEscalated) {
                actionTitle = (string)globalLocalizer["ActionRecordEscalated"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_RecordOpened) {
                actionTitle = (string)globalLocalizer["ActionRecordOpened"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_RecordReopened) {
                actionTitle = (string)globalLocalizer["ActionRecordReopened"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_RecordResolved) {
                actionTitle = (string)globalLocalizer["ActionRecordResolved"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_SurveyCompleted) {
                actionTitle = (string)globalLocalizer["ActionSurveyCompleted"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_TaskExecuted) {
                actionTitle = (string)globalLocalizer["ActionTaskExecuted"];
            }
            else if (actionLogType == projectionConstants.Enum_System_WorkItem_ActionLogEnum_TemplateApplied) {
                actionTitle = (string)globalLocalizer["ActionTemplateApplied"];
            }

            actionLogEntryObject[null, "Title"].Value = actionTitle;
            actionLogEntryObject[null, "Description"].Value = description;
            // Guid.Empty means "no type": the ActionType property stays unset.
            if (actionLogType != Guid.Empty) {
                actionLogEntryObject[null, "ActionType"].Value = _emgCache.Get().MPCache.EnumerationCache[actionLogType];
            }
            // EnteredBy is always the thread's Windows identity, never the CMDB display name.
            actionLogEntryObject[null, "EnteredBy"].Value = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            actionLogEntryObject[null, "EnteredDate"].Value = DateTime.UtcNow;
            actionLogEntryObject[null, "Id"].Value = actionLogEntryObject[null, "DisplayName"].Value = Guid.NewGuid().ToString();
            if (emo.IsInstanceOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Incident])) {
                relWIHasActionLogEntry = this._emgCache.Get().MPCache.RelationshipCache[projectionConstants.Rel_System_WorkItem_TroubleTicketHasActionLog];
            }
            else {
                relWIHasActionLogEntry = this._emgCache.Get().MPCache.RelationshipCache[projectionConstants.Rel_System_WorkItemHasActionLog];
            }
            return actionLogEntryObject;
        }

        /// <summary>
        /// Attach new file to the given object
        /// </summary>
        /// <param name="emop">Target object emop</param>
        public void AddAttachemntToObject(Guid fileId, string fileName, EnterpriseManagementObjectProjection emop) {
            // Reverts to the process identity while reading the upload folder, so file access uses
            // the pool account. Disposing the context restores the previous identity.
            using (WindowsIdentity.Impersonate(IntPtr.Zero)) {
                var relWIHasAttachment = this._emgCache.Get().MPCache.RelationshipCache[projectionConstants.Rel_System_WorkItemHasFileAttachment];
                var upClassFileAttachment = this._emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_FileAttachment];

                // An empty file name means nothing to attach, and it returns without error.
                if (string.IsNullOrEmpty(fileName))
                    return;
                var filePath = this.FileHelper.GetPathForUpload(fileId.ToString());
                FileInfo fileInfo = new FileInfo(filePath);
                // Only the file name is used for the attachment, after stripping surrounding
                // quotes. Any path part is dropped by FileInfo.Name.
                FileInfo fileInfoForAttachment = new FileInfo(fileName.Trim('\"'));
                if (fileInfo.Exists) {
                    var fileStream = fileInfo.OpenRead();
                    try {
                        var copyStream = new MemoryStream();
                        fileStream.CopyTo(copyStream);
                        copyStream.Position = 0;
                        // The content is copied into memory before the file stream is closed in
                        // the finally block. The size recorded is the size of the uploaded file.
                        var attachmentObject = this.CreateAttachmentObject(fileInfoForAttachment.Name, copyStream, fileInfo.Length);
                        emop.Add(attachmentObject, relWIHasAttachment.Target);
                        ManagementPackRelationship outRelationship;
                        var attchmentObject = this.CreateActionLogEntry(emop.Object, out outRelationship, fileInfoForAttachment.Name, projectionConstants.Enum_System_WorkItem_ActionLogEnum_FileAttached);
                        emop.Add(attchmentObject, outRelationship.Target);

                    }
                    finally {
                        fileStream.Close();
                        fileStream.Dispose();
                    }
                }
                else {
                    // A missing upload file throws, using the client's file name in the message.
                    throw new FileNotFoundException("Unable to find uploaded file", fileName);
                }
            }
        }

        /// <summary>
        /// Remove uploaded file from disk
        /// </summary>
        public void RemoveUploadedFile(Guid fileId) {
            var filePath = this.FileHelper.GetPathForUpload(fileId.ToString());
            FileInfo fileInfo = new FileInfo(filePath);
            if (fileInfo.Exists) {
                fileInfo.Delete();
            }
        }

        /// <summary>
        /// Create object of File Attachment. This object should be added to the object which will own it.
        /// </summary>
        public IComposableProjection CreateAttachmentObject(string fileName, Stream content, long fileSize) {
            var upClassFileAttachment = _emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_FileAttachment];

            EnterpriseManagementObjectProjection upAttachmentProjection = new EnterpriseManagementObjectProjection(this.MG, upClassFileAttachment);
            upAttachmentProjection.Object[upClassFileAttachment, "Content"].Value = content;
            upAttachmentProjection.Object[upClassFileAttachment, "DisplayName"].Value = fileName;
            upAttachmentProjection.Object[upClassFileAttachment, "Extension"].Value = Path.GetExtension(fileName);
            upAttachmentProjection.Object[upClassFileAttachment, "Size"].Value = fileSize;
            upAttachmentProjection.Object[upClassFileAttachment, "AddedDate"].Value = DateTime.Now.ToUniversalTime();
            upAttachmentProjection.Object[upClassFileAttachment, "Id"].Value = System.Guid.NewGuid().ToString();
            var currentUser = CacheHelper.EMOCurrentUser?.Object;
            if (currentUser != null) {
                var relAttachedByUser = this._emgCache.Get().MPCache.RelationshipCache[projectionConstants.Rel_System_FileAttachmentAddedByUser];
                upAttachmentProjection.Add(currentUser, relAttachedByUser.Target);
            }
            return upAttachmentProjection;
        }




        /// <summary>
        /// Returns navigation elements for the current user
        /// </summary>
        public EndUserNavigationModel GetEndUserNavigation() {
            using (new Tracer("GetEndUserNavigation")) {
                // Only anonymous access with the setting enabled runs the navigation build
                // impersonated. Signed-in users run under the current context.
                if (IsAnonymous && PortalSettings.EndUserPortalSettings.EnableAnonymousAccess) {
                    return RunImpersonated(() => {
                        return GetEndUserNavigationInternal();
                    });
                }
                else {
                    return GetEndUserNavigationInternal();
                }
            }
        }

        EndUserNavigationModel GetEndUserNavigationInternal() {
            using (new Tracer("GetEndUserNavigationInternal")) {
                var folderCollection = new List<ManagementPackElement>();
                var emg = MG;
                var endUserfolder = emg.Presentation.GetFolder(projectionConstants.Folder_obsaLin_ITSMPortalSupporting_EndUserFolder);

                // Licensed mode shows every sub-folder that has views, plus views placed directly
                // in the end-user folder.
                if (!CacheHelper.LicenseModel.IsInFreeMode) {
                    folderCollection.AddRange(endUserfolder.GetSubFolders().Where((sf) => {
                        return sf.HasViews(true);
                    }));
                    folderCollection.AddRange(endUserfolder.GetItems<ManagementPackView>());
                }
                // Free mode shows only the allowed folders
                else {
                    // Free mode shows only these three sub-folders, and no views that sit directly
                    // in the end-user folder.
                    var endUserFreeModeAllowedFolders = new Guid[] { new Guid("{02736d52-9b2a-cf42-d9cb-8130db28ac0e}"),
                        new Guid("{23764111-917d-8b59-3e4b-9e3ef77bfd95}"),
                        new Guid("{ee20a436-763b-d970-6d80-cbfcd2e76f05}")};
                    folderCollection.AddRange(endUserfolder.GetSubFolders().Where((sf) => {
                        return sf.HasViews(true) && endUserFreeModeAllowedFolders.Contains(sf.Id);
                    }));
                }


                // This model is built but not returned; the one returned at the end is built from
                // curLevel.
                EndUserNavigationModel retVal = new EndUserNavigationModel() {
                    NavigationItems = new List<EndUserNavigationItem>()
                };

                var curLevel = new List<EndUserNavigationItem>();

                // Both levels are sorted by display name. The tree is cut at two levels:
                // grandchildren are only listed, not expanded further.
                foreach (var item in folderCollection.Select((f) => f).OrderBy((f) => f.DisplayName)) {
                    EndUserNavigationItem navItem = new EndUserNavigationItem() {
                        Item = item
                    };
                    if (item is ManagementPackFolder) {
                        var subFolder = (ManagementPackFolder)item;

                        var subNavItemCollection = new List<ManagementPackElement>();
                        subNavItemCollection.AddRange(subFolder.GetSubFolders().Where((sf) => {
                            return sf.HasViews(true);
                        }));
                        subNavItemCollection.AddRange(subFolder.GetItems<ManagementPackView>());

                        var childNavItems = new List<EndUserNavigationItem>();
                        foreach (var childItem in subNavItemCollection.Select((f) => f).OrderBy((f) => f.DisplayName)) {
                            childNavItems.Add(new EndUserNavigationItem() {
                                Item = childItem,
                            });
                        }
                        navItem.Children = childNavItems;
                    }
                    curLevel.Add(navItem);
                }
                return new EndUserNavigationModel() {
                    NavigationItems = curLevel
                };
            }
        }

        /// <summary>
        /// Convert MemoryStream to base64 string
        /// </summary>
        public string ConvertStreamToString(object inputStream) {
            if (!(inputStream is Stream))
                return null;
            byte[] bytes;
            using (var memoryStream = new MemoryStream()) {
                (inputStream as Stream).CopyTo(memoryStream);
                bytes = memoryStream.ToArray();
            }
            var base64 = Convert.ToBase64String(bytes);
            return base64;
        }

        /// <summary>
        /// Get attachment settings for particular type of work item
        /// </summary>
        public obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.AttachmentSettings GetAttachmentSettingsForClass(ManagementPackClass tragetClass) {
            using (new Tracer("GetAttachmentSettingsForClass")) {
                Guid settingsClassId = Guid.Empty;
                if (tragetClass.IsSubtypeOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_Incident])) {
                    settingsClassId = projectionConstants.Class_System_WorkItem_Incident_GeneralSetting;
                }
                else if (tragetClass.IsSubtypeOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_ServiceRequest])) {
                    settingsClassId = projectionConstants.Class_System_GlobalSetting_ServiceRequestSettings;
                }
                // This is a separate if, not an else-if, so a change-request match wins over any
                // earlier match. A class that matches none of the checks passes Guid.Empty.
                if (tragetClass.IsSubtypeOf(_emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem_ChangeRequest])) {
                    settingsClassId = projectionConstants.Class_System_GlobalSetting_ChangeSettings;
                }
                return GetAttachmentSettings(settingsClassId);
            }
        }

        /// <summary>
        /// Get attachment settings from configured work item settings
        /// </summary>
        public obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.AttachmentSettings GetAttachmentSettings(Guid settingsClassId) {
            using (new Tracer("GetAttachmentSettings")) {
                var fileAttDescriptior = MG.EntityObjects.GetObject<EnterpriseManagementObject>(settingsClassId, ObjectQueryOptions.Default);
                obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.AttachmentSettings retVal = new obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.AttachmentSettings();
                // Change and service-request settings use different property names from incident
                // settings. Any other id returns the model with its defaults.
                if (settingsClassId == projectionConstants.Class_System_GlobalSetting_ChangeSettings || settingsClassId == projectionConstants.Class_System_GlobalSetting_ServiceRequestSettings) {
                    retVal.MaxAttachmentCount = (int)fileAttDescriptior[null, "MaxFileAttachmentsCount"].Value;
                    retVal.MaxAttachmentSizeKB = (int)fileAttDescriptior[null, "MaxFileAttachmentSizeinKB"].Value;
                }
                else if (settingsClassId == projectionConstants.Class_System_WorkItem_Incident_GeneralSetting) {
                    retVal.MaxAttachmentCount = (int)fileAttDescriptior[null, "MaxAttachments"].Value;
                    retVal.MaxAttachmentSizeKB = (int)fileAttDescriptior[null, "MaxAttachmentSize"].Value;
                }
                return retVal;
            }
        }

        /// <summary>
        /// Get Date object from dateString provided by client for SDK related operation.
        /// </summary>
        public DateTime DateFromClient(string clientDateValue) {
            if (string.IsNullOrEmpty(clientDateValue))
                throw new ArgumentException("clientDateValue");

            //Parse date string in a sepcific style and cultureInfo which should be detected on client side and passed with date
            var cIfno = this.UserCulture;
            if (cIfno == null) {
                throw new Exception($"DateFromClientToUTC: CultureInfo not found");
            }
            var retVal = DateTime.Parse(clientDateValue, cIfno);
            return retVal;
        }

        /// <summary>
        /// Get UTC date from date string recieved from start which is in user time by offset
        /// </summary>
        public DateTime DateFromClientToUTC(string clientDateValue) {
            if (string.IsNullOrEmpty(clientDateValue))
                throw new ArgumentException("clientDateValue");

            // ISO strings ending in "Z" are taken as UTC as they are. If that parse fails, the
            // culture parse below is used instead.
            if (clientDateValue.EndsWith("Z")) {
                DateTime resultValue;
                if (DateTime.TryParse(clientDateValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out resultValue)) {
                    return resultValue;
                }
            }


            //Parse date string in a sepcific style and cultureInfo which should be detected on client side and passed with date
            var cIfno = this.UserCulture;
            if (cIfno == null) {
                throw new Exception($"DateFromClientToUTC: CultureInfo not found");
            }
            var retVal = DateTime.Parse(clientDateValue, cIfno);
            // A known time zone wins, as in DateFromUTCToClient, so the round trip keeps daylight saving.
            if (this.CacheHelper.UserTimeZoneInfo != null) {
                return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(retVal, DateTimeKind.Unspecified), this.CacheHelper.UserTimeZoneInfo);
            }
            //User canjendar control always provide date in local time
            retVal = retVal.AddMinutes(this.CacheHelper.UserTimeZoneOffset /*This is a diff for UTC and local time*/);
            return retVal;
        }

        /// <summary>
        /// Convert date time got from UTC to date in client timezone by offset
        /// </summary>
        public DateTime DateFromUTCToClient(DateTime utcDateValue) {
            using (Tracer trace = new Tracer("DateFromUTCToClient")) {
                // A known time zone wins, because it handles daylight saving. Otherwise the fixed
                // offset is reversed: 08:00 UTC with offset -120 gives 10:00.
                if (this.CacheHelper.UserTimeZoneInfo != null) {
                    trace.WriteTrace(LogTraceLevel.Debug, "Try to parse from UTC to client time using time zone {0}", this.CacheHelper.UserTimeZoneInfo);
                    return TimeZoneInfo.ConvertTimeFromUtc(utcDateValue, this.CacheHelper.UserTimeZoneInfo);
                }
                else {
                    //browser timezone is positive but javascript timezone offset is negative, that's why multiply by -1
                    return utcDateValue.AddMinutes(this.CacheHelper.UserTimeZoneOffset * -1);
                }
            }
        }



        /// <summary>
        /// Get the objects related to a source CMDB object by a relationship.
        /// </summary>
        /// <param name="sourceObjectId">Guid of a source CMDB object</param>
        /// <param name="relationshipId">Guid of a desired relationship</param>
        /// <returns>Returns loaded CMDB objects</returns>
        public List<EMObject> GetRelatedObjectsWrapped(Guid sourceObjectId, Guid relationshipId, bool loadAllProperties = true, bool byTaget = false) {
            using (new Tracer("GetRelatedObjectsWrapped")) {
                return RunImpersonated(() => {
                    var relationship = _emgCache.Get().MPCache.RelationshipCache[relationshipId];
                    var wraper = new EMOWraperPortal(this, true);

                    // By default, objects at the target end of the relationship are returned. With
                    // byTaget set, the given id is treated as the target, and the sources are
                    // returned.
                    if (!byTaget) {
                        var allRelObject = MG.EntityObjects.GetRelatedObjects<EnterpriseManagementObject>(sourceObjectId, relationship, TraversalDepth.OneLevel, loadAllProperties ? ObjectQueryOptions.Default : new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None));
                        List<EMObject> retVal = new List<Shared.EMO.EMObject>(allRelObject.Count);
                        foreach (var emo in allRelObject) {
                            retVal.Add(wraper.WrapObject(emo));
                        }
                        return retVal;
                    }
                    else {
                        var allRelObject = MG.EntityObjects.GetRelationshipObjectsWhereTarget<EnterpriseManagementObject>(sourceObjectId, relationship, DerivedClassTraversalDepth.None, TraversalDepth.OneLevel, loadAllProperties ? ObjectQueryOptions.Default : new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None));
                        List<EMObject> retVal = new List<Shared.EMO.EMObject>(allRelObject.Count);
                        foreach (var emo in allRelObject) {
                            retVal.Add(wraper.WrapObject(emo.SourceObject));
                        }
                        return retVal;

                    }
                });
            }
        }

        /// <summary>
        /// Replaces string placeholders like $MPElement[Name="obsaLin.ITSMPortal.Configuration.Library.OrganizationSettings"]$ with real ids 
        /// </summary>
        /// <param name="mp">Management pack where to search for element</param>
        /// <returns>String where all placeholders are replaces with real ids if possible</returns>
        public string ProcessElementReferences(string inputString, ManagementPack mp) {
            //We need this towards support for custom query in automation
            if (inputString.Contains("$MPElement")) {
                if (mp == null) {
                    throw new ArgumentNullException("mp", "please provide management pack for ProcessElementReferences");
                }
                try {
                    IList<KeyValuePair<string, ManagementPackElementReference<ManagementPackElement>>> pairs = mp.ProcessElementReferencesIncludeTokens<ManagementPackElement>(inputString);
                    foreach (KeyValuePair<string, ManagementPackElementReference<ManagementPackElement>> item in pairs) {
                        inputString = inputString.Replace(item.Key, item.Value.Id.ToString("D"));
                    }
                }
                catch (Exception) {
                    //We can swallow this since if it throws then basically that means
                    //that the criteria string did not contain valid $MPElement$ entries
                }
            }

            return inputString;
        }

        /// <summary>
        /// Get root WI by activity
        /// </summary>
        public EnterpriseManagementObject GetRootWIFromActivity(Guid activityId, ObjectPropertyRetrievalBehavior retrievalBehavior = ObjectPropertyRetrievalBehavior.All) {
            ManagementPackRelationship relWIContainsActivity = this._emgCache.Get().MPCache.RelationshipCache[projectionConstants.Rel_System_WorkItemContainsActivity];
            ObjectQueryOptions oqo = new ObjectQueryOptions(retrievalBehavior);
            EnterpriseManagementObject retOn = null;
            bool exitCondition = false;
            do {
                var allActivities = MG.EntityObjects.GetRelationshipObjectsWhereTarget<EnterpriseManagementObject>(activityId, relWIContainsActivity, DerivedClassTraversalDepth.None, TraversalDepth.OneLevel, oqo);
                if (allActivities != null && allActivities.Count > 0) {
                    retOn = allActivities[0].SourceObject;
                    activityId = retOn.Id;
                }
                else {
                    exitCondition = true;
                }
            }
            while (!exitCondition);

            return retOn;
        }

        /// <summary>
        /// Method used by pages to convert rtf streams or strings to the html string and store them in the html propertie
        /// </summary>
        public string RTfStreamToHtml(object inputObject) {
            return RTfStreamToHtmlStatic(inputObject);
        }

        /// <summary>
        /// Read a binary field as string and convert rtf content to html
        /// </summary>
        public static string ReadBinaryFieldAsString(object value) {
            var streamValue = (value as Stream);
            if (streamValue != null) {
                // Non-seekable streams are read from where they are. Seekable streams are rewound
                // first so the whole field is read.
                if (streamValue.CanSeek) {
                    streamValue.Position = 0;
                }
                StreamReader sr = new StreamReader(streamValue);
                return RTfStreamToHtmlStatic(sr.ReadToEnd());
            }
            return null;
        }

        /// <summary>
        /// Method used by pages to convert rtf streams or strings to the html string and store them in the html propertie
        /// </summary>
        public static string RTfStreamToHtmlStatic(object inputObject) {
            var rtfToHtml = new SautinSoft.RtfToHtml() {
                Serial = "<SAUTINSOFT_SERIAL>"
            };
            // Images are embedded into the HTML and hyperlinks open in a new window. Only body
            // content is returned, so the result can be placed inside an existing page.
            rtfToHtml.ImageStyle.IncludeImageInHtml = true;
            rtfToHtml.OutputFormat = SautinSoft.RtfToHtml.eOutputFormat.Xhtml;
            //декодировать в UTF-8
            rtfToHtml.Encoding = SautinSoft.RtfToHtml.eEncoding.UTF_8;
            rtfToHtml.HtmlParts = SautinSoft.RtfToHtml.eHtmlParts.BodyHtmlContent;
            //Использовать inline стили.
            rtfToHtml.TextStyle.InlineCSS = true;

            rtfToHtml.TextStyle.HyperlinkTarget = SautinSoft.RtfToHtml.eHyperlinkTarget.Blank;
            string html;
            if (inputObject is string) {
                if (((string)inputObject).StartsWith(@"{\rtf1")) {
                    return rtfToHtml.ConvertString((string)inputObject);
                }
                else {
                    return (string)inputObject;
                }
            }
            else if (inputObject is Stream) {
                using (var memoryStream = new MemoryStream()) {
                    (inputObject as Stream).CopyTo(memoryStream);
                    html = rtfToHtml.ConvertString(memoryStream);
                }
            }
            else {
                return "";
            }
            return html;
        }

        /// <summary>
        /// Helper method  used for loading available sample themes  in the UI 
        /// </summary>
        public List<string> GetThemeNames() {
            using (new Tracer("GetThemeNames")) {
                var retVal = new List<string>();
                var themePath = this.hostingEnv.MapWwwRootPath("lib/ui/themes");
                var themeDirectory = new DirectoryInfo(themePath);
                // A missing themes folder gives an empty list instead of an error.
                if (themeDirectory.Exists) {
                    retVal.AddRange(themeDirectory.GetDirectories().Select((f) => f.Name));
                }
                return retVal;
            }
        }

        /// <summary>
        /// Get anonymous user from CMDB
        /// </summary>
        public EnterpriseManagementObject GetAnonymousUser() {
            using (new Tracer("GetAnonymousUser")) {
                // Cached after the first successful lookup. A null result is not cached, so it is
                // queried again on the next call.
                return _anonymousUserObject ?? (_anonymousUserObject = (MG.EntityObjects.GetRelatedObjects<EnterpriseManagementObject>(projectionConstants.Class_Jaldania_ITSMPortal_Settings, _emgCache.Get().MPCache.RelationshipCache[projectionConstants.Rel_Jaldania_SettingsHasAnonymousUser], TraversalDepth.OneLevel, ObjectQueryOptions.Default).FirstOrDefault()));
            }
        }

        public bool IsAnonymous {
            get {
                return this.httpContextAccessor.IsAnonymous();
            }
        }


        /// <summary>
        /// Check if given class is instance of class or derived
        /// </summary>
        /// <param name="targetClassNameOrId">Id or Name of class to check</param>
        /// <param name="classNameOrId">Id or Class</param>
        public bool IsClassInFamily(string targetClassNameOrId, string classNameOrId) {
            using (new Tracer("IsClassInFamily")) {
                var targetClass = GetClassByIdOrName(targetClassNameOrId);
                if (targetClass == null) {
                    throw new ObjectNotFoundException(typeof(ManagementPackClass), targetClassNameOrId);
                }
                var expectedClass = GetClassByIdOrName(classNameOrId);
                if (expectedClass == null) {
                    throw new ObjectNotFoundException(typeof(ManagementPackClass), classNameOrId);
                }

                return targetClass.IsSubtypeOf(expectedClass) || targetClass.Id == expectedClass.Id;
            }
        }



        ManagementPackClass GetClassByIdOrName(string classNameOrId) {
            using (new Tracer("GetClassByIdOrName")) {
                Guid classGuid;
                ManagementPackClass retVal = null;
                // A GUID is looked up in the cache first. A string that is not a GUID, or one not
                // found in the cache, is then queried by name.
                if (Guid.TryParse(classNameOrId, out classGuid)) {
                    retVal = _emgCache.Get().MPCache.ClassCache[classGuid];
                }
                if (retVal == null) {
                    retVal = MG.EntityTypes.GetClasses(new ManagementPackClassCriteria($"Name = '{classNameOrId}'")).FirstOrDefault();
                }
                return retVal;
            }
        }

        /// <summary>
        /// Get list of user roles
        /// </summary>
        public List<UserRoleModel> GetUserRoles() {
            using (new Tracer("GetUserRoles")) {
                var retVal = new List<UserRoleModel>();
                //just return empty list for anonymous user since he has no roles
                if (!IsAnonymous) {
                    // Lists the roles through the pool account connection, not the user's
                    // connection.
                    using (var mg = _emgConnectionManager.ConnectAsPool()) {
                        retVal = mg.Security.GetUserRoles().Select((role) => new UserRoleModel() {
                            Id = role.Id.ToString("N"),
                            DisplayName = role.DisplayName,
                            Description = role.Description
                        }).ToList();
                    }
                }
                return retVal;
            }
        }

        /// <summary>
        /// This function gets the current users SM roles
        /// </summary>
        public Guid[] GetCurrentUserUserRoles() {
            using (var tracer = new Tracer("GetCurrentUserUserRoles")) {
                Guid[] userRolesByUserName = EmgCache.GetSmUserRoles(this);
                // The role list may be null; the trace then shows an empty count.
                tracer.WriteTrace(LogTraceLevel.Info,"Roles count: {0}", userRolesByUserName?.Length);
                return userRolesByUserName;
            }
        }

        /// <summary>
        /// Gets history for particular object
        /// </summary>
        public List<EMObject> GetHistory(Guid instanceId, SortingOrder sorting) {
            using (new Tracer("GetHistory")) {
                List<EMObject> retVal = new List<EMObject>();
                // Users who are only end users never see history, so they get an empty list.
                if (RunImpersonated(() => { return EmgCache.IsEndUserOnly; })) {
                    return retVal;
                }
                var transactions = GetObjectHistory(instanceId);
                var select = sorting == SortingOrder.Ascending ? transactions.OrderBy((h) => h.DateOccurred) : transactions.OrderByDescending((h) => h.DateOccurred);
                foreach (var item in select) {
                    EMObject hObj = new Shared.EMO.EMObject() {
                        { "UserName", item.UserName },
                        { "DateOccurred", new DateTime(item.DateOccurred.Ticks, DateTimeKind.Utc)}
                    };
                    List<EMObject> classeHistory = new List<EMObject>();
                    List<EMObject> relHistory = new List<EMObject>();
                    foreach (var close in item.ObjectHistory) {
                        foreach (var hClose in close.Value.ClassHistory) {
                            foreach (var hItem in hClose.PropertyChanges) {
                                var cHistItem = new EMObject() {
                                    { "ChangeType",
                                    Enum.GetName(typeof(EnterpriseManagementObjectHistoryChangeType), hClose.ChangeType) },
                            { "PropertyName",
                                string.IsNullOrEmpty(hItem.Key.DisplayName)?hItem.Key.Name:hItem.Key.DisplayName},
                            { "OldValue",
                                hItem.Value.First.Value?.ToString()},
                            {"NewValue",
                                hItem.Value.Second.Value?.ToString() }
                                };
                                // Enumeration values show their display names, and dates are moved
                                // to client time. Any other value uses ToString, and null stays
                                // null.
                                if (hItem.Value.First.Value is ManagementPackEnumeration)
                                    cHistItem["OldValue"] = ((ManagementPackEnumeration)hItem.Value.First.Value).DisplayName;
                                if (hItem.Value.Second.Value is ManagementPackEnumeration)
                                    cHistItem["NewValue"] = ((ManagementPackEnumeration)hItem.Value.Second.Value).DisplayName;

                                if (hItem.Value.First.Value is DateTime) {
                                    var hDateValue = (DateTime)hItem.Value.First.Value;
                                    cHistItem["OldValue"] = this.DateFromUTCToClient(hDateValue).ToString();
                                }
                                if (hItem.Value.Second.Value is DateTime) {
                                    var hDateValue = (DateTime)hItem.Value.Second.Value;
                                    cHistItem["NewValue"] = this.DateFromUTCToClient(hDateValue).ToString();
                                }

                                classeHistory.Add(cHistItem);
                            }
                        }
                        foreach (var hRel in close.Value.RelationshipHistory) {
                            relHistory.Add(new EMObject() {
                                { "ChangeType",
                                    Enum.GetName(typeof(EnterpriseManagementObjectHistoryChangeType), hRel.ChangeType) },
                            { "Relationship",
                                GetRelationshipName(hRel.ManagementPackRelationshipTypeId)},
                            { "ObjectDisplayName",
                                GetObjectDisplayName(hRel.TargetObjectId == instanceId? hRel.SourceObjectId:hRel.TargetObjectId)},

                            });
                        }
                    }
                    hObj.Add("ClassHistory", classeHistory);
                    hObj.Add("RelationshipHistory", relHistory);
                    retVal.Add(hObj);
                }
                return retVal;
            }
        }


        /// <summary>
        /// Falls back to the raw id when the relationship class cannot be read, for example after
        /// it was removed, so that history still renders.
        /// </summary>
        string GetRelationshipName(Guid relId) {
            try {
                return MG.EntityTypes.GetRelationshipClass(relId).DisplayName;
            }
            catch {
                return relId.ToString();
            }
        }

        /// <summary>
        /// Loads without properties, since only the display name is needed. An object that is gone
        /// or unreadable shows its id instead.
        /// </summary>
        string GetObjectDisplayName(Guid objectId) {
            try {
                var queryOptions = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
                return MG.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, queryOptions).DisplayName;
            }
            catch {
                return objectId.ToString();
            }
        }


        /// <summary>
        /// Components whose relationship derives from System.Reference are refetched from the CMDB
        /// and replaced by the fresh object. All other components are walked recursively.
        /// </summary>
        public void CleanUpTypeProjection(IComposableProjection projComponent) {
            using (var trace = new Tracer("CleanUpTypeProjection")) {
                foreach (var component in projComponent) {
                    if ((component.Key.ParentElement as ManagementPackRelationship).Base.Id == projectionConstants.Rel_System_Reference) {
                        if (component.Value != null) {
                            try {
                                var projObj = MG.EntityObjects.GetObject<EnterpriseManagementObject>(((MonitoringBaseWithId)component.Value.Object).Id, ObjectQueryOptions.Default);
                                {
                                    component.Value.Remove();
                                    //Instead of extracting the full object, we will need to replace it with a fresh new one   
                                    projComponent.Add(projObj, component.Key);
                                }
                            }
                            catch (ObjectNotFoundException ex) {
                                var keyProperties = component.Value.Object.GetLeastDerivedNonAbstractClass().GetKeyProperties();
                                string key = string.Join("\\", keyProperties.Select((prop) => prop.Name).ToArray());
                                string value = string.Join("\\", keyProperties.Select((prop) => component.Value.Object[prop].Value == null ? "" : component.Value.Object[prop].Value.ToString()).ToArray());
                                string message = $"Unable to find object with key property {key} equal \"{value}\" for object with id {((MonitoringBaseWithId)component.Value.Object).Id}. Please check the template for stale or removed objects or check permissions for give object.";
                                // A referenced object that no longer exists either throws or is
                                // removed with a warning, depending on
                                // ThrowErrorOnStaleObjectInTemplate.
                                if (this.PortalSettings.ThrowErrorOnStaleObjectInTemplate) {
                                    throw new Exception(message, ex);
                                }
                                else {
                                    component.Value.Remove();
                                    trace.WriteTrace(LogTraceLevel.Warn, message);
                                }
                            }
                        }
                    }
                    else {
                        CleanUpTypeProjection(component.Value);
                    }
                }
            }
        }

        public Guid GuidInternalIdByStringId(string id) {
            // The id is XML-escaped because it is inserted into an XML criteria string.
            string escapedValueBuffer = SecurityElement.Escape(id);
            var objectCriteria = new EnterpriseManagementObjectCriteria(String.Format(projectionConstants.Criteria_GetWorkItemById, escapedValueBuffer), _emgCache.Get().MPCache.ClassCache[projectionConstants.Class_System_WorkItem], MG);
            var result = MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(objectCriteria, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None));
            if (result.Count > 0) {
                return result.GetData(0).Id;
            }
            else {
                // Guid.Empty means no work item has this display id.
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Get views for folder
        /// </summary>
        public List<SCSMViewParser> GetViews(Guid parentFolderId) {
            using (new Tracer("GetViews")) {

                Func<List<SCSMViewParser>> runOp = () => {
                    var folder = MG.Presentation.GetFolder(parentFolderId);
                    var views = folder.GetItems<ManagementPackView>();
                    return views.OrderBy(f => f.DisplayName).Select((v) => SCSMViewParser.CreateCached(v, this, viewCache)).ToList();
                };
                // Anonymous requests read views impersonated. Signed-in requests use the current
                // context.
                if (IsAnonymous)
                    return RunImpersonated(runOp);
                else
                    return runOp();

            }
        }

        /// <summary>
        /// Get views for any HomePage folder
        /// </summary>
        public List<SCSMViewParser> GetHomeViews() {
            using (new Tracer("GetHomeViews")) {

                Func<List<SCSMViewParser>> runOp = () => {
                    var folder = this.EmgCache.Emg.Presentation.GetFolder(projectionConstants.Folder_obsaLin_ITSMPortalSupporting_EndUserHomeFolder);
                    return folder.GetItems<ManagementPackView>().Select((v) => SCSMViewParser.CreateCached(v, this, viewCache)).ToList();
                };
                if (IsAnonymous)
                    return RunImpersonated(runOp);
                else
                    return runOp();
            }
        }

        /// <summary>
        /// Create Object Template for SCSM
        /// </summary>
        /// <param name="emo">Wrapped object with template.</param>
        /// <param name="displayName">Template exposed name</param>
        /// <param name="managementPackId">Target management pack</param>
        /// <param name="name">Template name</param>
        /// <param name="description">Template description</param>
        /// <param name="templateId">Existing template id for update</param>
        /// <returns>Template identifier</returns>
        public Guid CreateObjectTemplate(EMObjectUpdatable emo, string displayName, Guid managementPackId, string name = null, string description = null, Guid? templateId = null) {
            ManagementPackTypeProjection typeProjection;
            if (emo.ContainsKey("$MergedTypeProjection$")) {
                typeProjection = emo["$MergedTypeProjection$"] as ManagementPackTypeProjection;
                if (typeProjection == null) {
                    throw new Exception("Unable to find $MergedTypeProjection$ property. Please report repro steps to developers!");
                }
            }
            else {
                throw new Exception("Unable to find $MergedTypeProjection$ property. Please report repro steps to developers!");
            }

            var currenMP = MG.ManagementPacks.GetManagementPack(managementPackId);
            try {
                var tempalteName = name ?? $"Template.{Guid.NewGuid():N}";

                //in case we prepare template for generic form we should find a best matching type projection for this type
                var targetTypeProjection = typeProjection;

                ManagementPackObjectTemplate objectTemplate = templateId == null ? new ManagementPackObjectTemplate(currenMP, tempalteName) { Description = description, DisplayName = displayName } : MG.Templates.GetObjectTemplate(templateId.Value);

                // PendingAdd means a new template. Only new templates choose their target type
                // projection.
                if (objectTemplate.Status == ManagementPackElementStatus.PendingAdd) {
                    //we can't use sealed MP for template. need to check who else should be equal to this type projection
                    if (!targetTypeProjection.GetManagementPack().Sealed) {
                        var tpCriteria = new ManagementPackTypeProjectionCriteria($"Type = '{typeProjection.Type.Id}'");
                        var types = MG.EntityTypes.GetTypeProjections(tpCriteria);
                        var targetClassCriterias = types.Select((t) => $"Target = '{t.Id}'");
                        ManagementPackFormCriteria formCriteria = new ManagementPackFormCriteria(string.Join(" OR ", targetClassCriterias));
                        var formsForClass = this.MG.Presentation.GetForms(formCriteria);
                        var formWithProjection = formsForClass.OrderBy((t) => t.TimeAdded).FirstOrDefault();
                        if (formWithProjection == null) {
                            throw new Exception("Creation of the template for the target class '" + typeProjection.Type.Name + "' is not supported becase we can't get type projection for it");
                        }
                        targetTypeProjection = (ManagementPackTypeProjection)formWithProjection.Target.GetElement();
                    }
                    var tpMp = targetTypeProjection.GetManagementPack();
                    // A projection in an unsealed pack can be used only when the template goes
                    // into that same pack.
                    if (!tpMp.Sealed && tpMp != currenMP) {
                        throw new Exception("Creation of the template for the target class '" + typeProjection.Type.Name + "' is not supported becase target type projection is in unsealed MP. Please please template in the same management pack where type projection defined (" + tpMp.DisplayName + ")");
                    }

                    objectTemplate.TypeID = targetTypeProjection;
                }
                else {
                    //update existing template
                    objectTemplate.Status = ManagementPackElementStatus.PendingUpdate;
                    objectTemplate.Description = description;
                    objectTemplate.DisplayName = displayName;
                    // An update replaces all stored properties and objects instead of merging
                    // them.
                    objectTemplate.PropertyCollection.Clear();
                    objectTemplate.ObjectCollection.Clear();
                }
                var templ = emo.ProcessToEnterpriseObjectProjection(this, false);

                ObjectTemplateHelper.PopulatePropertyCollection(objectTemplate.PropertyCollection, templ.Object, currenMP);
                ObjectTemplateHelper.PopulateObjectCollection(objectTemplate.ObjectCollection, templ, currenMP);

                currenMP.AcceptChanges();
                return objectTemplate.Id;
            }
            catch {
                currenMP.RejectChanges();
                throw;
            }
        }

        /// <summary>
        /// Gets an enumeration class Id for the given property name on a given class.
        /// </summary>
        /// <param name="propertyName">The name of the property to get the enumeration class Id from.</param>
        /// <param name="classOrTypeProjectionId">The class or type projection Id that the property name belongs to.</param>
        public Guid GetEnumIdFromQueryResultColumn(string propertyName, Guid classOrTypeProjectionId, bool isTypeProjection) {
            string[] arrPath = propertyName.Split(new char[] { '.' });
            if (!isTypeProjection) {
                if (arrPath.Length > 1) {
                    throw new Exception("Complex property " + propertyName + " can't be used for class, please use type projection");
                }
            }
            ManagementPackClass neededClass = null;
            if (arrPath.Length == 1) {
                neededClass = isTypeProjection ? this.EmgCache.MPCache.TypeProjectionCache[classOrTypeProjectionId].TargetType : this.EmgCache.MPCache.ClassCache[classOrTypeProjectionId];
            }
            else {
                ManagementPackTypeProjection curTypeProjection = this.EmgCache.MPCache.TypeProjectionCache[classOrTypeProjectionId];
                ITypeProjectionComponent itpc = curTypeProjection;
                for (int itr = 0; itr < arrPath.Length - 1; itr++) {
                    itpc = itpc[arrPath[itr]];
                    if (itpc == null) {
                        break;
                    }
                }
                if (itpc == null) {
                    throw new Exception("Unable to get sub-component for path " + propertyName + " in type projection " + curTypeProjection.Name);
                }
                // The component's constraint class, when set, is used to find the property;
                // otherwise its target type is used.
                neededClass = itpc.TargetConstraint ?? itpc.TargetType;
            }
            ManagementPackProperty neededProperty;
            if (!neededClass.TryGetProperty(arrPath.Last(), PropertyExtensionMode.All, out neededProperty)) {
                throw new Exception("Unable to get property " + propertyName + " from class " + neededClass.DisplayName + " (" + neededClass.Name + ")");
            }
            // Throws when the property has no enum type, because EnumType is then null.
            return neededProperty.EnumType.Id;
        }
    }
}
