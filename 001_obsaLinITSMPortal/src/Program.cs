/*
 * Entry point: loads log4net settings from web.config, resolved against the current working
 * directory, then builds the web host with Startup and blocks running it until shutdown.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using System.Web;
using log4net;
using System.IO;
using log4net.Config;

namespace obsaLin.ITSMPortal
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var x = XmlConfigurator.Configure(new FileInfo("web.config"));

            CreateWebHostBuilder(args).Build().Run();
        }

        public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
            WebHost.CreateDefaultBuilder(args)
                .UseStartup<Startup>();
    }
}
