using System;
using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Internal;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.EnterpriseManagement;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using obsaLin.ITSMPortal;
using Xunit;

// The SCSM stand-in takes its data folder from a process-wide variable that the tests set, so the
// tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ITSMPortal.Tests.Portal
{
    /// <summary>Points the SCSM stand-in at the data the portal runs on (ScsmData of the build output).</summary>
    public static class PortalData
    {
        public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScsmData");

        public static void Use()
        {
            Environment.SetEnvironmentVariable("SCSM_STANDIN_DATA", Folder);
        }

        public static EnterpriseManagementGroup Connect()
        {
            Use();
            return new EnterpriseManagementGroup(new EnterpriseManagementConnectionSettings("localhost") { ThreeLetterWindowsLanguageName = "ENU" });
        }

        /// <summary>
        /// A request of the portal: its services as Startup registers them (with the portal's
        /// appsettings.json), in the request's scope, with the request culture set.
        /// </summary>
        public static HttpContext Request()
        {
            Use();
            var root = AppDomain.CurrentDomain.BaseDirectory;
            var configuration = new ConfigurationBuilder().SetBasePath(root).AddJsonFile("appsettings.json").Build();
            var services = new ServiceCollection();
            services.AddSingleton<IHostingEnvironment>(new HostingEnvironment { ContentRootPath = root, WebRootPath = Path.Combine(root, "wwwroot"), EnvironmentName = "Development" });
            new Startup(configuration).ConfigureServices(services);

            var httpContext = new DefaultHttpContext { RequestServices = services.BuildServiceProvider().CreateScope().ServiceProvider };
            httpContext.Features.Set<IRequestCultureFeature>(new RequestCultureFeature(new RequestCulture(new CultureInfo("en-US")), null));
            httpContext.RequestServices.GetRequiredService<IHttpContextAccessor>().HttpContext = httpContext;
            return httpContext;
        }
    }
}
