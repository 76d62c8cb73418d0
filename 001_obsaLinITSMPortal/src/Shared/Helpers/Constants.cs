/*
 * Holds the fixed ids and query texts used against Service Manager, with no state of its own. The
 * Guid fields name classes, enumeration values, relationships, type projections, folders, packs,
 * properties and security items. The const strings are criteria XML, some with {0} or {1}
 * placeholders, plus property names, and the Regex fields read tokens in request offering prompts.
 * Every Guid and Regex is built by the type initializer on first use, so one malformed Guid
 * literal would throw a TypeInitializationException and leave the whole class unusable. Some
 * criteria repeat ids as literal text, so a field and the text that repeats it must change
 * together.
 */
using System;
using System.Text.RegularExpressions;

namespace obsaLin.ITSMPortal.Shared.Helpers
{
    /// <summary>
    /// Only static members are declared. Each static readonly field is set once, in declaration
    /// order, before any member is first read, and no initializer reads another field. The const
    /// strings are copied into every caller when it compiles. Guid and Regex values can't be C#
    /// constants, so they are read from these fields at run time.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Class ids. Each is the id SCSM works out from the class name and its management pack
        /// (name and key token), so they must match the installed management packs.
        /// </summary>
        public static readonly Guid Class_Jaldania_Activity_FormFillingActivity = new Guid("e43a5e34-f50b-0064-3d05-50f1cc54cee6");
        /// <summary>
        /// A static readonly field can't be reassigned after the type initializer, and Guid is a
        /// value type, so no caller can change an id that others see. Guids compare by value, so
        /// the letter case of a literal has no effect on equality.
        /// </summary>
        public static readonly Guid Class_Jaldania_ITSMPortal_Settings = new Guid("5389cb8d-b69c-effa-8c13-b02294685669");
        /// <summary>
        /// Class ids are kept in ordinal name order, capitals before lower case, which puts the
        /// obsaLin ids after the System ones. The enumeration, relationship, projection and
        /// security profile groups keep the same order, so an id is found by where its name would
        /// sort.
        /// </summary>
        public static readonly Guid Class_Jaldania_WorkItem_Activity_ChecklistActivity = new Guid("a77d94b1-3768-30bf-a669-bd7de2b71b23");
        public static readonly Guid Class_Microsoft_AD_UserBase = new Guid("3567434d-015f-8dcc-f188-0a407f3a2168");
        public static readonly Guid Class_Microsoft_EnterpriseManagement_ServiceManager_UI_GlobalUsersInstanceGroup = new Guid("acc4703e-bb99-3f50-eaba-4aaed2859dae");
        public static readonly Guid Class_Microsoft_SystemCenter_BusinessService = new Guid("b2a806a6-87f6-0bc9-da74-c27e9ab5a5d7");
        public static readonly Guid Class_Microsoft_SystemCenter_Orchestrator_RunbookAutomationActivity_Base = new Guid("491719b2-739c-8c77-eecb-3265edd84286");
        /// <summary>
        /// The three computer criteria further down address this class as
        /// Windows!Microsoft.Windows.Computer and filter on its IPAddress, DNSName or
        /// NetbiosComputerName properties by name, not through this id.
        /// </summary>
        public static readonly Guid Class_Microsoft_Windows_Computer = new Guid("ea99500d-8d52-fc52-b5a5-10dcd1e9d2bd");
        public static readonly Guid Class_Sylera_UserPreference_RecentOffering = new Guid("63c4bd18-564a-f5f5-9b48-005cdd24c92c");
        /// <summary>
        /// Criteria_GetAnnouncements does not name this class. It filters on the Language property
        /// of obsaLin.System.Announcement.Item.PortalExtension, a type reached through its own pack
        /// reference.
        /// </summary>
        public static readonly Guid Class_System_Announcement_Item = new Guid("ef8a786a-5d22-f035-32d7-d0b60d9284ad");
        /// <summary>
        /// The knowledge criteria test ObjectStatus through System!System.ConfigItem, and
        /// CriteriaOData_NotPendingDelete tests ObjectStatus too. Both compare against the same
        /// status id, written out as text in each.
        /// </summary>
        public static readonly Guid Class_System_ConfigItem = new Guid("62f0be9f-ecea-e73c-f00d-3dd78a7422fc");
        /// <summary>
        /// CriteriaGetUserByDomainAndUserName names this class as System!System.Domain.User and
        /// matches its Domain and UserName properties. That text and this id must describe the same
        /// class, because the id is derived from the class name.
        /// </summary>
        public static readonly Guid Class_System_Domain_User = new Guid("eca3c52a-f273-5cdc-f165-3eb95a2b26cf");
        public static readonly Guid Class_System_Entity = new Guid("55270a70-ac47-c853-c617-236b0cff9b4c");
        public static readonly Guid Class_System_FileAttachment = new Guid("68a35b6d-ca3d-8d90-f93d-248ceff935c0");
        /// <summary>
        /// The object of this class carries the Property_System...IdPrefix values listed near the
        /// end of this class, one prefix property per activity kind.
        /// </summary>
        public static readonly Guid Class_System_GlobalSetting_ActivitySettings = new Guid("5e04a50d-01d1-6fce-7946-15580aa8681d");
        public static readonly Guid Class_System_GlobalSetting_ChangeSettings = new Guid("c7fe33bb-9760-3f88-59fc-0951e3221be4");
        public static readonly Guid Class_System_GlobalSetting_ProblemSettings = new Guid("da0eeac9-9c85-e72b-f321-44a3fcec9c9a");
        public static readonly Guid Class_System_GlobalSetting_ReleaseSettings = new Guid("6712c1b4-295c-1ac7-4726-d671f31ec4f4");
        public static readonly Guid Class_System_GlobalSetting_ServiceRequestSettings = new Guid("fa662352-1660-33ae-6316-7fe1c9fecc6d");
        /// <summary>
        /// The knowledge criteria filter on Status, PrimaryLocaleID, Tag, ArticleId, Title,
        /// Abstract and Keywords of this class, written as KB!System.Knowledge.Article. This id and
        /// those names must refer to the same class.
        /// </summary>
        public static readonly Guid Class_System_Knowledge_Article = new Guid("ca1410d8-6182-1531-092b-d2232f396bb8");
        public static readonly Guid Class_System_Knowledge_Article_HTML_Extension = new Guid("186cf9a6-7246-47da-513f-83caa443c4d9");
        public static readonly Guid Class_System_Notification_Template_SMTP = new Guid("0814d9a7-8332-a5df-2ec8-34d07f3d40db");
        /// <summary>
        /// Criteria_GetROs_WithSOLanguageFilter_Template and
        /// Criteria_GetPublishedRequestOfferingsByPath select objects of this class by their Status
        /// and Path properties.
        /// </summary>
        public static readonly Guid Class_System_RequestOffering = new Guid("8fc1cd4a-b39e-2879-2ba8-b7036f9d8ee7");
        public static readonly Guid Class_System_Reviewer = new Guid("2f28a9ae-0e94-c895-c087-b222b231dd46");
        /// <summary>
        /// The request offering criteria reach this class's CultureName through
        /// ServiceOfferingRelatesToRequestOffering with SeedRole='Target', starting from the
        /// request offering. An offering whose CultureName is null or empty passes the language
        /// filter for every user.
        /// </summary>
        public static readonly Guid Class_System_ServiceOffering = new Guid("2c40c623-a0df-7166-9e9a-2f869fb4d93f");
        public static readonly Guid Class_System_StarRating = new Guid("d37f9d4f-d641-a28c-fbae-0afda6dc64f0");
        /// <summary>
        /// Criteria_GetWorkItemById matches the Id property of this class, which is text such as
        /// IR123. CriteriaGetObjectById instead matches the instance Guid, so the two lookups take
        /// different inputs.
        /// </summary>
        public static readonly Guid Class_System_WorkItem = new Guid("f59821e2-0364-ed2c-19e3-752efbb1ece9");
        public static readonly Guid Class_System_WorkItem_Activity = new Guid("42642d4f-d342-3f1b-965c-628a0f4119e2");
        public static readonly Guid Class_System_WorkItem_Activity_DependentActivity = new Guid("e786e1c7-b1fe-5b8b-ef8f-9e2dc346c44f");
        public static readonly Guid Class_System_WorkItem_Activity_ManualActivity = new Guid("7ac62bd4-8fce-a150-3b40-16a39a61383d");
        public static readonly Guid Class_System_WorkItem_Activity_ParallelActivity = new Guid("568c49f2-d7d6-d7d7-89dc-dfb5b39fded7");
        public static readonly Guid Class_System_WorkItem_Activity_ReviewActivity = new Guid("bfd90aaa-80dd-0fbb-6eaf-65d92c1d8e36");
        public static readonly Guid Class_System_WorkItem_Activity_SequentialActivity = new Guid("0ad0812b-f267-52bf-9f11-c56587786791");
        public static readonly Guid Class_System_WorkItem_ChangeRequest = new Guid("e6c9cf6e-d7fe-1b5d-216c-c3f5d2c7670c");
        public static readonly Guid Class_System_WorkItem_Incident = new Guid("a604b942-4c7b-2fb2-28dc-61dc6f465c68");
        public static readonly Guid Class_System_WorkItem_Incident_GeneralSetting = new Guid("613c9f3e-9b94-1fef-4088-16c33bfd0be1");
        public static readonly Guid Class_System_WorkItem_Problem = new Guid("422afc88-5eff-f4c5-f8f6-e01038cde67f");
        public static readonly Guid Class_System_WorkItem_ReleaseRecord = new Guid("f9da0e21-6109-eadf-28aa-8ba35c4e8510");
        public static readonly Guid Class_System_WorkItem_ServiceRequest = new Guid("a5d41de2-0ae0-394d-acf8-46caee562706");
        public static readonly Guid Class_System_WorkItem_TroubleTicket = new Guid("f20a2c01-a0fe-c48c-db71-aade427d19ec");
        public static readonly Guid Class_System_WorkItem_TroubleTicket_ActionLog = new Guid("dbb6a632-0a7e-cef8-1fc9-405d5cd4d911");
        public static readonly Guid Class_System_WorkItem_TroubleTicket_UserCommentLog = new Guid("a3d4e16f-5e8a-18ba-9198-d9815194c986");
        public static readonly Guid Class_obsaLin_Extensions_ITSMPortalCMDB = new Guid("0a290277-d297-c5fc-76fe-39259c863012");
        public static readonly Guid Class_obsaLin_ITSMPortal_Analyst_FavoriteView = new Guid("6236f17f-45b7-2017-d2a5-ed9f439b350e");
        public static readonly Guid Class_obsaLin_SupportGroupAssigment_Settings = new Guid("daf899d4-7df4-b041-a1ef-b07eee989ce2");
        /// <summary>
        /// Its Announcement and User properties have the ids
        /// PropertyId_obsaLin_UserPreference_AnnouncementDismissed_*.
        /// Criteria_GetAnnouncementsNotDismissedForTheUser compares that User property with a user
        /// instance id.
        /// </summary>
        public static readonly Guid Class_obsaLin_UserPreference_AnnouncementDismissed = new Guid("fbf58516-aa9f-9bd6-0060-df75fcb30c00");
        public static readonly Guid Class_obsaLin_UserPreference_FavoriteRequestOffering = new Guid("f115f982-243e-fb8a-fa54-2d29576b8f58");
        /// <summary>
        /// Criteria_GetViewSettings and Criteria_GetDefaultViewSettings select objects of this
        /// class by ViewId, by IsDefault for the default one, and by the UserHasPreference link to
        /// the connected user.
        /// </summary>
        public static readonly Guid Class_obsaLin_UserPreference_PortalViewSettings = new Guid("335a2acf-a44e-336a-4220-1f45623110e4");
        public static readonly Guid Class_obsaLin_UserPreference_RequestOfferingTemplate = new Guid("6271bacd-2613-c66e-cb6e-8924723e6307");

