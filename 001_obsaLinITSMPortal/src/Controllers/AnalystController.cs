/*
 * Serves the Analyst area's pages and partial views. The dashboard picks its view from the portal
 * settings. The navigation partials return an empty 200 to anonymous users instead of the markup.
 * The controller lives in the root Controllers namespace, but routing places it in the Analyst
 * area through its Area attribute.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using az = Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using System.Management.Automation;
using obsaLin.ITSMPortal.Helpers;
using Microsoft.AspNetCore.Http;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Models.MVC;
using Microsoft.AspNetCore.Authorization;

namespace obsaLin.ITSMPortal.Controllers;

[Area("Analyst")]
public class AnalystController : Controller
{
    private ISdkService sdkService;

    public AnalystController(ISdkService sdkService)
    {
        this.sdkService = sdkService;
    }
    public IActionResult Dashboard()
    {

        // If the portal settings turn on a custom landing page, the dashboard shows the
        // "LandingPage" view; otherwise it shows "Index".
        if (this.sdkService.PortalSettings.AnalystPortalSettings.UseCustomLandingPage)
            return View("LandingPage");
        else
            return View("Index");
    }

    /// <summary>
    /// Passes the Guid id as the model of the navigation-folders partial view.
    /// </summary>
    public ActionResult MainNavigation(Guid id)
    {
        return View("_AnalystNavigationFolders", id);
    }

    /// <summary>
    /// Sets the Analyst view mode in ViewBag before rendering the shell layout, which anonymous
    /// users can also load.
    /// </summary>
    [AllowAnonymous]
    public ActionResult Layout()
    {
        ViewBag.ViewMode = ViewModeEnum.Analyst;
        return View("_LayoutAnalyst");
    }

    /// <summary>
    /// Always answers 401 with no body.
    /// </summary>
    public IActionResult NotAuth()
    {
        return new StatusCodeResult(401);
    }

    public object NotAuthData()
    {
        return "sss";
    }

    /// <summary>
    /// Anonymous requests get a bare 200 with no body instead of an error, so a page that loads
    /// this partial gets empty content. Only signed-in users get the rendered partial.
    /// </summary>
    [AllowAnonymous]
    public ActionResult _AnalystNavigation()
    {
        if (this.Request.HttpContext.User.Identity.IsAuthenticated)
        {
            return PartialView();
        }
        else
        {
            return StatusCode(200);
        }
    }

    /// <summary>
    /// Follows the same rule as _AnalystNavigation: the task bar partial is rendered only for
    /// authenticated users.
    /// </summary>
    [AllowAnonymous]
    public ActionResult _TaskBar()
    {
        if (this.Request.HttpContext.User.Identity.IsAuthenticated)
        {
            return PartialView();
        }
        else
        {
            return StatusCode(200);
        }
    }

    /// <summary>
    /// Follows the same rule for the main menu partial: anonymous callers get an empty 200.
    /// </summary>
    [AllowAnonymous]
    public ActionResult _AnalystMainMenu()
    {
        if (this.Request.HttpContext.User.Identity.IsAuthenticated)
        {
            return PartialView();
        }
        else
        {
            return StatusCode(200);
        }
    }

    public ActionResult Search()
    {
        return View("GlobalSearch.WorkItems");
    }

    public ActionResult AdvancedSearch()
    {
        return View("AdvancedSearch");
    }
}
