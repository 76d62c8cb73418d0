/*
 * Serves the end-user service catalog pages and their JSON api routes. Page actions build a
 * ServiceCatalogHelper from the HTTP context accessor, set a category or service offering id on
 * it, and hand it to a named view. Every request offering action gets its handler from
 * RequestOfferingHandler.CreateCached, keyed by the request offering id. Prompt checks, condition
 * and script runs, query lookups, template saving and submission all work through that handler.
 * CreateRequest, SubmitRequest and RemoveROTemplate run their work inside
 * sdkService.RunImpersonated and return whatever the delegate returns.
 */
using obsaLin.ITSMPortal.Areas.EndUser.Models;
using obsaLin.ITSMPortal.Models;
using obsaLin.ITSMPortal.Models.Settings;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using C = Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Models.Cache;
using Newtonsoft.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;

namespace obsaLin.ITSMPortal.Controllers.EndUser
{
    [Area("EndUser")]
    public class ServiceCatalogController : Controller
    {
        /// <summary>
        /// Holds the settings value read once from IOptions.Value in the constructor.
        /// </summary>
        ITSMPortalSettings portalSettings;
        IHttpContextAccessor httpContextAccessor;
        ISdkService sdkService;

        public ServiceCatalogController(IOptions<ITSMPortalSettings> portalSettings,
            IHttpContextAccessor httpContextAccessor, ISdkService sdkService)
        {
            this.portalSettings = portalSettings.Value;
            this.httpContextAccessor = httpContextAccessor;
            this.sdkService = sdkService;
        }

        /// <summary>
        /// Index and ServiceCatalog return the same view for the same categoryId, so the default
        /// route and the named action behave alike.
        /// </summary>
        public ActionResult Index([FromQuery]Guid categoryId)
        {
            return ServiceCatalog(categoryId);
        }

        public ActionResult List(Guid id)
        {
            var helper = new ServiceCatalogHelper(httpContextAccessor);
            helper.ServiceOfferingId = id;
            return View("ServiceCatalogList", helper);
        }

        public ActionResult ServiceCatalog([FromQuery]Guid categoryId)
        {
            var helper = new ServiceCatalogHelper(httpContextAccessor);
            helper.CategoryFilter = categoryId;
            // The title is localized through an ISdkService looked up from the accessor with
            // GlobalLocalizer, not through the injected sdkService field.
            ViewBag.Title = httpContextAccessor.GetService<ISdkService>().GlobalLocalizer["EndUserServiceCatalogTitle"];
            return View("ServiceCatalog", helper);
        }

        /// <summary>
        /// Sets the same CategoryFilter as ServiceCatalog but renders the categories view instead.
        /// </summary>
        public ActionResult ServiceCatalogCategory(Guid id)
        {
            var helper = new ServiceCatalogHelper(httpContextAccessor);
            helper.CategoryFilter = id;
            ViewBag.Title = httpContextAccessor.GetService<ISdkService>().GlobalLocalizer["EndUserServiceCatalogTitle"];
            return View("ServiceCatalogCategories", helper);
        }

        /// <summary>
        /// Needs no helper, since the plain view gets no model.
        /// </summary>
        public ActionResult OneClick()
        {
            ViewBag.Title = httpContextAccessor.GetService<ISdkService>().GlobalLocalizer["EndUserServiceCatalogTitle"];
            return View("ServiceCatalogPlain");
        }

        /// <summary>
        /// SODetails renders the ServiceRequestDetails view, while ServiceOfferingDetails renders
        /// the SODetails view; the action names and view names are crossed.
        /// </summary>
        public ActionResult SODetails(Guid id)
        {
            var helper = new ServiceCatalogHelper(httpContextAccessor);
            helper.ServiceOfferingId = id;
            return View("ServiceRequestDetails", helper);
        }

        public ActionResult ServiceOfferingDetails(Guid id)
        {
            var helper = new ServiceCatalogHelper(httpContextAccessor);
            helper.ServiceOfferingId = id;
            return View("SODetails", helper);
        }