        /// <summary>
        /// Enumeration ids, worked out from the enumeration names the same way.
        /// </summary>
        public static readonly Guid Enum_ActivityStatusEnum_Active = new Guid("11fc3cef-15e5-bca4-dee0-9c1155ec8d83");
        public static readonly Guid Enum_ActivityStatusEnum_Completed = new Guid("9de908a1-d8f1-477e-c6a2-62697042b8d9");
        public static readonly Guid Enum_ActivityStatusEnum_Failed = new Guid("144bcd52-a710-2778-2a6e-c62e0c8aae74");
        public static readonly Guid Enum_ActivityStatusEnum_OnHold = new Guid("d544258f-24da-1cf3-c230-b057aaa66bed");
        public static readonly Guid Enum_ActivityStatusEnum_Ready = new Guid("50c667cf-84e5-97f8-f6f8-d8acd99f181c");
        /// <summary>
        /// A change's implementation result and its status are separate enumerations. This is the
        /// result value; Enum_ChangeStatusEnum_Cancelled is the status value, with its own id, and
        /// the two never compare equal.
        /// </summary>
        public static readonly Guid Enum_ChangeImplementationResultsEnum_Cancelled = new Guid("bdf53e11-bd9d-c1ce-014f-c5b43de360df");
        public static readonly Guid Enum_ChangeStatusEnum_Cancelled = new Guid("877defb6-0d21-7d19-89d5-a1107d621270");
        public static readonly Guid Enum_ChangeStatusEnum_Closed = new Guid("f228d50b-2b5a-010f-b1a4-5c7d95703a9b");
        public static readonly Guid Enum_DecisionEnum_NotYetVoted = new Guid("dae75d12-89ac-a8d8-4fe3-516c2a6a26f7");
        public static readonly Guid Enum_DesicionEnum_Approved = new Guid("0e856c6c-04e5-0a8e-6041-bc7715b4747e");
        public static readonly Guid Enum_DesicionEnum_Rejected = new Guid("107fc6bd-2bb3-0282-4425-f43b5b32ef13");
        public static readonly Guid Enum_IncidentResolutionCategoryEnum_Cancelled = new Guid("639f769a-2901-a643-591d-b6d813dffc16");
        /// <summary>
        /// Incidents and service requests each have their own source enumeration, so this id and
        /// Enum_ServiceRequestSourceEnum_Portal are different values and can't stand in for each
        /// other.
        /// </summary>
        public static readonly Guid Enum_IncidentSourceEnum_Portal = new Guid("6ef191ce-3124-2974-94fb-020c677f4017");
        public static readonly Guid Enum_IncidentStatusEnum_Active = new Guid("5e2d3932-ca6d-1515-7310-6f58584df73e");
        public static readonly Guid Enum_IncidentStatusEnum_Closed = new Guid("bd0ae7c4-3315-2eb3-7933-82dfc482dbaf");
        public static readonly Guid Enum_IncidentStatusEnum_Resolved = new Guid("2b8830b6-59f0-f574-9c2a-f4b4682f1681");
        public static readonly Guid Enum_ProblemStatusEnum_Active = new Guid("720438eb-ba08-1263-0944-6791fcb48991");
        public static readonly Guid Enum_SLAInstance_Status = new Guid("afd0ab30-4d8c-4ff0-dff9-216eca122d4e");
        /// <summary>
        /// This is the implementation-result value, separate from
        /// Enum_ServiceRequestStatusEnum_Canceled, which is the status value with its own id.
        /// </summary>
        public static readonly Guid Enum_ServiceRequestImplementationResultsEnum_Canceled = new Guid("e8863e3a-1ac3-159e-1cf6-d9d9638ffb9a");
        public static readonly Guid Enum_ServiceRequestSourceEnum_Portal = new Guid("e98657b3-2e82-9eda-ab3d-7cbb8dec8f01");
        public static readonly Guid Enum_ServiceRequestStatusEnum_Canceled = new Guid("ea703ea1-5faa-59c9-ad75-4d1b840f3899");
        public static readonly Guid Enum_ServiceRequestStatusEnum_Closed = new Guid("370c6eac-9069-5db3-3215-68a4e8d55b70");
        public static readonly Guid Enum_ServiceRequestStatusEnum_New = new Guid("7c238de2-6614-a9c4-4789-fbe3072e8731");
        public static readonly Guid Enum_System_Announcement_PriorityEnum_Critical = new Guid("13a0d2e7-26ac-081b-aa59-e09f78adb7c9");
        public static readonly Guid Enum_System_Announcement_PriorityEnum_Low = new Guid("9cb0e9c2-4012-c30b-1e91-5e1272083d7b");
        public static readonly Guid Enum_System_Announcement_PriorityEnum_Medium = new Guid("4c02d027-2991-73eb-f8ca-f0123be92705");
        public static readonly Guid Enum_System_Internal_ManagementPack_Images_u16x16Icon = new Guid("f12781d6-ee13-8a03-7aed-49580ebb290b");
        public static readonly Guid Enum_System_Internal_ManagementPack_Images_u32x32Icon = new Guid("dc29bc42-3f14-f8b2-1500-f84adb249b73");
        public static readonly Guid Enum_System_Knowledge_CategoryEnum = new Guid("c3dbcba8-0357-606b-0744-13c23f9a6af1");
        /// <summary>
        /// Draft and Published are the two offering status ids kept here. Both request offering
        /// criteria accept only the Published one.
        /// </summary>
        public static readonly Guid Enum_System_Offering_StatusEnum_Draft = new Guid("f5b93d1f-1653-24c6-385e-994ed5e547a9");
        /// <summary>
        /// The same id appears as literal text in Criteria_GetROs_WithSOLanguageFilter_Template and
        /// Criteria_GetPublishedRequestOfferingsByPath, because const XML can't read this field.
        /// Changing this value without also editing both texts would leave those queries filtering
        /// on the old status.
        /// </summary>
        public static readonly Guid Enum_System_Offering_StatusEnum_Published = new Guid("9ca7e043-7b52-8cec-f5fb-67d56634d18f");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_EmailSent = new Guid("15e86d4a-1b55-01be-c9fa-660a3cb3fc26");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_FileAttached = new Guid("aa88cefa-1c40-c1d2-8d64-162f5cb25f2b");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_FileDeleted = new Guid("308f9416-c672-200f-adb2-8e8cb10e2c33");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_RecordAssigned = new Guid("b04370d9-3d4f-3981-61bb-ac9462a1fe65");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_RecordClosed = new Guid("6d051b98-bf5d-d63c-595c-daf7ef9919c6");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_RecordDispatched = new Guid("c80bbb3a-528a-cc9d-58d3-22e6cf6a3ce4");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_RecordEscalated = new Guid("4c04d527-a16a-58ed-c0a8-821f53b67f09");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_RecordOpened = new Guid("57c84711-ab28-291a-793b-60d6532a35e3");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_RecordReopened = new Guid("c3b2471e-4662-f394-7d0a-4d54743a8232");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_RecordResolved = new Guid("5ca2cfee-6740-1576-540b-ce17222840b8");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_SurveyCompleted = new Guid("2d5568c7-c16b-71fa-ca3d-9b7b27140feb");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_TaskExecuted = new Guid("d3a676ea-8251-cb74-f301-fa4a0697d21c");
        public static readonly Guid Enum_System_WorkItem_ActionLogEnum_TemplateApplied = new Guid("10d1d40a-80b4-6f35-f9fd-7e536decf297");
        public static readonly Guid Enum_obsaLin_ITSMPortal_Analyst_PublishedView = new Guid("ba98aa35-edf1-56ce-f225-b49f7120e52c");
        public static readonly Guid Enum_obsaLin_ITSMPortal_Analyst_RunUnderAppPoolView = new Guid("998eaae4-4c6a-3781-a85f-2d6e4f77eb40");

