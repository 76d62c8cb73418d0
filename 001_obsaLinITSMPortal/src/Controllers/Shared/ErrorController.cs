/*
 * Serves the not-found and no-license pages at Error/NotFound and Error/NoLicense. Anonymous users
 * can reach them, and the class is marked DoNotProtect.
 */
namespace obsaLin.ITSMPortal.Controllers.Shared
{
    using obsaLin.ITSMPortal.Helpers.Licensing;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;

    [DoNotProtect] 
    [AllowAnonymous]
    [Route("[controller]")]
    public class ErrorController : Controller
    {
        [HttpGet("NotFound")]
        public IActionResult NotFoundView()
        {
            return View("NotFound");
        }

        [HttpGet("NoLicense")]
        public IActionResult NoLicense()
        {
            return View("NoLicense");
        }
    }
}
