/*
 * Stores the Windows token of the first authenticated request in cacheHelper. On later requests it
 * substitutes the cached identity when the request's user name differs. It runs before each
 * action, and only when there is an HttpContext, a WindowsIdentity user and a session. The
 * substitution replaces both HttpContext.User and Thread.CurrentPrincipal. Errors during caching
 * or restoring are traced and swallowed, so the action still runs.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Shared.Helpers;
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public class UserContextFilter : IActionFilter
    {
        private ICacheHelper cacheHelper;

        public UserContextFilter(ICacheHelper cacheHelper)
        {
            this.cacheHelper = cacheHelper;
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            using (var tr = new Tracer(LogTraceLevel.Debug, LogTraceCategories.Security))
            {
                if (context.HttpContext == null)
                {
                    tr.WriteTrace(LogTraceLevel.Debug, "No HttpContext found");
                }
                else
                {
                    // Guarded by level, so the session key list is only joined when debug tracing
                    // is on.
                    if (tr.TraceLevel >= LogTraceLevel.Debug)
                    {
                        tr.WriteTrace(LogTraceLevel.Debug, "Thread Info:\r\nCurrentPrincipal: {0}\r\nManagedThreadId: {1}\r\n",                       
                            Thread.CurrentPrincipal?.Identity?.Name,
                            Thread.CurrentThread.ManagedThreadId);
                        tr.WriteTrace(LogTraceLevel.Debug, "Session is null: {0}", context.HttpContext.Session == null);
                        if (context.HttpContext.Session != null)
                        {
                            tr.WriteTrace(LogTraceLevel.Debug, "Session Info:\r\nId: {0}\r\nKeys: {1}\r\n", context.HttpContext.Session.Id, string.Join(";",context.HttpContext.Session.Keys.ToArray()));
                        }
                    }

                    // Users without a WindowsIdentity are left untouched and nothing is cached for
                    // them.
                    if (context.HttpContext.User != null &&
                        context.HttpContext.User.Identity is WindowsIdentity)
                    {
                        WindowsIdentity httpUserIdentity = (WindowsIdentity)
                            context.HttpContext.User.Identity;
                        tr.WriteTrace(LogTraceLevel.Info, "HttpContext User Identity: {0}", httpUserIdentity.Name);

                        if (context.HttpContext.Session != null)
                        {
                            tr.WriteTrace(LogTraceLevel.Debug, "cacheHelper is null: {0}", cacheHelper == null);
                            if (cacheHelper != null)
                            {
                                try
                                {
                                    // IntPtr.Zero means no token has been cached yet, so the first
                                    // qualifying request fills it. Later requests compare against
                                    // it.
                                    if (cacheHelper.UserContextToken == IntPtr.Zero)
                                    {
                                        tr.WriteTrace(LogTraceLevel.Info, "Store HttpContext User Identity in cache: {0}", httpUserIdentity.Name);
                                        // Builds a separate identity from the request token, so
                                        // the cached handle is not tied to the request's own
                                        // identity object.
                                        WindowsIdentity cachedIdentity = new WindowsIdentity(httpUserIdentity.Token);
                                        bool tokenReferenced = false;
                                        // Raises the SafeHandle reference count so the raw token
                                        // kept in the cache stays open after cachedIdentity goes
                                        // out of use.
                                        cachedIdentity.AccessToken.DangerousAddRef(ref tokenReferenced);
                                        cacheHelper.UserContextToken = cachedIdentity.Token;
                                    }
                                    else
                                    {
                                        WindowsIdentity identity =
                                        new WindowsIdentity(cacheHelper.UserContextToken);
                                        // The comparison is by name only. A request from the same
                                        // user keeps its own identity, and any other user is
                                        // replaced by the cached one.
                                        if (identity.Name != httpUserIdentity.Name)
                                        {
                                            tr.WriteTrace(LogTraceLevel.Info, "Restore HttpContext User Identity from cache: {0}", identity.Name);
                                            Thread.CurrentPrincipal = context.HttpContext.User = new ClaimsPrincipal(identity);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    tr.WriteExceptionTrace(ex);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
