/*
 * Declares the service that portal code uses to work with an Enterprise Management Group
 * connection. It exposes the group, two cache models, the session, cultures, settings and
 * localizers. It also declares operations to read, wrap, prepare and change management objects and
 * projections. The two RunImpersonated overloads run a delegate impersonated, one of them
 * returning its result. Role and profile checks take UserRoleProfileEnum, which is declared at the
 * end of this file.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Models.Settings;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using obsaLin.ITSMPortal.Helpers.MVC;
using Microsoft.EnterpriseManagement;

namespace obsaLin.ITSMPortal.Models.SDK
{
    public interface ISdkService
    {
        Guid InstanceId { get; }
        RequestLocalizationOptions Localization { get; }
        ICacheHelper CacheHelper { get; }
        EnterpriseManagementGroup MG { get; }
        EmgCachedModel EmgCache { get; }
        EmgCachedModel EmgCacheImpersonated { get; }
        CultureInfo UserCulture { get; }
        CultureInfo UserUICulture { get; }
        ITSMPortalSettings PortalSettings { get; }
        IStringLocalizer<GlobalStrings> GlobalLocalizer { get; }
        void RemoveEmo(EnterpriseManagementObject emo);
        IList<EnterpriseManagementObjectHistoryTransaction> GetObjectHistory(Guid objectId);
        EnterpriseManagementObjectProjection GetEMOPByEMOId(Guid emoId, Guid tpId);
        ISession Session { get; }
        IFileHelper FileHelper { get; }
        bool IsUserInProfile(UserRoleProfileEnum userProfile);
        bool IsUserInSMRole(Guid roleId);
        /// <summary>
        /// This overload takes an explicit user name, while the one above takes only the role id.
        /// </summary>
        bool IsUserInSMRole(Guid roleId, string userName);
        void LoadChildActivities(Guid objectId, EMObject wrappedObject);
        /// <summary>
        /// Unlike LoadChildActivities, which fills a passed wrapped object and returns nothing,
        /// this returns a list and takes a wrapper, a view mode and a recursion flag.
        /// </summary>
        List<EMObject> GetChildActivities(Guid objectId, EMOWraper wraper, ViewModeEnum viewMode, bool isRecursive);
        List<EMObject> GetSLAInfo(Guid objectId);
        void PrepareNewEmop(EnterpriseManagementObjectProjection emop);
        void PrepareEmopForForm(IComposableProjection emop, ITypeProjectionComponent targetTypeProjection, SCSMFormProcessor formProcessor);
        void RunImpersonated(Action action);
        /// <summary>
        /// The generic overload returns the delegate's result, so a value computed inside the
        /// impersonated run reaches the caller.
        /// </summary>
        T RunImpersonated<T>(Func<T> action);
        ObjectProjectionCriteria GetFavViewCriteria(Guid viewId);
        /// <summary>
        /// withAccessRights is optional and is false unless the caller passes it.
        /// </summary>
        EMObject GetFormContext(Guid objectId, ViewModeEnum viewMode, bool withAccessRights = false);
        CreatableEnterpriseManagementObject CreateUserComment(string commentText);
        /// <summary>
        /// Returns the new object as a CreatableEnterpriseManagementObject and a relationship
        /// through the out parameter, and leaves both for the caller to use.
        /// </summary>
        CreatableEnterpriseManagementObject CreateActionLogEntry(EnterpriseManagementObject emo, out ManagementPackRelationship relWIHasActionLogEntry, string description, Guid actionLogType);
        void AddAttachemntToObject(Guid fileId, string fileName, EnterpriseManagementObjectProjection emop);
        void RemoveUploadedFile(Guid fileId);
        EndUserNavigationModel GetEndUserNavigation();
        /// <summary>
        /// This takes object rather than a typed stream, as RTfStreamToHtml does, so checking the
        /// input type falls to the implementation.
        /// </summary>
        string ConvertStreamToString(object inputStream);
        AttachmentSettings GetAttachmentSettingsForClass(ManagementPackClass tragetClass);
        AttachmentSettings GetAttachmentSettings(Guid settingsClassId);
        /// <summary>
        /// The UTC-to-client conversion takes a DateTime, while the two client conversions below
        /// take the raw string, so parsing happens inside them.
        /// </summary>
        DateTime DateFromUTCToClient(DateTime utcDateValue);
        DateTime DateFromClientToUTC(string clientDateValue);
        DateTime DateFromClient(string clientDateValue);
        /// <summary>
        /// loadAllProperties defaults to true and byTaget to false, so a call with only two
        /// arguments is the fully loaded, non-byTaget case.
        /// </summary>
        List<EMObject> GetRelatedObjectsWrapped(Guid sourceObjectId, Guid relationshipId, bool loadAllProperties = true, bool byTaget = false);

        string ProcessElementReferences(string inputString, ManagementPack mp);
        /// <summary>
        /// If retrievalBehavior is omitted, it gets default(ObjectPropertyRetrievalBehavior), the
        /// enum's zero value.
        /// </summary>
        EnterpriseManagementObject GetRootWIFromActivity(Guid activityId, ObjectPropertyRetrievalBehavior retrievalBehavior = default(ObjectPropertyRetrievalBehavior));
        string RTfStreamToHtml(object inputObject);
        List<string> GetThemeNames();
        EnterpriseManagementObjectProjection GetCurrentUser();
        /// <summary>
        /// Takes a management group explicitly, unlike GetCurrentUser, which takes no arguments.
        /// </summary>
        EnterpriseManagementObjectProjection GetCurrentUserByToken(EnterpriseManagementGroup mg);
        void AddTypeProjectionComponentsFromEmop(IComposableProjection emop, ITypeProjectionComponent targetTp, ITypeProjectionComponent mergeTp, string aliasToMerge, SCSMFormProcessor formProcessor);

        void Clear();
        EnterpriseManagementObject GetAnonymousUser();
        bool IsAnonymous { get; }
        bool IsClassInFamily(string targetClassNameOrId, string classNameOrId);
        List<UserRoleModel> GetUserRoles();
        Guid[] GetCurrentUserUserRoles();
        List<EMObject> GetHistory(Guid isntanceId, SortingOrder sorting);
        void CleanUpTypeProjection(IComposableProjection projComponent);
        Guid GuidInternalIdByStringId(string id);


        List<SCSMViewParser> GetHomeViews();
        List<SCSMViewParser> GetViews(Guid parentFolderId);

        /// <summary>
        /// Only emo, displayName and managementPackId are required, since name, description and
        /// templateId default to null, and the call returns a Guid.
        /// </summary>
        Guid CreateObjectTemplate(EMObjectUpdatable emo, string displayName, Guid managementPackId, string name = null, string description = null, Guid? templateId = null);

        /// <summary>
        /// isTypeProjection tells whether classOrTypeProjectionId is read as a type projection or
        /// as a class.
        /// </summary>
        Guid GetEnumIdFromQueryResultColumn(string propertyName, Guid classOrTypeProjectionId, bool isTypeProjection);
    }

    /// <summary>
    /// Members are numbered implicitly in declaration order, ProblemAnalyst = 0 through
    /// ServiceRequestAnalyst = 19, so inserting or reordering members shifts every later number.
    /// </summary>
    public enum UserRoleProfileEnum
    {
        ProblemAnalyst,
        ImpliedIncidentAffectedUser,
        IncidentResolver,
        ImpliedConfigItemCustodian,
        Operator,
        ActivityImplementer,
        ChangeInitiator,
        Administrator,
        ReleaseManager,
        ImpliedPrimaryComputerUser,
        ReadOnlyOperator,
        Workflow,
        EndUser,
        ImpliedReviewer,
        Author,
        ChangeManager,
        ImpliedUserPreference,
        AdvancedOperator,
        ImpliedActivityEditor,
        ServiceRequestAnalyst,

    }
}
