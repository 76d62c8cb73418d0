/*
 * Offering states, including explicit Null and Unknown members, where Null is the zero default.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog
{
    public enum OfferingStatusEnum
    {
        Null,
        Published,
        Draft,
        Unknown
    }

}
