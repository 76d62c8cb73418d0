/*
 * Carries one PowerShell ProgressRecord as event data so the host's PSProgress event can pass
 * progress reports on to its subscribers.
 */
using System;
using System.Management.Automation;
using System.Web;

namespace obsaLin.ITSMPortal.Helpers.PSH
{
    public class PSProgressEventArgs : EventArgs
    {
        private ProgressRecord progressRecord;

        public ProgressRecord ProgressRecord
        {
            get { return progressRecord; }
            set { progressRecord = value; }
        }


        public PSProgressEventArgs(ProgressRecord progressRecord)
        {
            this.ProgressRecord = progressRecord;
        }
    }
}
