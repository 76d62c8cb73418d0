using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Models.EMO
{
    /// <summary>
    /// Класс-обертка для ManagementPackObject
    /// </summary>
    public class EMOWraperPortal : Shared.EMO.EMOWraper
    {
        public EMOWraperPortal(ISdkService sdkService, bool returnStream = true, bool wrapperLightMode = false) : base(sdkService, sdkService.Localization.DefaultRequestCulture.UICulture, returnStream, wrapperLightMode ) { }        
    }
}
