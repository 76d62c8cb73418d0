/*
 * Typed builder that gives a FormFieldControl the generic builder's fluent attribute methods.
 */
namespace obsaLin.ITSMPortal.Models.MVC.Controls
{
    public class FormFieldControlBuilder : PortalControlBuilder<FormFieldControl>
    {
        public FormFieldControlBuilder(FormFieldControl control) : base(control)
        {}
    }
}
