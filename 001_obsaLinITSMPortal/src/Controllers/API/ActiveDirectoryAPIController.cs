/*
 * Declares an MVC controller class that has no actions or fields.
 */
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace obsaLin.ITSMPortal.Controllers.API
{
    public class ActiveDirectoryAPIController : Controller
    {
    }
}
