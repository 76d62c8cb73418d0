/*
 * Portal wrapper over the shared EMO wrapper that passes it the SDK service and that service's
 * default request UI culture; full data defaults on, light mode off.
 */
using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Models.EMO
{
    /// <summary>
    /// Класс-обертка для ManagementPackObject
    /// </summary>
    public class EMOWraperPortal : Shared.EMO.EMOWraper, Shared.EMO.ISdkEMOWrapper
    {
        public EMOWraperPortal(ISdkService sdkService, bool useFullData = true, bool lightmode = false) : base(sdkService, sdkService.Localization.DefaultRequestCulture.UICulture, useFullData, lightmode ) { }        
    }
}
