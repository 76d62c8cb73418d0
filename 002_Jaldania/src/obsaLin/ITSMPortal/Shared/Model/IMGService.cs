/*
 * A contract with one member: a read-only property of type EnterpriseManagementGroup.
 */
using Microsoft.EnterpriseManagement;

namespace obsaLin.ITSMPortal.Shared.Model
{
    public interface IMGService
    {
        EnterpriseManagementGroup MG { get; }
    }
}