        public ActionResult CreateRequest(Guid id, [FromQuery]Guid? serviceId, [FromQuery]Guid? templateId)
        {
            return sdkService.RunImpersonated<ActionResult>(() =>
            {
                // The third argument is false only when a templateId is supplied; every other call
                // in this controller passes true.
                var handler = RequestOfferingHandler.CreateCached(id, httpContextAccessor, !templateId.HasValue);
                // An offering that fails UnsurePublished ends in a 404 before any template or URL
                // parameter is applied.
                if (!handler.UnsurePublished())
                    return NotFound("Not published");
                //check, if dedicated template is used
                if (templateId.HasValue)
                {
                    handler.ApplyRequestOfferingTempalate(templateId.Value);
                }

                // URL parameters are parsed after any template has been applied, and the view then
                // gets the handler's RequestOfferingModel.
                handler.ParseUrlParameters(Request);
                return View("CreateRequest", handler.RequestOfferingModel);
            });
        }

        [Route("api/[area]/[controller]/[action]/{id}/{questionId}")]
        [ResponseCache(NoStore = true)]
        [HttpGet]
        public ejDataModel<EMObject> GetQueryResultData([FromRoute]Guid id, [FromRoute]Guid questionId, ODataQueryParams queryParams,
            [FromQuery]string dependedData, [FromQuery]string formData)
        {
            // A missing formData query value passes a null dictionary on, while a present value
            // must be a JSON object or Newtonsoft throws.
            var formdatadict = formData == null ? null : JsonConvert.DeserializeObject<Dictionary<string, object>>(formData);
            var handler = RequestOfferingHandler.CreateCached(id, httpContextAccessor, true);
            return handler.GetQueryResultData(questionId, queryParams, dependedData,formdatadict);
        }

        [Route("api/[area]/[controller]/[action]")]
        [HttpPost]
        public async Task<bool> ResetRequestOfferingCache()
        {
            // The cache is resolved per call from request services, and true is returned only
            // after ResetCache completes; a failure propagates as an exception.
            var cache = httpContextAccessor.GetService<ITypedMemoryCache<RequestOfferingHandler>>();
            await cache.ResetCache();
            return true;
        }

        [Route("api/[area]/[controller]/[action]/{id}")]
        [HttpPost]
        public RequestOfferingHandler.RequestResultModel SubmitRequest(Guid id, [FromQuery]Guid? serviceId)
        {
            // The handler is created and the posted form is turned into an object, both inside the
            // impersonated delegate. The serviceId query value is not used.
            return sdkService.RunImpersonated(() =>
            {
                var handler = RequestOfferingHandler.CreateCached(id, httpContextAccessor, true);
                return handler.CreateObjectFromForm(Request.Form);
            });
        }

        public ActionResult ServiceOfferingsForRO(Guid id)
        {
            var helper = new ServiceCatalogHelper(httpContextAccessor);
            helper.ServiceOfferingId = id;
            return View("ServiceOfferingsForRO", helper);
        }

        public ActionResult Submitted()
        {
            return View("Submitted");
        }

        [Route("api/[area]/[controller]/[action]/{id}")]
        [HttpPost]
        public ActionResult SaveROTemplate(Guid id, [FromQuery]string templateName)
        {
            var handler = RequestOfferingHandler.CreateCached(id, httpContextAccessor, true);
            // The same id both picks the cached handler and is passed to
            // AddRequestOfferingTemplate. The template name comes from the query string, and the
            // rest comes from the request.
            handler.AddRequestOfferingTemplate(id, templateName, Request);
            return new OkResult();
        }

        [Route("api/[area]/[controller]/[action]/{id}")]
        [HttpPost]
        public ActionResult RemoveROTemplate(Guid id)
        {
            return sdkService.RunImpersonated<ActionResult>(() =>
            {
                var sdk = httpContextAccessor.GetService<ISdkService>();
                // Here id is the object to delete, loaded with default query options, rather than
                // a request offering id.
                var emo = sdk.MG.EntityObjects.GetObject<EnterpriseManagementObject>(id, ObjectQueryOptions.Default);
                sdk.RemoveEmo(emo);
                return new OkResult();
            });
        }

        [Route("api/[area]/[controller]/[action]/{id}")]
        [HttpPost]
        public ExternalValidationResult ValidatePrompt(Guid id, [FromQuery]Guid? qId)
        {
            var handler = RequestOfferingHandler.CreateCached(id, httpContextAccessor, true);

            // A missing qId is passed on as null, so the handler decides what a question-less
            // validation means.
            return handler.ValidatePrompt(qId, Request.Form);
        }

