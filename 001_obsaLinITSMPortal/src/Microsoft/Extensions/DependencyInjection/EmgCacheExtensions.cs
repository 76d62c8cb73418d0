/*
 * Registers the connection manager and the cache as single shared instances for the application's
 * lifetime and adds EmgExpirationCheckService as a hosted service; returns services for chaining.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.SDK;
using Microsoft.Extensions.DependencyInjection;


namespace Microsoft.Extensions.DependencyInjection
{
    public static class EmgCacheExtensions
    {
        public static IServiceCollection AddEmgCache(this IServiceCollection services)
        {
            services.AddSingleton<EmgConnectionManager>();
            services.AddSingleton<IEmgCache, EmgCache>();
            services.AddHostedService<EmgExpirationCheckService>();

            return services;
        }
    }
}
