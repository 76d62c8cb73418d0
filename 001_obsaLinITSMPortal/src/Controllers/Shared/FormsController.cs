using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using obsaLin.ITSMPortal.Models.SDK;
using System;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.Forms;
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Models.EMO;
using Microsoft.EnterpriseManagement.Common;
using System.Collections.Generic;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Helpers.SDK;
using Microsoft.AspNetCore.Http;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using obsaLin.ITSMPortal.Models.Cache;

namespace obsaLin.ITSMPortal.Controllers.Shared
{
    /// <summary>
    /// Analyst-area controller that builds work item forms and serves their data calls. Nearly
    /// every data action runs inside a Tracer scope that is disposed when the action returns.
    /// </summary>
    [Area("Analyst")]
    public class FormsController : Controller
    {

        #region Fields

        private readonly ISdkService _sdkService;
        private readonly IHostingEnvironment _env;
        private readonly ITypedMemoryCache<FormModel> _forModelCache;
        private readonly IHttpContextAccessor _httpContextAccessor;

        #endregion

        #region Constructors

        public FormsController(ISdkService sdkService, IHostingEnvironment env, ITypedMemoryCache<FormModel> forModelCache, IHttpContextAccessor httpContextAccessor)
        {
            _sdkService = sdkService;
            _env = env;
            _forModelCache = forModelCache;
            _httpContextAccessor = httpContextAccessor;
        }

        #endregion

        #region Actions

        /// <summary>
        /// The legacy route is kept by a permanent redirect to Open with the same id.
        /// </summary>
        public ActionResult Index(Guid id)
        {
            return RedirectToActionPermanent(nameof(Open), new { id });
        }

        /// <summary>
        /// The id may be a GUID or, when the portal settings allow it, a work item string id. Any
        /// other string is refused with 403, and an unresolved string id gives 404.
        /// </summary>
        public ActionResult Open(string id, [FromQuery]Guid? viewId, [FromQuery]bool popup)
        {
            Guid objectId;
            if (!Guid.TryParse(id, out objectId))
            {
                if (!_sdkService.PortalSettings.AllowUseWorkItemIdInUrl)
                {
                    return new StatusCodeResult(403);
                }
                else
                {
                    // An empty GUID from this lookup means no object matched the string id.
                    objectId = _sdkService.GuidInternalIdByStringId(id);
                    if (objectId == Guid.Empty)
                    {
                        return NotFound();
                    }
                }
            }

            var formProcessor = new SCSMFormProcessor(ViewModeEnum.Analyst, _sdkService, _env, _forModelCache, _httpContextAccessor);
            FormModel formModel = formProcessor.GetFormModelCached(objectId);
            formModel.IsPopup = popup;
            // Popup requests get the popup layout, so the same form view can be hosted without the
            // full page chrome.
            formModel.Layout = formModel.IsPopup ? "_LayoutPopupForms" : "_LayoutForms";
            if (viewId != null)
            {
                formModel.ViewId = viewId.Value;
                ViewBag.ShowGrid = true;
            }
            else
            {
                // Without a view id the model carries Guid.Empty, so the view can tell that no
                // grid is shown.
                formModel.ViewId = Guid.Empty;
            }
            ViewBag.FormTypeProjection = formModel.TargetTypeProjectionName;
            ViewBag.ObjectId = objectId;
            return View(formModel.FormName, formModel);
        }

        public ActionResult New(Guid id, [FromQuery]bool popup, [FromQuery]bool isTemplate)
        {
            SCSMFormProcessor _formProcessor = new SCSMFormProcessor(ViewModeEnum.Analyst, _sdkService, _env, _forModelCache, _httpContextAccessor);
            FormModel ret = _formProcessor.GetFormModelByClass(id);
            ret.IsPopup = popup;
            ret.Layout = ret.IsPopup ? "_LayoutPopupForms" : "_LayoutForms";
            ret.IsTemplate = isTemplate;
            ViewBag.FormTypeProjection = ret.TargetTypeProjectionName;
            return View(ret.FormName, ret);
        }

        /// <summary>
        /// Renders the named sub view.
        /// GET: /Analyst/Forms/SubView/{viewName}
        /// </summary>
        [Route("[area]/[controller]/[action]/{viewName}")]
        public ActionResult SubView(string viewName)
        {
            // The view name comes from the route and is URL-encoded before lookup, so path
            // characters such as "/" become escaped text and cannot reach other view folders.
            viewName = System.Net.WebUtility.UrlEncode(viewName);
            return View(viewName);
        }
        public ActionResult History(Guid id)
        {
            using (var tracer = new Tracer(id))
            {
                return View("History", _sdkService.GetObjectHistory(id));
            }
        }
        public ActionResult ActionLogTemplate()
        {
            return View();
        }

        #endregion

        #region External Calls

        [ResponseCache(NoStore = true)]
        public EMObject GetFormContext(Guid objectId)
        {
            using (var tracer = new Tracer(objectId))
            {
                return _sdkService.GetFormContext(objectId, ViewModeEnum.Analyst);
            }
        }

