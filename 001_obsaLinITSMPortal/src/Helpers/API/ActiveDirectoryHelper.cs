/*
 * Looks up the current user in Active Directory and reads data about them: the user principal or
 * directory entry, a cached Base64 thumbnail photo, group membership names, and a native Windows
 * logon. Every user lookup starts from DomainUserNamePair, which yields a "DOMAIN\name" string
 * from the thread principal or the process identity. GetCurrentUser and GetDeCurrentUser split
 * that string and search the directory inside the HostingEnvironment.Impersonate context.
 * ReadUserFoto builds on GetCurrentUser and keeps its result in the caller's cache. IsInGroup,
 * GetUserMemberOf and the LogonUser overloads work only on their own arguments and share no state
 * with the lookups.
 */
using obsaLin.ITSMPortal.Models.Cache;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Hosting;

namespace obsaLin.ITSMPortal.Helpers.API
{
    internal class ActiveDirectoryHelper
    {
        /// <summary>
        /// Native LogonUserW: on success it writes a logon token handle into phToken. Because
        /// SetLastError is set, the failure code can be read through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("ADVAPI32.dll", EntryPoint = "LogonUserW", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LogonUser(
            string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken
        );

        [DllImport("kernel32.DLL", CharSet = CharSet.Auto)]
        public static extern string GetLastError();

        /// <summary>
        /// Native FormatMessage, used to turn a Win32 error number into readable text for the
        /// trace.
        /// </summary>
        [DllImport("kernel32.DLL", CharSet = CharSet.Auto)]
        private static extern uint FormatMessage(
            uint dwFlags,
            IntPtr lpSource,
            int dwMessageId,
            uint dwLanguageId,
            [Out] StringBuilder lpBuffer,
            uint nSize,
            string[] Arguments
        );

        /// <summary>
        /// Account name of the caller in "DOMAIN\name" form when the directory can supply it. An
        /// authenticated thread principal takes precedence over the Windows identity of the running
        /// process.
        /// </summary>
        internal static string DomainUserNamePair
        {
            get
            {
                if (Thread.CurrentPrincipal.Identity.IsAuthenticated)
                {
                    return WithDomain(Thread.CurrentPrincipal.Identity.Name);
                }
                // The process identity is disposed as soon as its name is read, since a
                // WindowsIdentity holds an OS token handle.
                using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
                {
                    return WithDomain(currentIdentity.Name);
                }
            }
        }

        /// <summary>
        /// Under Mono a WindowsIdentity's Name is the bare account name where Windows gives "DOMAIN\name";
        /// the directory that holds the account names its domain, as the account's SID translates on Windows.
        /// </summary>
        private static string WithDomain(string name)
        {
            // A name that already carries a domain is returned unchanged, so no directory round
            // trip is made.
            if (name.Contains("\\"))
                return name;
            // With no name given, the context uses its default domain binding. If no account
            // matches, the bare name is returned as is, so callers can still get a name without a
            // backslash.
            using (var context = new PrincipalContext(ContextType.Domain, null))
            {
                UserPrincipal user = UserPrincipal.FindByIdentity(context, name);
                return user == null ? name : user.Sid.Translate(typeof(NTAccount)).Value;
            }
        }

        /// <summary>
        /// Finds the UserPrincipal for the current user. Returns null, with a warning trace, when
        /// the directory has no such account.
        /// </summary>
        internal static UserPrincipal GetCurrentUser()
        {
            using (var tracer = new Tracer())
            {
                // The pair must contain a backslash: the part before it picks the domain for the
                // context, and the part after it is the account to search for. A bare name makes
                // the [1] index throw.
                string[] userParts = DomainUserNamePair.Split('\\');
                string userPart = userParts[1];

                // The lookup runs inside the context returned by HostingEnvironment.Impersonate,
                // which is undone when the using block disposes it.
                using (var context = HostingEnvironment.Impersonate())
                {
                    var pContext = new PrincipalContext(ContextType.Domain, userParts[0]);
                    UserPrincipal uPrincipal = UserPrincipal.FindByIdentity(pContext, userPart);
                    if (uPrincipal == null)
                    {
                        tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find user {0} in the AD domain {1}", DomainUserNamePair, pContext?.Name);
                    }
                    return uPrincipal;
                }
            }
        }

