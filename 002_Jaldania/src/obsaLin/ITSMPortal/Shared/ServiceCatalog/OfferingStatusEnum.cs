/*
 * Offering states. Null is listed first, so it is the default value 0.
 */
using Jaldania.ITSMPortal.Console.UI.Instances.ServiceCatalog;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog
{
    public enum OfferingStatusEnum 
    {
        Null, Published, Draft, Unknown
    }
}