        [ResponseCache(NoStore = true)]
        public List<EMObject> GetHistory(Guid objectId, SortingOrder sorting)
        {
            using (var tracer = new Tracer(objectId))
            {
                return _sdkService.GetHistory(objectId, sorting);
            }
        }

        [ResponseCache(NoStore = true)]
        [HttpGet]
        public EMObject GetFormNewContext(Guid classId, bool isTemplate)
        {
            // The form model, class and projection are resolved inside RunImpersonated, and the
            // result leaves the lambda through retObj.
            using (var tracer = new Tracer(classId))
            {
                EMObject retObj = null;
                _sdkService.RunImpersonated(() =>
                {
                    var formProcessor = new SCSMFormProcessor(ViewModeEnum.Analyst, _sdkService, _env, _forModelCache, _httpContextAccessor);
                    var formModel = formProcessor.GetFormModelByClass(classId);
                    var targetClass = _sdkService.EmgCache.MPCache.ClassCache[classId];

                    var emowrp = new EMOWraperPortal(_sdkService, true, false);

                    ManagementPackTypeProjection targetTypeProjection;
                    EnterpriseManagementObjectProjection projection;

                    // A form with no target type projection gets a plain object of the requested
                    // class with no related components.
                    if (string.IsNullOrEmpty(formModel.TargetTypeProjectionName)) {
                        tracer.WriteTrace(LogTraceLevel.Info, "Type projection not provided, return simple object");
                        EnterpriseManagementObject newObj = new CreatableEnterpriseManagementObject(_sdkService.MG, _sdkService.EmgCache.MPCache.ClassCache[classId]);
                        retObj = emowrp.WrapObject(newObj);
                        return;
                    }


                    // The projection name is inserted into the criteria text as it stands. A name
                    // containing a single quote would change the criteria expression.
                    var typeProjCritera = new ManagementPackTypeProjectionCriteria("Name = '" + formModel.TargetTypeProjectionName + "'") { };
                    targetTypeProjection = _sdkService.MG.EntityTypes.GetTypeProjections(typeProjCritera).FirstOrDefault();
                    if (targetTypeProjection == null)
                    {
                        // A form that names an unknown projection fails the request here instead
                        // of falling back to a simple object.
                        throw new ObjectNotFoundException(typeof(ManagementPackTypeProjectionCriteria), formModel.TargetTypeProjectionName);
                    }
                    // An abstract projection target cannot be instantiated, so the requested
                    // concrete class is used in its place.
                    projection = new EnterpriseManagementObjectProjection(_sdkService.MG, targetTypeProjection.TargetType.Abstract ? targetClass : targetTypeProjection.TargetType); 
                    // Templates skip new-object preparation, so the values filled in by
                    // PrepareNewEmop are not stored in a template.
                    if(!isTemplate)
                        _sdkService.PrepareNewEmop(projection);
                    var wrappedObj = emowrp.WrapObject(projection, targetTypeProjection);

                    // Work items always get an empty "Activities" list, so the client can rely on
                    // the key being present even for a new item.
                    if (projection.Object.IsInstanceOf(_sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem]))
                    {
                        wrappedObj.AddOrUpdate("Activities", new List<EMObject>());
                    }

                    retObj = wrappedObj;
                    return;
                });
                return retObj;
            }
        }

        [ResponseCache(NoStore = true)]
        public EMObject GetFormNewContextFromTemplate(Guid templateId, bool isTemplate = false)
        {
            using (var tracer = new Tracer(templateId))
            {
                EMObject retObj = null;
                _sdkService.RunImpersonated(() =>
                {
                    var formProcessor = new SCSMFormProcessor(ViewModeEnum.Analyst, _sdkService, _env, _forModelCache, _httpContextAccessor);

                    // The form is chosen by the template's class. When the template targets a type
                    // projection, the projection's target class is used.
                    var targetTemplate = _sdkService.MG.Templates.GetObjectTemplate(templateId);
                    var targetClassElement = targetTemplate.TypeID.GetElement();
                    var formModel = formProcessor.GetFormModelByClass(targetClassElement is ManagementPackTypeProjection ? (targetClassElement as ManagementPackTypeProjection).TargetType.Id : targetClassElement.Id);
                    
                    var emowrp = new EMOWraperPortal(_sdkService, true, false);
                    EnterpriseManagementObjectProjection projection;

                    if (string.IsNullOrEmpty(formModel.TargetTypeProjectionName))
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "Type projection not provided, return simple object");
                        // Without a form projection the object is created straight from the
                        // template.
                        EnterpriseManagementObject newObj = new CreatableEnterpriseManagementObject(_sdkService.MG, targetTemplate);
                        retObj = emowrp.WrapObject(newObj);
                        return;
                    }

                    #region FillFormTypeProjection

                    var typeProjCritera = new ManagementPackTypeProjectionCriteria("Name = '" + formModel.TargetTypeProjectionName + "'") { };

                    var formTypeProjection = _sdkService.MG.EntityTypes.GetTypeProjections(typeProjCritera).FirstOrDefault();
                    // The projection is copied before the template's components are merged in. The
                    // merge then changes only this copy and not the instance returned by the
                    // lookup. If no projection matches the name, this copy is made from null.
                    formTypeProjection = new ManagementPackTypeProjection(formTypeProjection);

                    var typeFromTemplate = targetTemplate.TypeID.GetElement() as ManagementPackTypeProjection;
                    if (typeFromTemplate != null)
                    {
                        ManagementPackTypeProjectionExtensions.MergeTypeProjectionComponents(formTypeProjection, typeFromTemplate);
                    }
                    else
                    {
                        typeFromTemplate = formTypeProjection;
                    }

                    // Class precedence runs: template type constraint, then projection target
                    // constraint, then projection target type.
                    var formClass = targetTemplate.TypeConstraint?.GetElement() ?? typeFromTemplate.TargetConstraint ?? typeFromTemplate.TargetType;
                    projection = new EnterpriseManagementObjectProjection(_sdkService.MG, formClass); 

                    // The template is applied after the projection is built for the chosen class.
                    // That way its values land on the matching components.
                    ObjectTemplateHelper.ApplyTemplate(projection, targetTemplate);

                    #endregion

                    if(!isTemplate) 
                        _sdkService.PrepareNewEmop(projection);
                    
                    if (projection.Object.IsInstanceOf(_sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem]))
                    {
                        // Activity components of a work item are added using the portal's
                        // activities projection, under the "Activities" key.
                        _sdkService.AddTypeProjectionComponentsFromEmop(projection, formTypeProjection,
                        _sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortal_Analyst_WorkItemActivities_Projection],
                        "Activities", formProcessor);
                    }
                    // Cleanup runs before wrapping, so the returned object reflects the cleaned
                    // projection.
                    _sdkService.CleanUpTypeProjection(projection);

