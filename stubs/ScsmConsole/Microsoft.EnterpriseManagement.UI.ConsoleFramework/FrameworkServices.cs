// Stands in for the SCSM console framework's service registry (Microsoft.EnterpriseManagement.ConsoleFramework):
// the console publishes its services there, among them the session with the management group it is connected to.
// Here that session opens the SCSM stand-in's management group on this machine when it is first asked for.
using System;
using System.ComponentModel.Design;
using Microsoft.EnterpriseManagement.UI.Core.Connection;

namespace Microsoft.EnterpriseManagement.ConsoleFramework
{
    public static class FrameworkServices
    {
        private static readonly ServiceContainer Services = CreateServices();

        /// <summary>The registered service of that type; the registry itself answers <see cref="IServiceContainer"/>.</summary>
        public static object GetService(Type serviceType)
        {
            return Services.GetService(serviceType);
        }

        public static T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }

        private static ServiceContainer CreateServices()
        {
            ServiceContainer services = new ServiceContainer();
            services.AddService(typeof(IManagementGroupSession), (container, serviceType) => new ManagementGroupSession());
            return services;
        }

        private sealed class ManagementGroupSession : IManagementGroupSession
        {
            public ManagementGroupSession()
            {
                ManagementGroup = new EnterpriseManagementGroup(new EnterpriseManagementConnectionSettings("localhost"));
            }

            public EnterpriseManagementGroup ManagementGroup { get; }
        }
    }
}
