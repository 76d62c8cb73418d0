// Stands in for Syncfusion.Licensing.SyncfusionLicenseProvider (the vendor's licence registration): the stand-in
// renderer needs no licence, so the key is not checked or kept.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
