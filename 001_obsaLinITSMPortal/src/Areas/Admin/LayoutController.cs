/*
 * Renders the Admin area's shell layout view "_LayoutAdmin" as a page of its own, and lets
 * anonymous requests receive it through the AllowAnonymous attribute.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace obsaLin.ITSMPortal.Areas.Admin
{
    [Area("Admin")]
    public class LayoutController : Controller
    {
        [Microsoft.AspNetCore.Authorization.AllowAnonymous]
        public IActionResult Index()
        {
            return View("_LayoutAdmin");
        }
    }
}