        /// <summary>
        /// Relationship ids, worked out from the relationship names the same way.
        /// </summary>
        public static readonly Guid Rel_Jaldania_ChecklistTaskCompletedBy = new Guid("3f779696-5847-f0bd-6e3c-57bac59125f1");
        public static readonly Guid Rel_Jaldania_KBRatingMadeByUser = new Guid("3d757bf9-a433-7042-3689-6231223593e7");
        public static readonly Guid Rel_Jaldania_SettingsHasAnonymousUser = new Guid("d287229e-c565-cdf9-07c3-c2f815f75377");
        public static readonly Guid Rel_Microsoft_SystemCenter_ServiceDesigner_ServiceHasGroups = new Guid("615cff5b-8472-2e4e-57d6-3e42fc78c3e7");
        public static readonly Guid Rel_System_ConfigItemContainsConfigItem = new Guid("91ff6f8e-226f-68b6-d132-d1d2df453693");
        public static readonly Guid Rel_System_Containment = new Guid("189f4500-7a70-db53-9566-feea4695da29");
        public static readonly Guid Rel_System_EntityLinksToKnowledgeDocument = new Guid("ec8a256b-cc89-6f18-af6a-e9cdc38cc573");
        public static readonly Guid Rel_System_FileAttachmentAddedByUser = new Guid("ffd71f9e-7346-d12b-85d6-7c39f507b7bb");
        public static readonly Guid Rel_System_Knowledge_DocumentHasAverageRating = new Guid("7b2bf7bb-29f2-31e3-b205-66cea358b0a9");
        public static readonly Guid Rel_System_Reference = new Guid("5996b276-2d7f-7ca5-68e7-09186d9462d5");
        public static readonly Guid Rel_System_ReviewActivityHasReviewer = new Guid("6e05d202-38a4-812e-34b8-b11642001a80");
        public static readonly Guid Rel_System_ReviewerIsUser = new Guid("90da7d7c-948b-e16e-f39a-f6e3d1ffc921");
        public static readonly Guid Rel_System_ReviewerVotedByUser = new Guid("9441a6d1-1317-9520-de37-6c54512feeba");
        /// <summary>
        /// The request offering criteria follow this relationship by name, with the request
        /// offering as the seed in the Target role, to read the service offering's CultureName.
        /// </summary>
        public static readonly Guid Rel_System_ServiceOfferingRelatesToRequestOffering = new Guid("be417a55-6622-0fc3-fcea-90cd23e0fc23");
        public static readonly Guid Rel_System_ServiceRelatesToServiceOffering = new Guid("71b15a90-4b36-2c9a-0e6a-f84cf8c6738a");
        /// <summary>
        /// Criteria_GetFavoriteOffering, Criteria_GetViewSettings and
        /// Criteria_GetDefaultViewSettings follow this relationship with SeedRole='Target', from
        /// the preference to its user. They compare that user's Id with the [me] token, which
        /// limits each result to the connected user's own preferences.
        /// </summary>
        public static readonly Guid Rel_System_UserHasPreference = new Guid("649e37ab-bf89-8617-94f6-d4d041a05171");
        /// <summary>
        /// Criteria_GetWIsByAffectedOrCreatedUser joins this path and
        /// Rel_System_WorkItemCreatedByUser with Or. Either link to the connected user is enough,
        /// and a work item linked both ways is still one result object.
        /// </summary>
        public static readonly Guid Rel_System_WorkItemAffectedUser = new Guid("dff9be66-38b0-b6d6-6144-a412a3ebd4ce");
        public static readonly Guid Rel_System_WorkItemAssignedToUser = new Guid("15e577a3-6bf9-6713-4eac-ba5a5b7c4722");
        public static readonly Guid Rel_System_WorkItemContainsActivity = new Guid("2da498be-0485-b2b2-d520-6ebd1698e61b");
        /// <summary>
        /// This is the second branch of the Or in Criteria_GetWIsByAffectedOrCreatedUser.
        /// </summary>
        public static readonly Guid Rel_System_WorkItemCreatedByUser = new Guid("df738111-c7a2-b450-5872-c5f3b927481a");
        /// <summary>
        /// This is a separate relationship from Rel_System_WorkItem_TroubleTicketHasActionLog, with
        /// its own id, although both names end in HasActionLog.
        /// </summary>
        public static readonly Guid Rel_System_WorkItemHasActionLog = new Guid("0edb327d-7ef8-0501-0494-df0a51eaba38");
        public static readonly Guid Rel_System_WorkItemHasCommentLog = new Guid("79d27435-5917-b0a1-7911-fb2b678f32a6");
        public static readonly Guid Rel_System_WorkItemHasFileAttachment = new Guid("aa8c26dc-3a12-5f88-d9c7-753e5a8a55b4");
        public static readonly Guid Rel_System_WorkItemHasSLAInstanceInformation = new Guid("ba08f9bb-85c7-20d8-05e3-0035938cddd5");
        public static readonly Guid Rel_System_WorkItemRelatesToConfigItem = new Guid("d96c8b59-8554-6e77-0aa7-f51448868b43");
        public static readonly Guid Rel_System_WorkItemRelatesToRequestOffering = new Guid("2730587f-3d88-a4e4-42d8-08cf94535a6e");
        public static readonly Guid Rel_System_WorkItemRelatesToWorkItem = new Guid("cb6ce813-ea8d-094d-ee5a-b755701f4547");
        public static readonly Guid Rel_System_WorkItem_TroubleTicketHasActionLog = new Guid("a860c62e-e675-b121-f614-e52fcbd9ef2c");
        public static readonly Guid Rel_System_WorkItem_TroubleTicketHasAnalystComment = new Guid("835a64cd-7d41-10eb-e5e4-365ea2efc2ea");
        public static readonly Guid Rel_System_WorkItem_TroubleTicketHasUserComment = new Guid("ce423786-16dd-da9c-fb7b-21ab5189e12b");
        public static readonly Guid Rel_System_WorkItem_TroubleTicketResolvedByUser = new Guid("f7d9b385-a84d-3884-7cde-e2c926d931a5");
        /// <summary>
        /// Criteria_GetAnnouncementsNotDismissedForTheUser follows this relationship by name
        /// through the Supporting alias and wraps the test in Not. An announcement with no
        /// dismissal for the given user passes.
        /// </summary>
        public static readonly Guid Rel_obsaLin_AnnouncementItemHasDismissed = new Guid("87dc0862-38d0-86d9-27f2-302611c8dbf2");
        /// <summary>
        /// Criteria_GetFavoriteOffering writes the relationship name with the same spelling,
        /// TemplateRelatesToRequetOffering. The name in that text and the name this id is derived
        /// from must stay identical.
        /// </summary>
        public static readonly Guid Rel_obsaLin_TemplateRelatesToRequetOffering = new Guid("5e264d35-f327-3f48-6007-60b076ee3925");

