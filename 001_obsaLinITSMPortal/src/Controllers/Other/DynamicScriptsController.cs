/*
 * Serves scripts through the DynamicScript controller extension, with one fixed route for
 * localized strings and one taking a script name. Both actions allow anonymous access and are
 * marked DoNotProtect.
 */
using obsaLin.ITSMPortal.Helpers.Licensing;
using obsaLin.ITSMPortal.Helpers.MVC;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obsaLin.ITSMPortal.Controllers.Other
{
    [DoNotProtect]
    [AllowAnonymous]
    public class DynamicScriptsController : Controller
    {
        /// <summary>
        /// A literal segment is preferred over the {scriptName} template, so LocalizedStrings
        /// requests are handled here.
        /// </summary>
        [Route("DynamicScripts/LocalizedStrings")]
        public ActionResult LocalizedStrings()
        {
            return this.DynamicScript();
        }

        [Route("DynamicScripts/{scriptName}")]
        public ActionResult GetScript(string scriptName)
        {
            return this.DynamicScript(scriptName);
        }
    }
}