        /// <summary>
        /// Finds the same user as GetCurrentUser but through an LDAP sAMAccountName search,
        /// returning the raw DirectoryEntry or null.
        /// </summary>
        internal static DirectoryEntry GetDeCurrentUser()
        {
            using (var tracer = new Tracer())
            {
                string[] userParts = DomainUserNamePair.Split('\\');
                string userPart = userParts[1];

                using (var context = HostingEnvironment.Impersonate())
                {
                    // No SearchRoot is set, so the searcher uses its default root; the domain part
                    // of the pair is not used in this search.
                    using (var searcher = new DirectorySearcher())
                    {
                        // The account name is escaped before it goes into the filter, so
                        // characters such as '*' or ')' match literally instead of changing the
                        // query.
                        searcher.Filter = "(sAMAccountName=" + EscapeLdapFilterValue(userPart) + ")";

                        SearchResult result = searcher.FindOne();

                        DirectoryEntry entry = result?.GetDirectoryEntry();
                        if (entry == null)
                        {
                            tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find user {0} in the AD domain {1}", DomainUserNamePair, searcher.SearchRoot?.Name);
                        }
                        else
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, string.Format("Found user '{0}'", entry.Properties["sAMAccountName"]));
                        }

                        return entry;
                    }
                }
            }
        }

        /// <summary>
        /// Escapes the characters that have special meaning in an LDAP search filter as a backslash
        /// plus two hex digits; for example, "a*b(c)" becomes "a\2ab\28c\29". Null input gives
        /// null, and all other characters pass through unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Returns the current user's thumbnail photo as a Base64 string, taken from
        /// cacheHelper.UserFoto when that is already set. The directory is read only while the
        /// cached value is null. A user without a photo, a user that is not found, or any exception
        /// leaves the cache null, so the next call queries the directory again.
        /// </summary>
        internal static string ReadUserFoto(ICacheHelper cacheHelper)
        {
            using (var tracer = new Tracer())
            {
                if (cacheHelper.UserFoto == null)
                {
                    byte[] data = null;
                    try
                    {
                        UserPrincipal uPrincipal = GetCurrentUser();
                        if (uPrincipal != null)
                        {
                            // thumbnailPhoto is read from the underlying DirectoryEntry because
                            // UserPrincipal exposes no property for it.
                            DirectoryEntry entry = uPrincipal.GetUnderlyingObject() as DirectoryEntry;
                            if (entry.Properties.Contains("thumbnailPhoto"))
                            {
                                data = (byte[])entry.Properties["thumbnailPhoto"].Value;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are not thrown but flattened into one trace message: type and
                        // message, COM details when the failure came from the directory, the stack
                        // trace, then each inner exception's message and stack trace.
                        string message = string.Format("Error occurred of {0} type: ", ex.GetType().FullName) + ex.Message + Environment.NewLine + Environment.NewLine;
                        if (ex is DirectoryServicesCOMException)
                        {
                            message += string.Format("\tErrorCode: 0x{0:X}\r\n", (ex as DirectoryServicesCOMException).ErrorCode);
                            message += string.Format("\tExtendedError: {0}\r\n", (ex as DirectoryServicesCOMException).ExtendedError);
                            message += string.Format("\tExtendedErrorMessage: {0}\r\n", (ex as DirectoryServicesCOMException).ExtendedErrorMessage);
                            message += string.Format("\tExtendedErrorMessage: 0x{0:X}\r\n", (ex as DirectoryServicesCOMException).HResult);
                        }
                        message += Environment.NewLine + ex.StackTrace;
                        while (ex.InnerException != null)
                        {
                            ex = ex.InnerException;
                            message += Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine + ex.StackTrace;
                        }
                        tracer.WriteTrace(LogTraceLevel.Warn, "Error in ReadUserFoto: {0}", message);
                    }
                    if (data != null)
                    {
                        cacheHelper.UserFoto = Convert.ToBase64String(data);
                    }
                }
                return cacheHelper.UserFoto;
            }
        }

        /// <summary>
        /// True only when the request user is a WindowsIdentity and one of its group SIDs
        /// translates to an NTAccount name equal to groupName, ignoring case with the current
        /// culture. groupName must therefore be the translated name, such as "DOMAIN\group". Any
        /// other identity type yields false, and a null Groups list throws.
        /// </summary>
        public static bool IsInGroup(string groupName, IHttpContextAccessor httpContextAccessor)
        {
            if (httpContextAccessor.HttpContext.User.Identity is WindowsIdentity windowsIdentity)
            {
                List<string> grps = (windowsIdentity.Groups ?? throw new InvalidOperationException("Unable to get Groups from the WindowsIdentity")).Select(g => g.Translate(typeof(NTAccount)).ToString()).ToList();
                return grps.Any(grName => grName.Equals(groupName, StringComparison.CurrentCultureIgnoreCase));
            }
            return false;
        }

        /// <summary>
        /// Collects the NTAccount names of the groups listed in the entry's memberOf attribute,
        /// reading the attribute in pages. Each listed distinguished name is bound as its own entry
        /// so its objectSid can be read and translated; every group therefore costs one more
        /// directory round trip.
        /// </summary>
        public static IEnumerable<string> GetUserMemberOf(DirectoryEntry de)
        {
            using (var context = HostingEnvironment.Impersonate())
            {
                List<string> memberOf = new List<string>();

                // Only memberOf is loaded into the property cache, so no other attributes are
                // fetched for the user.
                de.RefreshCache(new string[] { "memberOf" });

                while (true)
                {
                    PropertyValueCollection memberOfProperties = de.Properties["memberOf"];
                    foreach (string group in memberOfProperties)
                    {
                        DirectoryEntry dEntry = new DirectoryEntry("LDAP://" + group.Replace("/", "\\/"));
                        dEntry.RefreshCache(new string[] { "cn", "objectSid" });
                        SecurityIdentifier groupSid = new SecurityIdentifier(dEntry.Properties["objectSid"].Value as byte[], 0);
                        memberOf.Add(groupSid.Translate(typeof(NTAccount)).ToString());
                    }

                    // A page of exactly 1500 or 1000 values is taken as a sign that more values
                    // remain; any other count ends the loop.
                    if (memberOfProperties.Count != 1500 && memberOfProperties.Count != 1000)
                    {
                        break;
                    }

                    try
                    {
                        // The next page starts at the number of names gathered so far: after a
                        // first page of 1500, the request is memberOf;range=1500-*.
                        de.RefreshCache(new string[] { $"memberOf;range={memberOf.Count}-*" });
                    }
                    catch (COMException ex)
                    {
                        // This specific COM error code ends paging and keeps the names already
                        // collected; any other COM error is rethrown.
                        if (ex.ErrorCode == -2147016672)
                        {
                            break;
                        }
                        throw;
                    }
                }
                return memberOf;
            }
        }

        /// <summary>
        /// Calls the native LogonUser and maps the outcome onto LDAP_RESULT. Returns OK on success;
        /// otherwise it traces the system message and returns the Win32 error number cast to
        /// LDAP_RESULT.
        /// </summary>
        public static LDAP_RESULT LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, LDAP_LOGON_TYPE dwLogonType, LDAP_LOGON_PROVIDER dwLogonProvider, ref IntPtr phToken)
        {
            using (var tracer = new Tracer())
            {
                bool ok = LogonUser(lpszUsername, lpszDomain, lpszPassword, (int)dwLogonType, (int)dwLogonProvider, ref phToken);
                if (ok)
                {
                    return LDAP_RESULT.OK;
                }
                else
                {
                    int iRetval = Marshal.GetLastWin32Error();
                    // error codes: https://msdn.microsoft.com/de-de/library/windows/desktop/ms681383(v=vs.85).aspx
                    StringBuilder sb = new StringBuilder(100);
                    // Fills sb with the system text for the error number, at most 100 characters.
                    FormatMessage(0x1000, IntPtr.Zero, iRetval, 0, sb, 100, null);
                    tracer.WriteTrace(LogTraceLevel.Error, "Logon error for user '{0}\\{1}': {2}", lpszUsername, lpszDomain, sb.ToString());
                    return (LDAP_RESULT)iRetval;
                }
            }
        }

        /// <summary>
        /// Shorthand that logs on with the interactive logon type and the default provider.
        /// </summary>
        public static LDAP_RESULT LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, ref IntPtr phToken)
        {
            return LogonUser(lpszUsername, lpszDomain, lpszPassword, LDAP_LOGON_TYPE.LOGON32_LOGON_INTERACTIVE, LDAP_LOGON_PROVIDER.LOGON32_PROVIDER_DEFAULT, ref phToken);
        }
    }

}
