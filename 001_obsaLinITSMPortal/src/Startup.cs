/*
 * Configures the ASP.NET Core host in two steps. ConfigureServices registers settings, caching,
 * authentication, localization, authorization, MVC with global filters and formatters, and plugin
 * assemblies. Configure then builds the request pipeline and routes. Both steps are driven by the
 * ITSMPortalSettings section: the authentication method and CORS origins come from a locally bound
 * copy at registration time, while Configure reads the origins again through
 * ISdkService.PortalSettings. Middleware and routes run in the order they are added.
 */
using System;
using System.IO;
using System.Reflection;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.dotnet;
using obsaLin.ITSMPortal.Helpers.ExceptionMiddleware;
using obsaLin.ITSMPortal.Helpers.Licensing;
using obsaLin.ITSMPortal.Helpers.MVC;
using obsaLin.ITSMPortal.Helpers.MVC.TagHelpers;
using obsaLin.ITSMPortal.Helpers.Security;
using obsaLin.ITSMPortal.Localization;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.Navigation;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Models.Security;
using obsaLin.ITSMPortal.Models.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.AspNetCore.Server.IISIntegration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Serialization;
using Jaldania.ITSMPortal.Shared.RO;



namespace obsaLin.ITSMPortal
{
    public class Startup
    {
        public IConfiguration Configuration { get; }

        /// <summary>
        /// Writes an Info trace with the version string once, when the host constructs Startup,
        /// before any services are registered.
        /// </summary>
        public Startup(IConfiguration configuration)
        {
            using (var tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Info, "Starting version {0}", VersionTagHelper.GetVersionString());
            }

