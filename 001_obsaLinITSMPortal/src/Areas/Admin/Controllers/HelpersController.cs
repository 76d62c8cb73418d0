/*
 * Serves three Admin-area helper pages; each action renders the view matching its own name and
 * passes no model.
 */
using Microsoft.AspNetCore.Mvc;

namespace obsaLin.ITSMPortal.Areas.Admin.Controllers;

[Area("Admin")]
public class HelpersController : Controller
{
    public IActionResult Index()
    {
        return View();
    }

    public IActionResult IconsSample()
    {
        return View();
    }

    public IActionResult KBMigration()
    {
        return View();
    }

}
