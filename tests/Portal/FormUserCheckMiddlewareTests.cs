/*
 * Runs FormUserCheckMiddleware on a bare request whose itx.username cookie names one user while
 * the thread's principal names another. It reports the response status and whether the next
 * delegate ran.
 */
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using obsaLin.ITSMPortal.Helpers.Security;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    public class FormUserCheckMiddlewareTests
    {
        private static async Task<(int status, bool passedOn)> Check(string cookieUser, string threadUser)
        {
            var passedOn = false;
            var context = new DefaultHttpContext();
            context.Request.Headers["Cookie"] = "itx.username=" + cookieUser;
            context.Request.Headers["X-RequestedBy"] = "angularjs";
            // The principal is swapped only for the call and restored in finally, so other code on
            // this thread keeps its own.
            var previous = Thread.CurrentPrincipal;
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(threadUser), new string[0]);
            try
            {
                await new FormUserCheckMiddleware(c => { passedOn = true; return Task.CompletedTask; }).Invoke(context);
            }
            finally
            {
                Thread.CurrentPrincipal = previous;
            }
            // DefaultHttpContext starts with status 200, so 200 here means the middleware set no
            // status.
            return (context.Response.StatusCode, passedOn);
        }

        [Fact]
        public async Task AClientCallOfAnotherUserThanTheCookieNamesIsRefused()
        {
            Assert.Equal((403, false), await Check("enduser", "analyst"));
        }

        [Fact]
        public async Task AClientCallOfTheUserTheCookieNamesPassesOnWhateverTheCase()
        {
            // The same name in a different letter case is accepted.
            Assert.Equal((200, true), await Check("enduser", "EndUser"));
        }
    }
}
