/*
 * Exposes one Enterprise Management Group through a read-only property.
 */
using Microsoft.EnterpriseManagement;

namespace obsaLin.ITSMPortal.Shared.Model
{
    public interface IMGService
    {
        EnterpriseManagementGroup MG { get; }
    }
}
