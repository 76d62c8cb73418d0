using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.API;
using obsaLin.ITSMPortal.Helpers.Security;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Models.Security
{
    /// <summary>
    /// Holds the SDK service and the HTTP context accessor, which all three operations use for
    /// settings, localized messages, cache, session and the response.
    /// </summary>
    public class SignInManager : ISignInManager
    {
        private IHttpContextAccessor httpContextAccessor;
        private ISdkService sdkService;

        public SignInManager(ISdkService sdkService, IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
            this.sdkService = sdkService;
        }

        /// <summary>
        /// Any LogonUser result not listed in the switch ends the method quietly, before the
        /// cookie, the cache or the session is touched.
        /// </summary>
        public async Task SignIn(LoginFormModel model)
        {
            using (var tracer = new Tracer())
            {
                var userPtr = System.IntPtr.Zero;
                // "." is kept only when the name has no backslash and no default domain is
                // configured.
                var domain = ".";
                var userName = model.userName;

                // For "CORP\jdoe" the domain is "CORP" and the user is "jdoe"; for "a\b\c" only
                // "a" and "b" are used; for "\jdoe" the domain becomes the empty string.
                if (userName.Contains(@"\"))
                {
                    var atomizedUsername = userName.Split('\\');
                    domain = atomizedUsername[0];
                    userName = atomizedUsername[1];
                }
                else if (!string.IsNullOrEmpty(sdkService.PortalSettings.FormsAuthenticationDefaultDomain))
                {
                    domain = sdkService.PortalSettings.FormsAuthenticationDefaultDomain;
                }

                // userPtr is filled in by reference with the logon handle, which ProcessLoggedUser
                // later turns into the claims principal.
                var result = ActiveDirectoryHelper.LogonUser(userName, domain, model.password, ref userPtr);
                tracer.WriteTrace(LogTraceLevel.Debug, "LogonUser result: {0}, userPtr: {1}", result, userPtr);

                switch (result)
                {
                    // Continue
                    case LDAP_RESULT.OK:
                        break;

                    // stop -> error
                    case LDAP_RESULT.ERROR_NO_SUCH_USER: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorNoSuchUser"]);
                    case LDAP_RESULT.ERROR_LOGON_FAILURE: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorGeneral"]);
                    case LDAP_RESULT.ERROR_INVALID_LOGON_HOURS: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorHours"]);
                    case LDAP_RESULT.ERROR_INVALID_WORKSTATION: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorInvalidWorkstation"]);
                    case LDAP_RESULT.ERROR_PASSWORD_EXPIRED: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorPasswordExpired"]);
                    case LDAP_RESULT.ERROR_ACCOUNT_DISABLED: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorDisabled"]);
                    case LDAP_RESULT.ERROR_ACCOUNT_EXPIRED: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorAccountExpired"]);
                    case LDAP_RESULT.ERROR_PASSWORD_MUST_CHANGE: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorMustChangePwd"]);
                    case LDAP_RESULT.ERROR_ACCOUNT_LOCKED_OUT: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorAccountLockedOut"]);
                    default:
                        return;
                }

                // Removing the version cookie and clearing the cache and session before signing in
                // means no state stored for an earlier user carries over to the new login.
                httpContextAccessor.HttpContext.Response.Cookies.Delete("obsalin:version");
                httpContextAccessor.HttpContext.Response.Headers.Add("no-cache", "no-cache");

                tracer.WriteTrace(LogTraceLevel.Info, "Clear cache and session for {0}", sdkService.Session.Id);
                sdkService.CacheHelper.Clear();
                sdkService.Session.Clear();

                // A cookie principal is issued here only under forms authentication; with any
                // other authentication method this method signs nothing in after clearing state.
                if (sdkService.PortalSettings.AuthenticationMethod == AuthenticationMethodEnum.FormsAuthentication)
                {
                    ClaimsPrincipal claimPrincipal = FormsAuthenticationExtensions.ProcessLoggedUser(userPtr, sdkService, httpContextAccessor);
                    // The "Cookies" scheme name must match the one SignOut passes to SignOutAsync.
                    await httpContextAccessor.HttpContext.SignInAsync("Cookies", claimPrincipal);
                }
            }
        }

        /// <summary>
        /// Zeroes the cached user token, drops the current user, clears the SDK state and the
        /// version cookie, and then removes the authentication cookie.
        /// </summary>
        public async Task SignOut()
        {
            this.sdkService.CacheHelper.UserToken = System.IntPtr.Zero;
            httpContextAccessor.HttpContext.User = null;
            this.sdkService.Clear();
            httpContextAccessor.HttpContext.Response.Cookies.Delete("obsalin:version");
            await httpContextAccessor.HttpContext.SignOutAsync("Cookies");
        }

        /// <summary>
        /// Anonymous sessions are rejected with a plain exception before any impersonated work
        /// starts.
        /// </summary>
        public async Task ChangePassword(ChangePasswordFormModel model)
        {
            using (var tracer = new Tracer())
            {
                if (this.sdkService.IsAnonymous)
                {
                    throw new Exception("Not allowed");
                }

                Task res =  sdkService.RunImpersonated(() =>
                {
                    System.IntPtr userPtr = System.IntPtr.Zero;
                    var domain = ".";
                    // The account comes from ActiveDirectoryHelper.DomainUserNamePair, not from
                    // the form, and is split into domain and user the same way SignIn does it.
                    var userName = ActiveDirectoryHelper.DomainUserNamePair;

                    tracer.WriteTrace(LogTraceLevel.Info, "Try to change password for user {0}", userName);
                    if (userName.Contains(@"\"))
                    {
                        var atomizedUsername = userName.Split('\\');
                        domain = atomizedUsername[0];
                        userName = atomizedUsername[1];
                    }
                    else if (!string.IsNullOrEmpty(sdkService.PortalSettings.FormsAuthenticationDefaultDomain))
                    {
                        domain = sdkService.PortalSettings.FormsAuthenticationDefaultDomain;
                    }

                    tracer.WriteTrace(LogTraceLevel.Info, "Login in using domain '{0}' and username '{1}'", domain, userName);
                    //Validate User First
                    var result = ActiveDirectoryHelper.LogonUser(userName, domain, model.oldpassword, ref userPtr);
                    switch (result)
                    {
                        // Continue
                        case LDAP_RESULT.OK:
                            break;
                        // An expired password or one that must change is accepted here, because
                        // these are the states a password change resolves, while SignIn rejects
                        // them.
                        case LDAP_RESULT.ERROR_PASSWORD_EXPIRED:
                            break;
                        case LDAP_RESULT.ERROR_PASSWORD_MUST_CHANGE:
                            break;
                        default:
                            {
                                // Other failures get the same localized messages as in SignIn; a
                                // code not listed returns a completed task, so no change is made.
                                switch (result)
                                {
                                    // stop -> error
                                    case LDAP_RESULT.ERROR_NO_SUCH_USER: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorNoSuchUser"]);
                                    case LDAP_RESULT.ERROR_LOGON_FAILURE: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorGeneral"]);
                                    case LDAP_RESULT.ERROR_INVALID_LOGON_HOURS: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorHours"]);
                                    case LDAP_RESULT.ERROR_INVALID_WORKSTATION: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorInvalidWorkstation"]);
                                    case LDAP_RESULT.ERROR_PASSWORD_EXPIRED: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorPasswordExpired"]);
                                    case LDAP_RESULT.ERROR_ACCOUNT_DISABLED: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorDisabled"]);
                                    case LDAP_RESULT.ERROR_ACCOUNT_EXPIRED: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorAccountExpired"]);
                                    case LDAP_RESULT.ERROR_PASSWORD_MUST_CHANGE: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorMustChangePwd"]);
                                    case LDAP_RESULT.ERROR_ACCOUNT_LOCKED_OUT: throw new UnauthorizedAccessException(sdkService.GlobalLocalizer["LogonErrorAccountLockedOut"]);
                                    default: return Task.CompletedTask;
                                }
                            }
                    }

                    // The directory lookup and the password change run as the user whose old
                    // password was just checked.
                    using (var identity = WindowsIdentity.Impersonate(userPtr))
                    {
                        PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, domain);

                        //Find user using Identity
                        var user1 = UserPrincipal.FindByIdentity(principalContext, userName);

                        if (user1 == null)
                            throw new Exception("Unable to find user");

                        // Directory errors are written to the trace and rethrown as
                        // UnauthorizedAccessException carrying the original message.
                        try
                        {
                            //ChangePassword
                            user1.ChangePassword(model.oldpassword, model.newpassword);
                            user1.Save();
                        }
                        catch (Exception ex)
                        {
                            tracer.WriteExceptionTrace(ex, "Unable to change password");
                            throw new UnauthorizedAccessException(ex.Message);
                        }
                    }
                    //SignIn
                    try
                    {
                        // SignIn is given the full DomainUserNamePair so it parses the domain
                        // again itself; a faulted sign-in is wrapped so the caller learns that the
                        // password did change but the new login failed.
                        return SignIn(new LoginFormModel() { password = model.newpassword, userName = obsaLin.ITSMPortal.Helpers.API.ActiveDirectoryHelper.DomainUserNamePair }).ContinueWith(t =>
                        {
                            if (t.IsFaulted)
                                throw new Exception("Unable to login after password change", t.Exception.GetBaseException());
                            // Rethrows if the sign-in task was canceled rather than faulted.
                            t.GetAwaiter().GetResult();
                        }, TaskScheduler.Default);
                    } catch (Exception ex)
                    {
                        // Catches anything thrown while the sign-in is being started, before its
                        // task exists.
                        throw new Exception("Unable to login after password change", ex);
                    }
                });

                // Awaiting inside the tracer scope lets exceptions from the impersonated work
                // reach the caller while tracing is still active.
                await res;
            }
        }
    }
}
