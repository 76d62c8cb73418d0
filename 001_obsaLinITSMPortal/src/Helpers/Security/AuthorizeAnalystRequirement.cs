/*
 * Empty authorization requirement; it carries no data, so a handler can only match it by its type.
 */
using Microsoft.AspNetCore.Authorization;

namespace obsaLin.ITSMPortal.Helpers.Security
{
    public class AuthorizeAnalystRequirement : IAuthorizationRequirement
    {
        public AuthorizeAnalystRequirement()
        {
        }
    }
}