            Configuration = configuration;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            using (var tracer = new Tracer())
            {
                services.AddSession(options =>
                {
                    options.IdleTimeout = TimeSpan.FromMinutes(10);
                });

                services.AddMemoryCache();
                services.AddPortalCache();

                services.AddOptions();
                var settingsConfiguration = Configuration.GetSection("ITSMPortalSettings");

                // The section is bound twice: here for options injection at runtime, and below
                // into a local instance. The choices made in this method need the values before
                // the service provider exists.
                services.Configure<ITSMPortalSettings>(settingsConfiguration);
                // Console and debug logging from the "Logging" section (Microsoft.Extensions.Logging 3.0+ takes them
                // here, no longer from the ILoggerFactory in Configure).
                services.AddLogging(logging => logging.AddConfiguration(Configuration.GetSection("Logging")).AddConsole().AddDebug());

                var itsmPortalSettings = new ITSMPortalSettings();

                settingsConfiguration.Bind(itsmPortalSettings);

                services.AddTransient<ISignInManager, SignInManager>();

                // Configure Automatic Authentication

                if (itsmPortalSettings.AuthenticationMethod == AuthenticationMethodEnum.Automatic)
                {
                    // Automatic uses the IIS integration scheme with automatic authentication, so
                    // the user IIS authenticated is set on each request. FormsAuthentication uses
                    // the forms setup instead, and any other value registers neither here.
                    services.AddAuthentication(IISDefaults.AuthenticationScheme);
                    tracer.WriteTrace(LogTraceLevel.Info, "Use AutomaticAuthentication");
                    services.Configure<IISOptions>(options =>
                    {
                        options.AutomaticAuthentication = true;
                    });

                }
                else if (itsmPortalSettings.AuthenticationMethod == AuthenticationMethodEnum.FormsAuthentication)
                {
                    services.AddObsaLinFormsAuthentication(itsmPortalSettings);
                }

                services.AddTransient<RazorViewToStringRenderer>();

                // CORS services are added only when origins are configured. Configure calls
                // UseCors under a matching check and needs these services registered.
                if (!string.IsNullOrEmpty(itsmPortalSettings.CORSAllowedOrigins))
                {
                    services.AddCors();
                }

                services.AddSingleton<IResourceReader, ResourceReader>();
                services.AddSingleton<IStringLocalizerFactory, ResxStringLocalizerFactory>();
                services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
                services.AddEmgCache();
                services.AddTransient<ISdkService, SdkService>();
                services.AddTransient<ICacheHelper, CacheHelper>();
                services.AddSingleton<IImageCacheStore, ImageCacheStore>();
                services.AddSingleton<IFileHelper, FileHelper>();
                services.AddTransient<INavigation, NavigationService>();
                // Both handlers register under the same interface. The authorization system
                // resolves all registered handlers and lets each handle the requirements it knows.
                services.AddSingleton<IAuthorizationHandler, SMUserRoleHandler>();
                services.AddSingleton<IAuthorizationHandler, AuthorizeRequirementHandler>();
                services.AddSingleton<IThemeService, ThemeService>();
                services.AddLocalization(options => options.ResourcesPath = "App_GlobalResources");
                services.AddAuthorization(options =>
                {
                    // SMAdmins adds an SMUserRoleRequirement for the role held in
                    // Constants.UserRole_Administrators.
                    options.AddPolicy("SMAdmins", policy => policy.Requirements.Add(new SMUserRoleRequirement(obsaLin.ITSMPortal.Shared.Helpers.Constants.UserRole_Administrators)));
                });

                services.Configure<FormOptions>(options =>
                {
                    // Buffering lets the request body be read more than once, for example by a
                    // filter and then by model binding.
                    options.BufferBody = true;
                });


                // A manager registered before AddMvc is the one MVC uses. Controllers and views
                // are therefore discovered from exactly these parts plus the plugin parts added
                // below.
                var partMgr = new ApplicationPartManager();
                partMgr.ApplicationParts.Add(new AssemblyPart(typeof(Startup).Assembly));
                // Its WPF controls (console extension) do not load under Mono: the part offers the types that do.
                partMgr.ApplicationParts.Add(new LoadableTypesAssemblyPart(typeof(RequestOfferingConfiguration).Assembly));
                services.AddSingleton(partMgr);

                var mvcBuilder = services.AddMvc(options =>
                {
                    options.Filters.Add(typeof(AnonymousUserContextFilter));
                    options.Filters.Add(typeof(PartialViewFilter));
                    options.Filters.Add(typeof(LicenseFilter));
                    options.Filters.Add(typeof(EndUserAccessFilter));

                    // Every action gets this authorize filter, so by default a request must
                    // satisfy the policy built by RequireAnalystAuth.
                    var policy = new AuthorizationPolicyBuilder()
                                    .RequireAnalystAuth()
                                    .Build();

                    options.Filters.Add(new AuthorizeFilter(policy));

                    // Inserting at index zero puts this converter ahead of the built-in JSON
                    // formatters, so it is asked first to read and write bodies.
                    options.InputFormatters.Insert(0, new EMObjectUpdatableJsonConverter());
                    options.OutputFormatters.Insert(0, new EMObjectUpdatableJsonConverter());
                }).AddJsonOptions(options =>
                {
                    // DefaultContractResolver keeps property names as declared in C#, instead of
                    // the camel case that MVC uses by default.
                    options.SerializerSettings.ContractResolver = new DefaultContractResolver();
                }).SetCompatibilityVersion(CompatibilityVersion.Version_2_1)
                .AddViewLocalization(LanguageViewLocationExpanderFormat.Suffix);

                //Load Plugins
                string executingAssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Each file matching *.ITSMPortal.Plugin.dll beside the executing assembly is
                // loaded and added as an application part, so its controllers and views are
                // discovered. No match adds nothing, and a file that fails to load throws out of
                // ConfigureServices.
                FileInfo executingAssemblyInfo = new FileInfo(executingAssemblyPath);
                FileInfo[] pluginFiles = executingAssemblyInfo.Directory.GetFiles("*.ITSMPortal.Plugin.dll");
                for (int i = 0; i < pluginFiles.Length; i++)
                {
                    mvcBuilder.AddApplicationPart(Assembly.LoadFile(pluginFiles[i].FullName));
                }

                services.Configure<RazorViewEngineOptions>(o =>
                {
                    // {2} is area, {1} is controller,{0} is the action
                    o.ViewLocationExpanders.Add(new CustomViewLocationExapnder());
                });
            }
        }