        /// <summary>
        /// Type projection ids, worked out from the projection names the same way.
        /// </summary>
        public static readonly Guid System_RequestOffering_RelatedServiceOfferingsProjection = new Guid("242e4843-e697-67ed-2c49-97f3990a8fc5");
        /// <summary>
        /// A projection id names a seed class together with the related objects the projection
        /// lists. Objects read through one come with those components, which a plain class id does
        /// not give.
        /// </summary>
        public static readonly Guid TP_Jaldania_ChecklistTask_ProjectionType = new Guid("b1dd4a39-dfaa-c296-6d66-5ce6a19d1f0b");
        public static readonly Guid TP_Jaldania_ITSMPortalSupporting_Objects_KnowledgeArticle_ProjectionType = new Guid("9f327b8a-4ed3-c972-202d-2754f846509e");
        public static readonly Guid TP_Jaldania_ITSMPortalSupporting_Objects_ReviewActivity_ProjectionType = new Guid("ea10ffdf-93ca-3382-0705-0d41b5f6b6bc");
        public static readonly Guid TP_Jaldania_ITSMPortalSupporting_Objects_WorkItem_ProjectionType = new Guid("e2debffe-10a6-cacc-7b58-be6f0cb935c5");
        public static readonly Guid TP_Jaldania_ITSMPortalSupporting_WindowsComputer_ProjectionType = new Guid("4b044e4a-a6d0-e906-e62d-b33d2982caa6");
        public static readonly Guid TP_Microsoft_EnterpriseManagement_ServiceManager_UI_GlobalOperators_Projection = new Guid("5eb09dcf-c30b-53d0-35fb-481e0c9ceeb8");
        public static readonly Guid TP_System_RequestOffering_ProjectionType = new Guid("4abf0112-51c5-f172-cf76-2146656354ea");
        public static readonly Guid TP_System_UserOwnedConfigItems_ProjectionType = new Guid("a9b45b67-0296-1d56-800d-2e21b418b3c1");
        public static readonly Guid TP_obsaLin_Announcement_ProjectionType = new Guid("514b3c65-82c1-670a-87bf-7db297b6ec15");
        public static readonly Guid TP_obsaLin_ITSMPortalSupporting_FavoriteOfferingConnection_ProjectionType = new Guid("6debd044-5d70-ad43-ea8c-0c1709e8acf1");
        public static readonly Guid TP_obsaLin_ITSMPortalSupporting_PortalViewSettingsWithUser_ProjectionType = new Guid("ba768a86-1fc1-3927-2bc6-f9b04619be89");
        public static readonly Guid TP_obsaLin_ITSMPortalSupporting_RequestOfferingTemplate_ProjectionType = new Guid("84ed4843-fa50-2d2c-17e1-b05f68a6482e");
        public static readonly Guid TP_obsaLin_ITSMPortalSupporting_UserWithRequestOfferingTemplate_ProjectionType = new Guid("375c3778-0ed0-1983-8b05-90ef21ab99ad");
        public static readonly Guid TP_obsaLin_ITSMPortal_Analyst_FavoriteViews = new Guid("7e688dde-1a26-5427-1021-59a101e1b9a1");
        public static readonly Guid TP_obsaLin_ITSMPortal_Analyst_SLAInstanceInformation_Projection = new Guid("b0e5bc49-d825-41c9-11ad-a022fc6da144");
        public static readonly Guid TP_obsaLin_ITSMPortal_Analyst_UserWithAddress_Projection = new Guid("46dbb3bd-085e-c335-bc1c-2ce539346e72");
        public static readonly Guid TP_obsaLin_ITSMPortal_Analyst_UserWithFavoriteViews = new Guid("c5a376ea-e0c2-9e7c-27af-7a95f63a12c1");
        public static readonly Guid TP_obsaLin_ITSMPortal_Analyst_WorkItemActivities_Projection = new Guid("eaacf3ab-fcbf-e57f-95b2-f0c2b67582f4");
        public static readonly Guid TP_obsaLin_UserPreference_AnnouncementDismissed_ProjectionType = new Guid("d692b7ca-be52-2e75-2a6e-2e5910407341");
        public static readonly Guid TP_obsaLin_WorkItem_Incident_ResolvedBy_ProjectionType = new Guid("41f0165c-15b8-e978-6b84-916924b903cb");

