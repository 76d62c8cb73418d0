/*
 * Logon provider choices with explicit values, so member order does not set them.
 */
namespace obsaLin.ITSMPortal.Helpers.API
{
    public enum LDAP_LOGON_PROVIDER
    {
        LOGON32_PROVIDER_DEFAULT = 0,
        LOGON32_PROVIDER_WINNT50 = 3,
        LOGON32_PROVIDER_WINNT40 = 2
    }
}
