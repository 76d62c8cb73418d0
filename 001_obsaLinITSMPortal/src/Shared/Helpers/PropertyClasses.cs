/*
 * Event handler signature taking a sender and extended property-changed arguments.
 */
namespace obsaLin.ITSMPortal.Shared.Helpers
{
    public delegate void PropertyChangedExtEventHandler(object sender, PropertyChangedExtEventArgs e);
}
