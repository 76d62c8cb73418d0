/*
 * Global authorize filter that skips policy evaluation for controller actions marked
 * [AllowAnonymous] on the action or its controller. In every other case it defers to the standard
 * AuthorizeFilter check against the supplied policy.
 */
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public class AuthorizeFilterWithException : AuthorizeFilter
    {
        public AuthorizeFilterWithException(AuthorizationPolicy policy) : base(policy) { }

        public override Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            if (context.ActionDescriptor is ControllerActionDescriptor)
            {
                var action = context.ActionDescriptor as ControllerActionDescriptor;

                // Returning a completed task without setting context.Result lets the request
                // continue with no authentication check.
                if (AcceptAnonymous(action.ControllerTypeInfo) || AcceptAnonymous(action.MethodInfo))
                {
                    return Task.FromResult(0);
                }
            }
            return base.OnAuthorizationAsync(context);
        }

        private static bool AcceptAnonymous(ICustomAttributeProvider o)
        {
            // Passing inherit as true also finds the attribute when it is declared on a base
            // controller class.
            return o.IsDefined(typeof(AllowAnonymousAttribute), true);
        }
    }
}
