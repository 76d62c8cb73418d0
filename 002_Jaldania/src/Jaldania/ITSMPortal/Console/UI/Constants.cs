/*
 * Holds the shared identifiers the console UI uses to find Service Manager objects. These are
 * product name strings, GUIDs for management packs, type projections, classes and relationships,
 * and literal tokens that can appear in question text. Two regular expressions parse the tokens
 * that carry attributes, and one localization helper looks up display strings. Every member is
 * static, so all values are created the first time any member is read, in the order they are
 * declared. QuestionExtension compares a question's control class Id against the portal control
 * GUIDs below.
 */
using System;
using System.Text.RegularExpressions;

namespace Jaldania.ITSMPortal.Console.UI
{
   class Constants
    {
        /// <summary>
        /// Plain product name strings; nothing in this class parses or checks them.
        /// </summary>
        public const string Product_PortalSuite = "ITSMPortalSuitev3";
        public const string Product_ITSMPortal = "ITSMPortalEndUserv3" ;
        public const string Product_AnalystPortal = "ITSMPortalAnalystv3" ;
        public const string Product_CheckListActivity = "CheckListActivityv1" ;
        public const string Product_ProductivityPack = "scsmProdPackv1" ;

        /// <summary>
        /// Each GUID is parsed from its string form once, at type initialization; a malformed
        /// literal would make the Guid constructor throw and surface as a
        /// TypeInitializationException on any later use of the class.
        /// </summary>
        public static readonly Guid ObjectTemplate_obsaLin_ITSMPortal_DummyTemplate = new Guid("bf6a9f58-ae53-90e5-018d-15c4276585dd");
        public static readonly Guid MP_Jaldania_ITSMPortalSupporting_Library = new Guid("4245cb33-e7ac-7420-a720-63bd363e2821");

        public static Guid TP_Jaldania_ITSMPortalSupporting_FormFillingActivity_ProjectionType = new Guid("f4c8317d-41a3-df27-cfbb-a15bf3358c0b");
        public static Guid TP_Jaldania_ITSMPortalSupporting_ConfigItem_IconTypeProjection = new Guid("c0f05105-4d87-ab7f-e0a0-cc820a74b2c7");
        public static readonly Guid TP_Jaldania_ITSMPortalSupporting_RequestOffering_PreviewForm_ProjectionType = new Guid("9166fb31-4b45-5465-4749-e178d20b1f6e");
        public static readonly Guid TP_System_RequestOffering_ProjectionType = new Guid("4abf0112-51c5-f172-cf76-2146656354ea");

        public static readonly Guid TP_obsaLin_Extensions_ITSMPortalCMDB_Projection = new Guid("57754734-7b60-001d-3d3b-7f04abaae2e1");

        public static readonly Guid Class_System_Entity = new Guid("55270a70-ac47-c853-c617-236b0cff9b4c");
        /// <summary>
        /// Guid parsing ignores letter case, so this uppercase literal compares equal to the same
        /// value written in lowercase.
        /// </summary>
        public static readonly Guid Class_System_FileAttachment = new Guid("68A35B6D-CA3D-8D90-F93D-248CEFF935C0");
        public static Guid Class_System_RequestOffering = new Guid("8fc1cd4a-b39e-2879-2ba8-b7036f9d8ee7");
        public static Guid Class_Jaldania_Announcement_Settings = new Guid("576c564e-fac6-12db-2820-0e8163c2cf79");
        public static readonly Guid Class_System_ServiceOffering = new Guid("2c40c623-a0df-7166-9e9a-2f869fb4d93f");

        public static readonly Guid Class_System_WorkItem_Activity_ReviewActivity = new Guid("bfd90aaa-80dd-0fbb-6eaf-65d92c1d8e36");
        public static readonly Guid Class_System_Reviewer = new Guid("2f28a9ae-0e94-c895-c087-b222b231dd46");