                    var retProj = emowrp.WrapObject(projection, formTypeProjection);

                    retObj = retProj;
                    return;
                });
                return retObj;
            }
        }


        [ResponseCache(NoStore = true)]
        public List<EMObject> GetSlaInfo(Guid objectId)
        {
            using (var tracer = new Tracer(objectId))
            {
                return _sdkService.GetSLAInfo(objectId);
            }
        }


        [HttpPost]
        public EMObjectUpdatable CommitObject([FromBody]EMObjectUpdatable emobject)
        {
            using (var tracer = new Tracer())
            {
                // A null body here usually means the JSON converter rejected the payload, which is
                // why the message points to the converter logs.
                if(emobject == null)
                {
                    throw new ArgumentNullException("emobject", "Please provide value or check converter logs");
                }
                _sdkService.RunImpersonated(() =>
                {
                    // The commit runs under impersonation, and the same instance is returned after
                    // Commit has run on it.
                    emobject.Commit(_sdkService);
                });
                return emobject;
            }
        }

        /// <summary>
        /// Create a new template or update existing
        /// </summary>
        [HttpPost]
        public Guid CommitObjectTemplate(
            [FromBody]EMObjectUpdatable emo,
            [FromQuery]string displayName,
            [FromQuery]Guid managementPackId,
            [FromQuery]string name = null,
            [FromQuery]string description = null,
            [FromQuery]Guid? templateId = null
            )
        {
            using (var tracer = new Tracer())
            {
                // The id of the created or updated template is returned. When templateId is given,
                // that template is the one being updated.
                return _sdkService.RunImpersonated(() =>
                {
                    return _sdkService.CreateObjectTemplate(
                        emo,
                        displayName,
                        managementPackId,
                        name,
                        description,
                        templateId);
                });
            }
        }

        /// <summary>
        /// Returns RTF content from KB article
        /// </summary>
        /// <param name="kbId">Object ID</param>
        [HttpGet]
        public Dictionary<string, string> GetKbrtfContent(
            [FromQuery]Guid kbId)
        {
            // The knowledge article content is read through the EndUser area model.
            var kbData = new obsaLin.ITSMPortal.Areas.EndUser.Models.KBDataModel(_httpContextAccessor);
            return kbData.GetKBRTFContent(kbId);
        }

        /// <summary>
        /// Copies a work item into a new object of the target class, commits it and returns it wrapped.
        /// </summary>
        /// <param name="id">GUID of the Workitem to use as base</param>
        /// <param name="targetClassId">GUID of the Class to be used for Targeting</param>
        /// <returns>new EmoObject</returns>
        [HttpPost]
        public EMObject GetFormNewContextFromWiCopy(
            [FromQuery]Guid id, 
            [FromQuery]Guid targetClassId)
        {
            var emoCopyHelper = new EmoCopyHelper(_sdkService, _env, _forModelCache, _httpContextAccessor);
            ManagementPackTypeProjection projCrit;
            // The copy helper also returns the projection that wrapping needs, through projCrit.
            var newEmo = emoCopyHelper.CopyWiEmo(id, targetClassId, out projCrit);
            // Committed as the signed-in user, like the other write actions in this controller.
            _sdkService.RunImpersonated(() => newEmo.Commit());
            var emowrp = new EMOWraperPortal(_sdkService, true, false);
            return (emowrp.WrapObject(newEmo, projCrit)); 

        }
        #endregion
    }
}
