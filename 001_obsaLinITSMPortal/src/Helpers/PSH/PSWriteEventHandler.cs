/*
 * A delegate signature for handlers of write events, taking the sender and PSWriteEventArgs.
 */
namespace obsaLin.ITSMPortal.Helpers.PSH
{
    public delegate void PSWriteEventHandler(object sender, PSWriteEventArgs e);
}
