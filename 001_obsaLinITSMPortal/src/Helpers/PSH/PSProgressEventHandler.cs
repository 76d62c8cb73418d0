/*
 * A delegate signature for handlers of PowerShell progress events, taking the sender and
 * PSProgressEventArgs.
 */
using System.Management.Automation;

namespace obsaLin.ITSMPortal.Helpers.PSH
{
    public delegate void PSProgressEventHandler(object sender, PSProgressEventArgs e);
}
