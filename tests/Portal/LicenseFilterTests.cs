using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using obsaLin.ITSMPortal.Areas.Analyst.Controllers;
using obsaLin.ITSMPortal.Areas.EndUser.Controllers;
using obsaLin.ITSMPortal.Helpers.Licensing;
using Xunit;

namespace ITSMPortal.Tests.Portal
{
    public class LicenseFilterTests
    {
        private static ActionExecutingContext Executing<TController>(string area)
        {
            var httpContext = PortalData.Request();
            var routeData = new RouteData();
            routeData.Values["area"] = area;
            var controller = ActivatorUtilities.CreateInstance<TController>(httpContext.RequestServices);
            return new ActionExecutingContext(new ActionContext(httpContext, routeData, new ActionDescriptor()), new List<IFilterMetadata>(), new Dictionary<string, object>(), controller);
        }

        [Fact]
        public void WithoutALicenceTheAnalystAreaGoesToTheNoLicensePageAndTheEndUserAreaStaysOpen()
        {
            var analyst = Executing<ViewSettingsController>("Analyst");
            new LicenseFilter().OnActionExecuting(analyst);
            Assert.Equal("/Error/NoLicense", Assert.IsType<RedirectResult>(analyst.Result).Url);

            var endUser = Executing<KBController>("EndUser");
            new LicenseFilter().OnActionExecuting(endUser);
            Assert.Null(endUser.Result);
        }
    }
}