        public void Configure(IApplicationBuilder app, IHostingEnvironment env, ILoggerFactory loggerFactory)
        {
            // The SDK service is resolved once from the root provider here and shared by the CORS
            // setup and the route constraints below.
            var sdkService = app.ApplicationServices.GetService<ISdkService>();



            // Added first so it wraps every later middleware, including MVC.
            app.UseMiddleware<ExceptionGeneralMiddleware>();

            if (env.IsDevelopment())
            {
                app.UseBrowserLink();
            }
            else
            {
                app.UseHsts();
            }

            app.UseStaticFiles();

            app.UseSession();

            if (!string.IsNullOrEmpty(sdkService.PortalSettings.CORSAllowedOrigins))
            {
                app.UseCors(builder =>
                {
                    // Origins are split on commas and spaces with empty entries dropped, so "a, b"
                    // yields the two origins a and b.
                    builder.WithOrigins(sdkService.PortalSettings.CORSAllowedOrigins.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                            .AllowAnyHeader()
                            .AllowAnyMethod()
                            .AllowCredentials();
                });
            }

            app.UseitnetXLocalization();

            var options = new RewriteOptions()
                                .Add(new RedirectIfEndUserOnlyRule());

            app.UseRewriter(options);

            app.UseMvc(routes =>
            {
                // Routes are tried in order and the first match wins. Any path under
                // DynamicScripts goes to the HandleUnknownAction action, with the remainder kept
                // in params.
                routes.MapRoute(
                    name: "unknown_action",
                    template: "DynamicScripts/{*params}",
                    defaults: new { action = "HandleUnknownAction" });

                // API paths take an area defaulting to EndUser. The no-area variant below is tried
                // when this form finds no action.
                routes.MapRoute(
                    name: "api",
                    template: "api/{area=EndUser}/{controller=Home}/{action=Index}/{*param}");

                routes.MapRoute(
                    name: "apiNoArea",
                    template: "api/{controller=Home}/{action=Index}/{*param}");

                // The conventional routes apply only when AngularRouteConstraint with
                // checkIfPresent true accepts the request.
                routes.MapRoute(
                    name: "default",
                    template: "{area=EndUser}/{controller=Home}/{action=Index}/{id?}",
                    defaults: null,
                    constraints: new { angularRequest = new AngularRouteConstraint(checkIfPresent: true, sdkService: sdkService) });

                routes.MapRoute(
                    name: "defaultNoArea",
                    template: "{controller=Home}/{action=Index}/{id?}",
                    defaults: null,
                    constraints: new { angularRequest = new AngularRouteConstraint(checkIfPresent: true, sdkService: sdkService) });

                // The SPA fallbacks serve layout actions for paths that no earlier route took and
                // that have no file extension. Each is gated by its URL constraint, tried in the
                // order EndUser, Analyst, then Admin with checkIfPresent false.
                routes.MapSpaFallbackRoute(
                    name: "defaultEndUserSpa",
                    defaults: new { area = "EndUser", controller = "Layout", action = "Index" },
                    constraints: new { spaLayout = new EnduserUrlConstraint(sdkService) });

                routes.MapSpaFallbackRoute(
                   name: "defaultAnlystSpa",
                   defaults: new { area = "Analyst", controller = "Analyst", action = "Layout" },
                   constraints: new { spaLayout = new AnalystUrlConstraint(sdkService) });

                routes.MapSpaFallbackRoute(
                    name: "defaultOtherSpa",
                    defaults: new { area = "Admin", controller = "Layout", action = "Index" },
                    constraints: new { spaLayout = new AngularRouteConstraint(checkIfPresent: false, sdkService: sdkService) });
            });

            // Added after UseMvc, this middleware only sees requests that MVC passed on without
            // handling.
            app.UseMiddleware<FormUserCheckMiddleware>();
        }
    }
}
