/*
 * Holds one EnterpriseManagementGroup connection and hands it out through MG, reconnecting it
 * first whenever it has dropped.
 */
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.EnterpriseManagement;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;

namespace obsaLin.ITSMPortal.Shared.Model
{
    public class MGService : IMGService
    {
        private EnterpriseManagementGroup mg = null;
        public EnterpriseManagementGroup MG
        {
            get
            {
                // A null group is returned unchanged; Reconnect runs on every read that finds the
                // connection down.
                if (mg != null && !mg.IsConnected)
                {
                    mg.Reconnect();
                }
                return mg;
            }
            
        }
        
        public MGService(EnterpriseManagementGroup MG)
        {
            this.mg = MG;
        }
    }
}
