/*
 * Typed builder that exposes the fluent attribute methods for a ListViewPicker.
 */
namespace obsaLin.ITSMPortal.Models.MVC.Controls
{
    public class ListViewPickerBuilder : PortalControlBuilder<ListViewPicker>
    {
        public ListViewPickerBuilder(ListViewPicker control) : base(control)
        {}
    }
}