        /// <summary>
        /// Console folder ids. Folder_Favorites is not a folder of any pack: it stands for the
        /// virtual folder of the user's favourite views.
        /// </summary>
        public static readonly Guid Folder_ServiceManager_Console_Authoring_Root = new Guid("bfe8c966-99ab-dbd1-8d19-88b43f68dfe9");
        public static readonly Guid Folder_ServiceManager_Console_RootFolder = new Guid("cc13dd12-1cfe-197d-405d-12f7897955c8");
        public static readonly Guid Folder_obsaLin_ITSMPortalSupporting_EndUserFolder = new Guid("56723217-ae9b-bb40-c268-e604abe0baff");
        public static readonly Guid Folder_obsaLin_ITSMPortalSupporting_EndUserHomeFolder = new Guid("15abfc80-d988-ac93-4419-08f36182b95c");
        /// <summary>
        /// Since no pack defines this id, looking it up as a pack folder finds nothing. It only
        /// works where it is compared as a value.
        /// </summary>
        public static readonly Guid Folder_Favorites = new Guid("5b3f3a8e-2c41-4d7c-9a51-0f6e1d2b7c11");

        /// <summary>
        /// Management pack ids: the hash of the pack name (and key token when sealed).
        /// </summary>
        public static readonly Guid MP_ServiceManager_ActivityManagement_Library = new Guid("7b8d32db-bdb4-cabf-b947-c013c0e00baa");
        /// <summary>
        /// For a sealed pack the key token is part of the hash, so the same pack signed with
        /// another key gets another id.
        /// </summary>
        public static readonly Guid MP_obsaLin_ITSMPortal_Analyst_Configuration = new Guid("8ebf3c3f-da5a-c419-5f28-368f997767a5");

        /// <summary>
        /// Property ids (sub-elements of a class): the hash of the class and the property name. Used
        /// where an object is indexed by property id.
        /// </summary>
        public static readonly Guid PropertyId_obsaLin_UserPreference_AnnouncementDismissed_Announcement = new Guid("f0bcf560-0d9e-9317-ec4e-378d22c4f571");
        /// <summary>
        /// Criteria_GetAnnouncementsNotDismissedForTheUser matches this same User property by name,
        /// through the Supporting alias, against the instance id passed as {0}.
        /// </summary>
        public static readonly Guid PropertyId_obsaLin_UserPreference_AnnouncementDismissed_User = new Guid("2e50fe6d-71e8-ea3d-2679-c75b415a69db");
        /// <summary>
        /// Content is named on the base notification template, while SeedClass and Subject are
        /// named on the SMTP template class whose id is Class_System_Notification_Template_SMTP.
        /// </summary>
        public static readonly Guid Property_System_Notification_Template_Property_Content_Reference = new Guid("f9292eb1-33ba-04f2-7983-e63104a535b2");
        public static readonly Guid Property_System_Notification_Template_SMTP_Property_SeedClass_Reference = new Guid("500bca0a-9bc6-b881-e9a9-58f8cab76761");
        public static readonly Guid Property_System_Notification_Template_SMTP_Property_Subject_Reference = new Guid("ea0fc320-a749-d424-662e-798c87b15c66");

        /// <summary>
        /// Security profile ids, the SCSM operation that reads objects, and the role of the SCSM
        /// administrators. These are not management pack elements; the user-role data uses the same ids.
        /// </summary>
        public static readonly Guid SecProfile_ActivityImplementer = new Guid("95d08f16-61d9-5111-87fb-a3a481a7d7c7");
        /// <summary>
        /// This is a profile id. UserRole_Administrators below is the id of one role, so a role is
        /// compared with that field and the profile it is built on with this one.
        /// </summary>
        public static readonly Guid SecProfile_Administrator = new Guid("2b7ac43f-3b8d-58a1-88eb-83a8f1ce8871");
        public static readonly Guid SecProfile_AdvancedOperator = new Guid("9c8aa921-72c9-51bd-93b2-ff2d9234c638");
        public static readonly Guid SecProfile_Author = new Guid("b34c2bc9-2d14-520c-b05c-ae2724da3878");
        public static readonly Guid SecProfile_ChangeInitiator = new Guid("febeeced-3857-5a23-91fd-5595f1284e2a");
        public static readonly Guid SecProfile_ChangeManager = new Guid("747e0a2f-ebb0-5e89-b0e1-c671a9e294c2");
        public static readonly Guid SecProfile_EndUser = new Guid("7f696497-9d75-5b63-a446-e75d4fbf7cb1");
        public static readonly Guid SecProfile_ImpliedActivityEditor = new Guid("d9feb674-5704-575f-882f-205afa1d7b3e");
        public static readonly Guid SecProfile_ImpliedConfigItemCustodian = new Guid("8ed9b9e5-f869-5dc1-8b6d-0de5c832e4df");
        public static readonly Guid SecProfile_ImpliedIncidentAffectedUser = new Guid("3aafdd6c-842b-5ec4-a468-e32ed401a0a6");
        public static readonly Guid SecProfile_ImpliedPrimaryComputerUser = new Guid("ee63fef7-2663-5008-b2f6-0c9b56bd1a55");
        public static readonly Guid SecProfile_ImpliedReviewer = new Guid("e7daa73f-0bc5-5201-b35b-fe567146e124");
        public static readonly Guid SecProfile_ImpliedUserPreference = new Guid("9900def6-baf8-5771-b285-cff374106da1");
        public static readonly Guid SecProfile_IncidentResolver = new Guid("b70a42c2-0a58-51d2-aa42-3e3ccf75e848");
        public static readonly Guid SecProfile_Operator = new Guid("02b50037-f76f-5d0e-a6b9-6e42170284a4");
        public static readonly Guid SecProfile_ProblemAnalyst = new Guid("c0d0fc50-3103-5b46-bb05-f36863232a68");
        public static readonly Guid SecProfile_ReadOnlyOperator = new Guid("66ddc168-0f93-58b4-a8db-c18001719fcb");
        public static readonly Guid SecProfile_ReleaseManager = new Guid("adecf750-e148-5e6d-bf6c-1d5abac275e5");
        public static readonly Guid SecProfile_ServiceRequestAnalyst = new Guid("32422cc4-817f-5c5b-b122-d49b40e90bd4");
        public static readonly Guid SecProfile_Workflow = new Guid("df9c33f4-a4bd-5492-8d0d-e5997efb76ec");
        public static readonly Guid Operation_Object__Get = new Guid("fd4bfe2e-58f2-4a5b-8b5a-9c1f3e6d2a01");
        public static readonly Guid UserRole_Administrators = new Guid("6b2c5e1f-0a9d-4c7e-8f3b-1d4a2e5c7b60");

        /// <summary>
        /// The request offering used as the generic request when none is found by path for the
        /// user's language.
        /// </summary>
        public static readonly Guid Other_GenericRequestDefaultId = new Guid("9b0f6c2a-7d1e-4b3c-a5f4-2e8d1c6b3a90");

        /// <summary>
        /// Namespaces of the SCSM criteria and sorting XML, and the empty documents of both.
        /// </summary>
        public const string CoreCriteriaNamespace = "http://Microsoft.EnterpriseManagement.Core.Criteria/";
        /// <summary>
        /// This namespace ends with a slash, like CoreCriteriaNamespace. XML namespace names
        /// compare as exact strings, so dropping the slash would name a different namespace.
        /// </summary>
        public const string CoreSortNamespace = "http://Microsoft.EnterpriseManagement.Core.Sorting/";
        /// <summary>
        /// This is a Criteria element with no Expression. The namespace is written out rather than
        /// joined from CoreCriteriaNamespace, so the two texts must be kept equal by hand. It has
        /// no braces or placeholders.
        /// </summary>
        public const string EmpltyCriteria = "<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/' />";
        /// <summary>
        /// This is the empty counterpart for sorting. It repeats CoreSortNamespace as literal text
        /// in the same way.
        /// </summary>
        public const string EmpltySorting = "<Sorting xmlns='http://Microsoft.EnterpriseManagement.Core.Sorting/' />";