        /// <summary>
        /// GetPortalEnumValue maps each of these subclass GUIDs, plus the ExternalQuery one below,
        /// to a PortalControlsEnum value; this base PortalControl GUID is not among them, so a
        /// control of exactly this class maps to UNKNOWN.
        /// </summary>
        public static readonly Guid Class_System_SupportingItem_PortalControl = new Guid("ad0791fa-30c4-07bc-9f71-4f0f589b78b2");
        public static readonly Guid Class_System_SupportingItem_PortalControl_Boolean = new Guid("aadbd560-79fe-c144-7037-28bf8f5133af");
        public static readonly Guid Class_System_SupportingItem_PortalControl_DateTime = new Guid("c6604d7a-2683-7d67-d8db-4c1b05799a36");
        public static readonly Guid Class_System_SupportingItem_PortalControl_Double = new Guid("984ccc8d-d567-0a4c-f8ba-4256ea8f0c86");
        public static readonly Guid Class_System_SupportingItem_PortalControl_FileAttachment = new Guid("70c53a7f-b7f9-e5c2-950e-4d583e8cec1b");
        public static readonly Guid Class_System_SupportingItem_PortalControl_InlineList = new Guid("1c34c3f3-8478-1de8-615b-f843e14bc8aa");
        public static readonly Guid Class_System_SupportingItem_PortalControl_InstancePicker = new Guid("3d72caa0-609b-ee1f-5aaf-3f75bd90b682");
        public static readonly Guid Class_System_SupportingItem_PortalControl_Integer = new Guid("5e7d990f-5a07-4c8e-0f98-d8b31c5ef930");
        public static readonly Guid Class_System_SupportingItem_PortalControl_List = new Guid("1397976d-a415-a182-29f6-f0ddfd7fa02d");
        public static readonly Guid Class_System_SupportingItem_PortalControl_String = new Guid("be84970e-fe4a-f9db-203e-066da4be5b35");

        public static readonly Guid Class_obsaLin_ITSMPortal_PortalControl_ExternalQuery = new Guid("6193e148-7440-d768-e5d3-c2a5f9b4344d");
        public static readonly Guid Class_obsaLin_ITSMPortal_ValidationScript = new Guid("c481dcf8-19a7-fa3b-a35f-e88e1b53cb25");
        public static readonly Guid Class_obsaLin_ITSMPortal_ExternalDataScript = new Guid("a3bdc58f-5005-2ae0-2983-40b41c09b62a");
        public static readonly Guid Class_obsaLin_ITSMPortal_DefaultValueScript = new Guid("3d098909-8f08-1676-840d-8bb796b737a9");

        public static readonly Guid Class_obsaLin_Extensions_ITSMPortalCMDB = new Guid("0a290277-d297-c5fc-76fe-39259c863012");


        public static readonly Guid Rel_System_ReviewerVotedByUser = new Guid("9441a6d1-1317-9520-de37-6c54512feeba");
        public static readonly Guid Rel_System_WorkItemRelatesToConfigItem = new Guid("d96c8b59-8554-6e77-0aa7-f51448868b43");
        public static readonly Guid Rel_System_WorkItemAboutConfigItem = new Guid("b73a6094-c64c-b0ff-9706-1822df5c2e82");
        public static readonly Guid Rel_System_ReviewActivityHasReviewer = new Guid("6e05d202-38a4-812e-34b8-b11642001a80");

        /// <summary>
        /// Exact-text markers; the DefaultValue and PageBreak markers also have attribute forms
        /// such as a Value or Title, which these literal strings do not match and only the regular
        /// expressions below do.
        /// </summary>
        public static String Token_NoPreloadForQuery = "<%NoPreload%>";
        public static String Token_PageBreak = "<%PageBreak%>";
        public static String Token_ExpandResults = "<%ExpandResults%>";
        public static String Token_DefaultValue = "<%DefaultValue%>";

        /// <summary>
        /// Matches the DefaultValue token with a Value attribute in single or double quotes, in any
        /// letter case, and captures the text between the quotes in the group named value; for
        /// &lt;%DefaultValue Value='High'%&gt; that group holds High.
        /// </summary>
        public static Regex Token_DefaultValueRegex = new Regex("<%DefaultValue\\s+Value=[\\\"'](?<value>.*)[\\\"']%>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// The first branch matches &lt;%PageBreak Title="x"%&gt; and captures x in the group
        /// Title, accepting double quotes only; the second matches a bare &lt;%PageBreak%&gt;,
        /// allowing whitespace before %&gt;. For a bare break the Title group is unsuccessful and
        /// its Value is an empty string.
        /// </summary>
        public static Regex Token_PageBreakRegex = new Regex("(<%PageBreak\\s+Title=\\\"(?<Title>.*)\\\"%>)|(<%PageBreak\\s*?%>)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Must stay below MP_Jaldania_ITSMPortalSupporting_Library: static initializers run top to
        /// bottom, so moving this line above that field would pass Guid.Empty to the helper.
        /// Creating the helper asks the console framework for a session the first time Constants is
        /// used.
        /// </summary>
        public static readonly LocalizationHelper LocalizationStrings = new LocalizationHelper("Jaldania.ITSMPortalSupporting.GeneralStrings", MP_Jaldania_ITSMPortalSupporting_Library);
    }
}
