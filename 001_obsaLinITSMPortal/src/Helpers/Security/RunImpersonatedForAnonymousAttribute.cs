/*
 * Provides an MVC action filter attribute that, for anonymous callers, runs the rest of the action
 * pipeline inside ISdkService.RunImpersonated. Authenticated callers pass straight through.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using System;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public class RunImpersonatedForAnonymousAttribute : TypeFilterAttribute
    {
        /// <summary>
        /// TypeFilterAttribute builds the private filter per use and supplies ISdkService through
        /// its constructor.
        /// </summary>
        public RunImpersonatedForAnonymousAttribute() : base(typeof(RunImpersonatedForAnonymousFilterImpl))
        {
        }

        private class RunImpersonatedForAnonymousFilterImpl : IAsyncActionFilter
        {
            private ISdkService sdkService;

            public RunImpersonatedForAnonymousFilterImpl(ISdkService sdkService)
            {
                this.sdkService = sdkService;
            }

            public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
            {
                if (sdkService.IsAnonymous)
                {
                    // Awaiting next inside the delegate keeps the action and the later filters
                    // within the impersonated scope.
                    await sdkService.RunImpersonated(async () => {
                        await next();
                        return;
                    });
                }
                else
                {
                    await next();
                }
            }
        }
    }
}