        /// <summary>
        /// OData filter that leaves out configuration items pending delete. ODataExpressionHelper
        /// matches this exact text.
        /// </summary>
        public const string CriteriaOData_NotPendingDelete = "ObjectStatus/Value ne guid'47101e64-237f-12c8-e3f5-ec5a665412fb'";

        /// <summary>
        /// Criteria XML. The ones with placeholders go through string.Format, so they hold no other
        /// braces.
        /// </summary>
        /// <summary>
        /// Criteria by instance id. {0}: the id.
        /// </summary>
        public const string CriteriaGetObjectById = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Expression>
    <SimpleExpression>
      <ValueExpressionLeft><GenericProperty>Id</GenericProperty></ValueExpressionLeft>
      <Operator>Equal</Operator>
      <ValueExpressionRight><Value>{0}</Value></ValueExpressionRight>
    </SimpleExpression>
  </Expression>
</Criteria>";

        /// <summary>
        /// Criteria by a list of instance ids. {0}: the ids, each as a Value element.
        /// </summary>
        public const string CriteriaGetObjectsByIds = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Expression>
    <In>
      <GenericProperty>Id</GenericProperty>
      <Values>{0}</Values>
    </In>
  </Expression>
</Criteria>";

        /// <summary>
        /// The connected user (the [me] token). It takes no format arguments and holds no braces.
        /// </summary>
        public const string CriteriaGetCurrentUserByToken = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Expression>
    <SimpleExpression>
      <ValueExpressionLeft><GenericProperty>Id</GenericProperty></ValueExpressionLeft>
      <Operator>Equal</Operator>
      <ValueExpressionRight><Token>[me]</Token></ValueExpressionRight>
    </SimpleExpression>
  </Expression>
</Criteria>";

        /// <summary>
        /// A domain user by domain and user name. {0}: domain, {1}: user name.
        /// </summary>
        public const string CriteriaGetUserByDomainAndUserName = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='System' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='System!System.Domain.User']/Domain$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>{0}</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='System!System.Domain.User']/UserName$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>{1}</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// A work item by its Id property (IR123, SR45...). {0}: the escaped id.
        /// </summary>
        public const string Criteria_GetWorkItemById = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.WorkItem.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='WorkItem' />
  <Expression>
    <SimpleExpression>
      <ValueExpressionLeft><Property>$Context/Property[Type='WorkItem!System.WorkItem']/Id$</Property></ValueExpressionLeft>
      <Operator>Equal</Operator>
      <ValueExpressionRight><Value>{0}</Value></ValueExpressionRight>
    </SimpleExpression>
  </Expression>
</Criteria>";

        /// <summary>
        /// Work items whose affected user or creator is the connected user.
        /// </summary>
        public const string Criteria_GetWIsByAffectedOrCreatedUser = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.WorkItem.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='WorkItem' />
  <Expression>
    <Or>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><GenericProperty Path=""$Context/Path[Relationship='WorkItem!System.WorkItemAffectedUser']$"">Id</GenericProperty></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Token>[me]</Token></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><GenericProperty Path=""$Context/Path[Relationship='WorkItem!System.WorkItemCreatedByUser']$"">Id</GenericProperty></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Token>[me]</Token></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
    </Or>
  </Expression>
</Criteria>";

        /// <summary>
        /// One language clause of Criteria_GetROs_WithSOLanguageFilter_Template: the request offering
        /// belongs to a service offering of the culture {0} (for example de-DE).
        /// </summary>
        public const string Template_LanguageFilter_ROBySO = @"<Expression>
  <SimpleExpression>
    <ValueExpressionLeft><Property>$Context/Path[Relationship='ServiceCatalog!System.ServiceOfferingRelatesToRequestOffering' SeedRole='Target']/Property[Type='ServiceCatalog!System.ServiceOffering']/CultureName$</Property></ValueExpressionLeft>
    <Operator>Equal</Operator>
    <ValueExpressionRight><Value>{0}</Value></ValueExpressionRight>
  </SimpleExpression>
