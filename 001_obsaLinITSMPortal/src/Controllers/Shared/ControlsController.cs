/*
 * Returns views for UI controls under the "Controls" route. Get renders the partial view whose
 * name is the route segment, and InstancePicker binds its two parameters but renders its default
 * partial view.
 */
namespace obsaLin.ITSMPortal.Controllers.Shared
{
    using System;
    using Microsoft.AspNetCore.Mvc;

    [Route("[controller]")]
    public class ControlsController : Controller
    {
        // GET: Controls
        public ActionResult Index()
        {
            return View();
        }

        [Route("Get/{controlType}")]
        public ActionResult Get(string controlType) {
            return PartialView(controlType);
        }


        [Route("[action]")]
        public ActionResult InstancePicker(Guid ClassOrProjectionId, bool isProjection) {
            return PartialView();
        }
    }
}
