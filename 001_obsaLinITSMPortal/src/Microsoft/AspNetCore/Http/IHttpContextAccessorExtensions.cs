/*
 * Adds HttpContext helpers: GetService resolves a request-scoped service and throws instead of
 * returning null, and IsAnonymous reports whether the current request lacks an authenticated user.
 */
using Microsoft.AspNetCore.Http;
using System;

namespace Microsoft.AspNetCore.Http
{
    public static class IHttpContextAccessorExtensions
    {

        public static T GetService<T>(this IHttpContextAccessor httpContextAccessor)
        {
            if (httpContextAccessor == null)
            {
                throw new ArgumentNullException(nameof(httpContextAccessor));
            }

            if (httpContextAccessor.HttpContext == null)
            {
                throw new ArgumentNullException("HttpContext", "HttpContext is null in httpContextAccessor");
            }

            var result = httpContextAccessor.HttpContext.RequestServices.GetService(typeof(T));

            // A missing registration surfaces as an ArgumentException that names the requested
            // type.
            if (result == null)
            {
                throw new ArgumentException($"Unable to find service of type {typeof(T).FullName}", nameof(T));
            }

            return (T)result;

        }
    }

    public static class HttpContextAccessorExtensions
    {
        /// <summary>
        /// With no HttpContext there is no request to judge, so false is returned. A missing user
        /// or an unauthenticated identity counts as anonymous.
        /// </summary>
        public static bool IsAnonymous(
            this IHttpContextAccessor httpContextAccessor)
        {
            if (httpContextAccessor.HttpContext == null)
            {
                return false;
            }

            return httpContextAccessor.HttpContext.User == null ||
                   !httpContextAccessor.HttpContext.User.Identity.IsAuthenticated;
        }
    }
}
