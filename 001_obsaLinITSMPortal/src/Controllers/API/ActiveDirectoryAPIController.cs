using obsaLin.ITSMPortal.Helpers.SDK.Directory;
using obsaLin.ITSMPortal.Shared.Directory;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace obsaLin.ITSMPortal.Controllers.API
{
    /// <summary>
    /// Holds no actions.
    /// </summary>
    public class ActiveDirectoryAPIController : Controller
    {
    }
}
