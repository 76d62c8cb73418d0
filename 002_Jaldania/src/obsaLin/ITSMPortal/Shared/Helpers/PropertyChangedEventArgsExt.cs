/*
 * Handler signature for events that carry PropertyChangedExtEventArgs.
 */
namespace obsaLin.ITSMPortal.Shared.Helpers
{
    public delegate void PropertyChangedExtEventHandler(object sender, PropertyChangedExtEventArgs e);
}
