// Stands in for the SCSM console's connection (Microsoft.EnterpriseManagement.UI.Core.Connection): the session that
// holds the console's management group.
namespace Microsoft.EnterpriseManagement.UI.Core.Connection
{
    public interface IManagementGroupSession
    {
        EnterpriseManagementGroup ManagementGroup { get; }
    }
}
