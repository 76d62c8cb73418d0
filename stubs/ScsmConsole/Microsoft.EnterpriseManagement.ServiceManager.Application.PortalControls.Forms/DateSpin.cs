// Stands in for the SCSM console's portal control forms (Microsoft.EnterpriseManagement.ServiceManager.Application.
// PortalControls.Forms): the spinner of a date offset that the date question's form places.
using System.Windows.Controls;

namespace Microsoft.EnterpriseManagement.ServiceManager.Application.PortalControls.Forms
{
    public class DateSpin : Control
    {
    }
}