</Expression>";

        /// <summary>
        /// Published request offerings of a service offering in one of the user's languages or of no
        /// language. {0}: the Template_LanguageFilter_ROBySO clauses.
        /// </summary>
        public const string Criteria_GetROs_WithSOLanguageFilter_Template = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.ServiceCatalog.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='ServiceCatalog' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='ServiceCatalog!System.RequestOffering']/Status$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>9ca7e043-7b52-8cec-f5fb-67d56634d18f</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <Or>
          {0}
          <Expression>
            <UnaryExpression>
              <ValueExpression><Property>$Context/Path[Relationship='ServiceCatalog!System.ServiceOfferingRelatesToRequestOffering' SeedRole='Target']/Property[Type='ServiceCatalog!System.ServiceOffering']/CultureName$</Property></ValueExpression>
              <Operator>IsNull</Operator>
            </UnaryExpression>
          </Expression>
          <Expression>
            <SimpleExpression>
              <ValueExpressionLeft><Property>$Context/Path[Relationship='ServiceCatalog!System.ServiceOfferingRelatesToRequestOffering' SeedRole='Target']/Property[Type='ServiceCatalog!System.ServiceOffering']/CultureName$</Property></ValueExpressionLeft>
              <Operator>Equal</Operator>
              <ValueExpressionRight><Value></Value></ValueExpressionRight>
            </SimpleExpression>
          </Expression>
        </Or>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// A published request offering by its Path. {0}: the path.
        /// </summary>
        public const string Criteria_GetPublishedRequestOfferingsByPath = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.ServiceCatalog.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='ServiceCatalog' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='ServiceCatalog!System.RequestOffering']/Path$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>{0}</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='ServiceCatalog!System.RequestOffering']/Status$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>9ca7e043-7b52-8cec-f5fb-67d56634d18f</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// Published knowledge articles, not pending delete, of no language (0) or of one of the user's
        /// languages. {0}: the PrimaryLocaleID clauses (LanguageHelper.BuildExpressionWithLanguages).
        /// </summary>
        public const string Criteria_GetKBWithLCIDFilter = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.Knowledge.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='KB' />
  <Reference Id='System.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='System' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/Status$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>761b8724-8307-8f26-3dc5-cf017922b603</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='System!System.ConfigItem']/ObjectStatus$</Property></ValueExpressionLeft>
          <Operator>NotEqual</Operator>
          <ValueExpressionRight><Value>47101e64-237f-12c8-e3f5-ec5a665412fb</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <Or>
          <Expression>
            <SimpleExpression>
              <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/PrimaryLocaleID$</Property></ValueExpressionLeft>
              <Operator>Equal</Operator>
              <ValueExpressionRight><Value>0</Value></ValueExpressionRight>
            </SimpleExpression>
          </Expression>
          {0}
        </Or>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// As Criteria_GetKBWithLCIDFilter, for articles whose Tag is the portal's Featured value
        /// (Jaldania.ITSMPortalSupporting.Knowledge.TagEnum.Featured, a child of System.Knowledge.TagEnum).
        /// </summary>
        public const string Criteria_GetKBFeaturedWithLCIDFilter = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.Knowledge.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='KB' />
  <Reference Id='System.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='System' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/Status$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>761b8724-8307-8f26-3dc5-cf017922b603</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='System!System.ConfigItem']/ObjectStatus$</Property></ValueExpressionLeft>
          <Operator>NotEqual</Operator>
          <ValueExpressionRight><Value>47101e64-237f-12c8-e3f5-ec5a665412fb</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/Tag$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>be385874-6bf2-ca8f-cddc-0ff8ab089777</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <Or>
          <Expression>
            <SimpleExpression>
              <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/PrimaryLocaleID$</Property></ValueExpressionLeft>
              <Operator>Equal</Operator>
              <ValueExpressionRight><Value>0</Value></ValueExpressionRight>
            </SimpleExpression>
          </Expression>
          {0}
        </Or>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// As Criteria_GetKBWithLCIDFilter; the caller keeps the first five articles.
        /// </summary>
        public const string Criteria_GetKBRecentlyPublishedWithLCIDFilter = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.Knowledge.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='KB' />
  <Reference Id='System.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='System' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/Status$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>761b8724-8307-8f26-3dc5-cf017922b603</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='System!System.ConfigItem']/ObjectStatus$</Property></ValueExpressionLeft>
          <Operator>NotEqual</Operator>
          <ValueExpressionRight><Value>47101e64-237f-12c8-e3f5-ec5a665412fb</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <Or>
          <Expression>
            <SimpleExpression>
              <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/PrimaryLocaleID$</Property></ValueExpressionLeft>
              <Operator>Equal</Operator>
              <ValueExpressionRight><Value>0</Value></ValueExpressionRight>
            </SimpleExpression>
          </Expression>
          {0}
        </Or>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// Knowledge articles by a list of ids, of no language (0) or of one of the user's languages.
        /// {0}: the ids, each as a Value element; {{0}} becomes the {0} that LanguageHelper.BuildExpressionWithLanguages
        /// fills with the PrimaryLocaleID clauses.
        /// </summary>
        public const string Criteria_GetKBByIdsWithLCIDFilter = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.Knowledge.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='KB' />
  <Expression>
    <And>
      <Expression>
        <In>
          <GenericProperty>Id</GenericProperty>
          <Values>{0}</Values>
        </In>
      </Expression>
      <Expression>
        <Or>
          <Expression>
            <SimpleExpression>
              <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/PrimaryLocaleID$</Property></ValueExpressionLeft>
              <Operator>Equal</Operator>
              <ValueExpressionRight><Value>0</Value></ValueExpressionRight>
            </SimpleExpression>
          </Expression>
          {{0}}
        </Or>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// Published knowledge articles, not pending delete, whose id, title, abstract or keywords contain
        /// the text. {0}: the XML-escaped search text.
        /// </summary>
        public const string Criteria_SearchKBFullText = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='System.Knowledge.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='KB' />
  <Reference Id='System.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='System' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/Status$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>761b8724-8307-8f26-3dc5-cf017922b603</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='System!System.ConfigItem']/ObjectStatus$</Property></ValueExpressionLeft>
          <Operator>NotEqual</Operator>
          <ValueExpressionRight><Value>47101e64-237f-12c8-e3f5-ec5a665412fb</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <Or>
          <Expression>
            <SimpleExpression>
              <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/ArticleId$</Property></ValueExpressionLeft>
              <Operator>Like</Operator>
              <ValueExpressionRight><Value>%{0}%</Value></ValueExpressionRight>
            </SimpleExpression>
          </Expression>
          <Expression>
            <SimpleExpression>
              <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/Title$</Property></ValueExpressionLeft>
              <Operator>Like</Operator>
              <ValueExpressionRight><Value>%{0}%</Value></ValueExpressionRight>
            </SimpleExpression>
          </Expression>
          <Expression>
            <SimpleExpression>
              <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/Abstract$</Property></ValueExpressionLeft>
              <Operator>Like</Operator>
              <ValueExpressionRight><Value>%{0}%</Value></ValueExpressionRight>
            </SimpleExpression>
          </Expression>
          <Expression>
            <SimpleExpression>
              <ValueExpressionLeft><Property>$Context/Property[Type='KB!System.Knowledge.Article']/Keywords$</Property></ValueExpressionLeft>
              <Operator>Like</Operator>
              <ValueExpressionRight><Value>%{0}%</Value></ValueExpressionRight>
            </SimpleExpression>
          </Expression>
        </Or>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// Announcements of one of the user's languages or of no language. {0}: the Language clauses
        /// (LanguageHelper.BuildExpressionWithLanguages).
        /// </summary>
        public const string Criteria_GetAnnouncements = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='obsaLin.ITSMPortal.Announcement.Library' Version='1.0.0.0' PublicKeyToken='ba0c09c599f9f764' Alias='obsaLinPortal' />
  <Expression>
    <Or>
      {0}
      <Expression>
        <UnaryExpression>
          <ValueExpression><Property>$Context/Property[Type='obsaLinPortal!obsaLin.System.Announcement.Item.PortalExtension']/Language$</Property></ValueExpression>
          <Operator>IsNull</Operator>
        </UnaryExpression>
      </Expression>
    </Or>
  </Expression>
</Criteria>";

        /// <summary>
        /// Announcements the user has not dismissed. {0}: the user's instance id.
        /// </summary>
        public const string Criteria_GetAnnouncementsNotDismissedForTheUser = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='Jaldania.ITSMPortalSupporting.Library' Version='1.0.0.0' PublicKeyToken='ba0c09c599f9f764' Alias='Supporting' />
  <Expression>
    <Not>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Path[Relationship='Supporting!obsaLin.AnnouncementItemHasDismissed']/Property[Type='Supporting!obsaLin.UserPreference.AnnouncementDismissed']/User$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>{0}</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
    </Not>
  </Expression>
</Criteria>";

        /// <summary>
        /// The connected user's favourite connection to one request offering. {0}: the offering id.
        /// </summary>
        public const string Criteria_GetFavoriteOffering = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='Jaldania.ITSMPortalSupporting.Library' Version='1.0.0.0' PublicKeyToken='ba0c09c599f9f764' Alias='Supporting' />
  <Reference Id='System.SupportingItem.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='SupportingItem' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><GenericProperty Path=""$Context/Path[Relationship='Supporting!obsaLin.TemplateRelatesToRequetOffering']$"">Id</GenericProperty></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>{0}</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><GenericProperty Path=""$Context/Path[Relationship='SupportingItem!System.UserHasPreference' SeedRole='Target']$"">Id</GenericProperty></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Token>[me]</Token></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// The connected user's saved settings of one view. {0}: the view id.
        /// </summary>
        public const string Criteria_GetViewSettings = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='Jaldania.ITSMPortalSupporting.Library' Version='1.0.0.0' PublicKeyToken='ba0c09c599f9f764' Alias='Supporting' />
  <Reference Id='System.SupportingItem.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='SupportingItem' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='Supporting!obsaLin.UserPreference.PortalViewSettings']/ViewId$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>{0}</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><GenericProperty Path=""$Context/Path[Relationship='SupportingItem!System.UserHasPreference' SeedRole='Target']$"">Id</GenericProperty></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Token>[me]</Token></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// The connected user's default settings of one view. {0}: the view id.
        /// </summary>
        public const string Criteria_GetDefaultViewSettings = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='Jaldania.ITSMPortalSupporting.Library' Version='1.0.0.0' PublicKeyToken='ba0c09c599f9f764' Alias='Supporting' />
  <Reference Id='System.SupportingItem.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='SupportingItem' />
  <Expression>
    <And>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='Supporting!obsaLin.UserPreference.PortalViewSettings']/ViewId$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>{0}</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><Property>$Context/Property[Type='Supporting!obsaLin.UserPreference.PortalViewSettings']/IsDefault$</Property></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Value>True</Value></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><GenericProperty Path=""$Context/Path[Relationship='SupportingItem!System.UserHasPreference' SeedRole='Target']$"">Id</GenericProperty></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Token>[me]</Token></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// Windows computers with an IP address whose primary user is the connected user. It takes no
        /// format arguments.
        /// </summary>
        public const string Criteria_GetComputerByIp = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='Microsoft.Windows.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='Windows' />
  <Reference Id='System.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='System' />
  <Expression>
    <And>
      <Expression>
        <UnaryExpression>
          <ValueExpression><Property>$Context/Property[Type='Windows!Microsoft.Windows.Computer']/IPAddress$</Property></ValueExpression>
          <Operator>IsNotNull</Operator>
        </UnaryExpression>
      </Expression>
      <Expression>
        <SimpleExpression>
          <ValueExpressionLeft><GenericProperty Path=""$Context/Path[Relationship='System!System.ComputerPrimaryUser']$"">Id</GenericProperty></ValueExpressionLeft>
          <Operator>Equal</Operator>
          <ValueExpressionRight><Token>[me]</Token></ValueExpressionRight>
        </SimpleExpression>
      </Expression>
    </And>
  </Expression>
