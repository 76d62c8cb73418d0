/*
 * Holds one management group connection and returns it through MG, reconnecting it first if it has
 * dropped so that callers get a connected group.
 */
using Microsoft.EnterpriseManagement;

namespace obsaLin.ITSMPortal.Shared.Model
{
    public class MGService : IMGService
    {
        private EnterpriseManagementGroup mg;
        public EnterpriseManagementGroup MG
        {
            get
            {
                // A null group is returned as is, with no reconnect attempt.
                if (mg != null && !mg.IsConnected)
                {
                    mg.Reconnect();
                }
                return mg;
            }
        }

        public MGService(EnterpriseManagementGroup MG)
        {
            mg = MG;
        }
    }
}
