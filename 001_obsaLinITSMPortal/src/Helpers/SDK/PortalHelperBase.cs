/*
 * Gives portal helpers a shared base: the constructor resolves the SDK service, hosting
 * environment and portal settings through the accessor's GetService extension and keeps them in
 * protected fields, which derived helpers can use once the base constructor has run.
 */
using obsaLin.ITSMPortal.Models.Settings;
using obsaLin.ITSMPortal.Models.SDK;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

using Microsoft.EnterpriseManagement.Common;

using Jaldania.ITSMPortal.Shared;

using System.Security.Principal;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    public abstract class PortalHelperBase
    {
        protected IHttpContextAccessor httpContextAccessor;
        protected ISdkService sdkService;
        protected IHostingEnvironment env;
        protected ITSMPortalSettings portalSettings;

        public PortalHelperBase(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
            sdkService = httpContextAccessor.GetService<ISdkService>();
            env = httpContextAccessor.GetService<IHostingEnvironment>();
            // Value unwraps the options wrapper, so the settings are read once, at construction.
            portalSettings = httpContextAccessor.GetService<IOptions<ITSMPortalSettings>>().Value;
        }
    }
}
