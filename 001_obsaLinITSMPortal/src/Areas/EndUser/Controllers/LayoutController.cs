/*
 * Renders the EndUser layout and the login view, both open to anonymous users. The layout action
 * sets the EndUser view mode in ViewBag first.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.MVC;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obsaLin.ITSMPortal.Areas.EndUser.Controllers;

[Area("EndUser")]
public class LayoutController : Controller
{
    [AllowAnonymous]
    public IActionResult Index()
    {
        ViewBag.ViewMode = ViewModeEnum.EndUser;
        return View("_LayoutEndUser");
    }

    [AllowAnonymous]
    public IActionResult Login()
    {
        return View("Login");
    }
}
