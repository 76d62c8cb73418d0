using System;

namespace obsaLin.ITSMPortal.Helpers
{
    public class WebConstants
    {
        public const string ResourceFolder = "App_GlobalResources";
        public static readonly Guid MP_obsaLin_ITSMPortal_Analyst_Library = new Guid("87856fa0-f06f-4c6c-ed31-c4ad8ec8453f");
        public const string Policy_SMAdmins = "SMAdmins";

        public const string Policy_Anonymous = "AnonymousCheck";

        internal static string ProductId = "itsmPortalv2";
        public const string ContextItem_LisenseModel = "_LisenseInfo";
    }
}