        [Route("api/[area]/[controller]/[action]/{id}")]
        [HttpPost]
        public ExternalValidationResult ValidateCondition(Guid id, [FromQuery]Guid? qId, [FromQuery]Guid? scriptId)
        {
            var handler = RequestOfferingHandler.CreateCached(id, httpContextAccessor, true);

            return handler.ValidateCondition(qId, scriptId, Request.Form);
        }

        [Route("api/[area]/[controller]/[action]/{scriptId}")]
        [HttpPost]
        public object GetDefaultValueFromScript(Guid scriptId, [FromQuery]Guid? roId, [FromQuery]Guid qId)
        {
            // Unlike the validate actions, this one cannot pick a handler without the request
            // offering id, so a missing roId throws.
            if (!roId.HasValue)
                throw new ArgumentException("roId");

            var handler = RequestOfferingHandler.CreateCached(roId.Value, httpContextAccessor, true);
            return handler.ExecuteDefaultValueScript(scriptId, Request.Form, qId);
        }

        [Route("api/[area]/[controller]/[action]/{scriptId}")]
        [HttpPost]
        public object ValidateRequestOffering(Guid scriptId, [FromQuery]Guid? roId)
        {
            if (!roId.HasValue)
                throw new ArgumentException("roId");
            var handler = RequestOfferingHandler.CreateCached(roId.Value, httpContextAccessor, true);
            // Guid.Empty stands in for the question id because this runs validation for the whole
            // offering.
            return handler.ExecuteValidationScript(scriptId, Request.Form,Guid.Empty);
        }

        [Route("api/[area]/[controller]/[action]")]
        [HttpGet]
        public List<ServiceOfferingCategory> GetServiceOfferings()
        {
            var helper = new ServiceCatalogHelper(httpContextAccessor);
            // Grouping uses both category name and ordinal, so offerings A and B in ("HR",1) and C
            // in ("IT",2) give HR[A,B] and IT[C]. An ("HR",2) offering would instead form a second
            // HR group.
            var res = from k in helper.GetServiceOfferings().GroupBy(m => new { DisplayName = m.Category, Ordinal = m.CategoryOrdinal })
                      select new ServiceOfferingCategory(k.Key.DisplayName, k.Key.Ordinal,
                      k.OrderBy(so => so.Title).ToList());

            // Categories are ordered by display name, not by ordinal, and offerings inside each
            // one are ordered by Title.
            return res.OrderBy(cat => cat.DisplayName).ToList();
        }

        [Route("api/[area]/[controller]/[action]")]
        [HttpGet]
        public ServiceOfferingModel GetServiceOfferingDetails(Guid soId)
        {
            var helper = new ServiceCatalogHelper(httpContextAccessor);
            helper.ServiceOfferingId = soId;
            return helper.GetServiceOffering();
        }

        [Route("api/[area]/[controller]/[action]")]
        [HttpPost]
        public bool ToggleFavoriteRo(Guid id)
        {
            var helper = new ServiceCatalogHelper(httpContextAccessor);
            return helper.ToggleFavoriteRo(id);
        }

        public object GetRequestOfferingsByServiceOffering(Guid soId)
        {
            var helper = new ServiceCatalogHelper(httpContextAccessor);
            // Ordering reads each offering's "$DisplayName$" value as a string; the result is a
            // lazy query that is enumerated when serialized.
            return helper.GetRequestOfferingsByService(soId).OrderBy(ro => ro.GetValue<string>("$DisplayName$"));
        }

        public RequestOfferingModel GetGenericRequest()
        {
            // When the settings hide the generic request, the response body is null rather than an
            // error.
            if (sdkService.PortalSettings.EndUserPortalSettings.HideGenericRequest)
                return null;
            var helper = new ServiceCatalogHelper(httpContextAccessor);
            return helper.GetGenericRequest();
        }

        [Route("api/[area]/[controller]/[action]")]
        [HttpGet]
        public List<EMObject> GetRecentRequestOfferings()
        {
            // The helper is built fresh on each call, so recent and featured lists hold no state
            // between requests.
            var list = new ServiceCatalogHelper(httpContextAccessor);
            return list.GetRecentRequestOfferings();
        }

        [Route("api/[area]/[controller]/[action]")]
        [HttpGet]
        public List<EMObject> GetFeaturedRequestOfferings()
        {
            var list = new ServiceCatalogHelper(httpContextAccessor);
            return list.GetFeaturedRequestOfferings();
        }
    }
}