</Criteria>";

        /// <summary>
        /// A Windows computer by DNS name. {0}: the host name.
        /// </summary>
        public const string Criteria_GetComputerByFQDN = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='Microsoft.Windows.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='Windows' />
  <Expression>
    <SimpleExpression>
      <ValueExpressionLeft><Property>$Context/Property[Type='Windows!Microsoft.Windows.Computer']/DNSName$</Property></ValueExpressionLeft>
      <Operator>Equal</Operator>
      <ValueExpressionRight><Value>{0}</Value></ValueExpressionRight>
    </SimpleExpression>
  </Expression>
</Criteria>";

        /// <summary>
        /// A Windows computer by NetBIOS name. {0}: the computer name.
        /// </summary>
        public const string Criteria_GetComputerByNetBIOSName = @"<Criteria xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
  <Reference Id='Microsoft.Windows.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='Windows' />
  <Expression>
    <SimpleExpression>
      <ValueExpressionLeft><Property>$Context/Property[Type='Windows!Microsoft.Windows.Computer']/NetbiosComputerName$</Property></ValueExpressionLeft>
      <Operator>Equal</Operator>
      <ValueExpressionRight><Value>{0}</Value></ValueExpressionRight>
    </SimpleExpression>
  </Expression>
</Criteria>";

        /// <summary>
        /// Path of the generic request offering of a language. {0}: the two-letter language code.
        /// </summary>
        public const string Other_GenericRequestPath = "ServiceManager.ServiceCatalog.GenericIncidentRequest.GenericRequestOffering.{0}";

        /// <summary>
        /// Property names of the classes the portal writes.
        /// </summary>
        public const string Property_ActualEndDate = "ActualEndDate";
        /// <summary>
        /// Each string has to match the property name in the class definition exactly. Because
        /// these are const, a caller in another assembly keeps the old text until it is rebuilt.
        /// </summary>
        public const string Property_ClosedDate = "ClosedDate";
        /// <summary>
        /// This differs from Property_Comments only by the final s. They are two separate property
        /// names, and one can't stand for the other.
        /// </summary>
        public const string Property_Comment = "Comment";
        public const string Property_Comments = "Comments";
        public const string Property_CompletedDate = "CompletedDate";
        public const string Property_CustomerSatisfaction = "CustomerSatisfaction";
        public const string Property_CustomerSatisfactionComment = "CustomerSatisfactionComment";
        public const string Property_Decision = "Decision";
        public const string Property_DecisionDate = "DecisionDate";
        public const string Property_ImplementationResults = "ImplementationResults";
        public const string Property_IsCompleted = "IsCompleted";
        public const string Property_Notes = "Notes";
        public const string Property_ResolutionCategory = "ResolutionCategory";
        public const string Property_ResolutionDescription = "ResolutionDescription";
        public const string Property_ResolvedDate = "ResolvedDate";
        public const string Property_Status = "Status";

        /// <summary>
        /// Id prefix properties of the activity settings object.
        /// </summary>
        public const string Property_SystemWorkItemActivityIdPrefix = "SystemWorkItemActivityIdPrefix";
        /// <summary>
        /// This is built from its class name the same way as the others. For example,
        /// System.WorkItem.Activity.ManualActivity loses its dots to give
        /// SystemWorkItemActivityManualActivity, and IdPrefix is added. It pairs with
        /// Class_System_WorkItem_Activity_ManualActivity.
        /// </summary>
        public const string Property_SystemWorkItemActivityManualActivityIdPrefix = "SystemWorkItemActivityManualActivityIdPrefix";
        /// <summary>
        /// This follows the same rule for Class_System_WorkItem_Activity_ReviewActivity.
        /// </summary>
        public const string Property_SystemWorkItemActivityReviewActivityIdPrefix = "SystemWorkItemActivityReviewActivityIdPrefix";
        /// <summary>
        /// This follows the same rule for Class_System_WorkItem_Activity_ParallelActivity.
        /// </summary>
        public const string Property_SystemWorkItemActivityParallelActivityIdPrefix = "SystemWorkItemActivityParallelActivityIdPrefix";
        /// <summary>
        /// This follows the same rule for Class_System_WorkItem_Activity_SequentialActivity.
        /// </summary>
        public const string Property_SystemWorkItemActivitySequentialActivityIdPrefix = "SystemWorkItemActivitySequentialActivityIdPrefix";
        /// <summary>
        /// This follows the same rule for Class_System_WorkItem_Activity_DependentActivity.
        /// </summary>
        public const string Property_SystemWorkItemActivityDependentActivityIdPrefix = "SystemWorkItemActivityDependentActivityIdPrefix";
        /// <summary>
        /// This follows the same rule for
        /// Class_Microsoft_SystemCenter_Orchestrator_RunbookAutomationActivity_Base:
        /// Microsoft.SystemCenter.Orchestrator.RunbookAutomationActivity.Base becomes
        /// MicrosoftSystemCenterOrchestratorRunbookAutomationActivityBase, plus IdPrefix.
        /// </summary>
        public const string Property_MicrosoftSystemCenterOrchestratorRunbookAutomationActivityBaseIdPrefix = "MicrosoftSystemCenterOrchestratorRunbookAutomationActivityBaseIdPrefix";

        /// <summary>
        /// A Guid with or without braces, nothing else.
        /// </summary>
        public static readonly Regex GuidExpression = new Regex(@"^\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}?$", RegexOptions.Compiled);

        /// <summary>
        /// Tokens in question prompts that the request offering model reads (the console writes the
        /// same tokens, see the console's Constants).
        /// </summary>
        public const string Token_NoPreloadForQuery = "<%NoPreload%>";
        /// <summary>
        /// Like Token_NoPreloadForQuery, this token takes no value, so it is held as plain text.
        /// The tokens below carry a value and need a Regex.
        /// </summary>
        public const string Token_ExpandResults = "<%ExpandResults%>";
        /// <summary>
        /// For example, &lt;%DefaultValue Value="Hardware"%&gt; gives the value group Hardware. The
        /// opening and closing quote may each be ' or ", and case is ignored. At least one
        /// whitespace character must separate DefaultValue from Value. Because .* is greedy and
        /// doesn't cross a newline, the group runs to the last quote followed by %&gt; on that
        /// line.
        /// </summary>
        public static readonly Regex Token_DefaultValueRegex = new Regex("<%DefaultValue\\s+Value=[\\\"'](?<value>.*)[\\\"']%>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// &lt;%PageBreak Title="Contact"%&gt; matches the first branch with Title Contact.
        /// &lt;%PageBreak%&gt; and &lt;%PageBreak %&gt; match the second branch, where the Title
        /// group doesn't succeed. A title in single quotes matches neither branch. The first branch
        /// is the same pattern as Token_PageBreakTitleRegex, so the two must change together.
        /// </summary>
        public static readonly Regex Token_PageBreakRegex = new Regex("(<%PageBreak\\s+Title=\\\"(?<Title>.*)\\\"%>)|(<%PageBreak\\s*?%>)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// The title of a titled page break, its only group.
        /// </summary>
        public static readonly Regex Token_PageBreakTitleRegex = new Regex("<%PageBreak\\s+Title=\\\"(?<Title>.*)\\\"%>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}
