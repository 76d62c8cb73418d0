/*
 * Selects one of three display modes for the end-user service catalog.
 */
namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public enum ServiceCatalogModeEnum
    {
        OneClick,
        Browser,
        BrowserWithOverview
    }
}
