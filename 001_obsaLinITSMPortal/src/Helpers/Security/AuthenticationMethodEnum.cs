/*
 * Authentication method choices with explicit values from 0 to 3.
 */
namespace obsaLin.ITSMPortal.Helpers.Security
{
    public enum AuthenticationMethodEnum
    {
        WindowsAuthentication = 0,
        FormsAuthentication = 1,
        Automatic = 2,
        ExchangeCookies = 3
    }
}
