/*
 * Adds a policy-builder extension that attaches AuthorizeAnalystRequirement, so
 * AuthorizeRequirementHandler decides whether the policy passes.
 */
using Microsoft.AspNetCore.Authorization;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public static class AuthorizationPolicyBuilderExtensions
    {
        public static AuthorizationPolicyBuilder RequireAnalystAuth(
        this AuthorizationPolicyBuilder builder)
        {
            builder.AddRequirements(new AuthorizeAnalystRequirement());
            return builder;
        }
    }
}
