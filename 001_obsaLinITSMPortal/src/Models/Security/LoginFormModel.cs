/*
 * Holds the user name and password posted by the login form.
 */
namespace obsaLin.ITSMPortal.Models.Security
{
    public class LoginFormModel
    {
        public string userName { get; set; }
        public string password { get; set; }
    }
}
