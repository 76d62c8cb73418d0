/*
 * Holds the current and the new password posted by a form.
 */
namespace obsaLin.ITSMPortal.Models.Security
{
    public class ChangePasswordFormModel
    {
        public string oldpassword { get; set; }
        public string newpassword { get; set; }
    }
}
