/*
 * Chooses the form definition for a management object or a class. Starting at the most derived
 * class and moving toward the base classes, each class name is looked up in a form views
 * dictionary for the current view mode. Within an entry, a form is picked by the user's directory
 * group, then by user role, then by the class default. If no class has an entry, a generic
 * FormModel is built from class properties. Results are stored in a typed memory cache keyed by
 * id, and in end-user view mode the end-user forms layout is applied.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.API;
using obsaLin.ITSMPortal.Models.Forms;
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using obsaLin.ITSMPortal.Models.Cache;

namespace obsaLin.ITSMPortal.Models.SDK
{
    public class SCSMFormProcessor
    {
        /// <summary>
        /// SDK access used for loading objects, looking up classes, checking roles and reading the
        /// current user from its cache helper.
        /// </summary>
        internal ISdkService sdkService;
        private IHostingEnvironment env;
        private ITypedMemoryCache<FormModel> modelCache;
        private IHttpContextAccessor httpContextAccessor;
        /// <summary>
        /// Fixed for each instance. It selects the form views dictionary, is part of the cache
        /// lookup key and switches on the end-user layout.
        /// </summary>
        private ViewModeEnum viewMode;
        private const string _formModelCacheKey = "_formModelCacheKey";

        public SCSMFormProcessor(ViewModeEnum viewMode, ISdkService sdkService, IHostingEnvironment env, ITypedMemoryCache<FormModel> modelCache, IHttpContextAccessor httpContextAccessor)
        {
            this.sdkService = sdkService;
            this.env = env;
            this.modelCache = modelCache;
            this.httpContextAccessor = httpContextAccessor;
            this.viewMode = viewMode;
        }

        #region Public Methods

        #region Cache Methods

        /// <summary>
        /// Guid "N" format is 32 hex digits with no hyphens or braces, so a key is
        /// _formModelCacheKey_ followed by those digits.
        /// </summary>
        private string GenerateModelCacheKey(Guid id)
        {
            return _formModelCacheKey + "_" + id.ToString("N");
        }

        /// <summary>
        /// Tries the get model from cache.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="formModel">The form model.</param>
        /// <returns><c>true</c> if model found in cache, <c>false</c> otherwise.</returns>
        private bool TryGetModelFromCache(Guid id, out FormModel formModel)
        {
            // When the SDK cache helper has no current user, no cached model is returned and the
            // caller builds one.
            if (sdkService.CacheHelper.EMOCurrentUser == null)
            {
                formModel = null;
                return false;
            }

            var key = GenerateModelCacheKey(id) + "_" + viewMode.ToString();

            if (modelCache.TryGetValue(key, out formModel))
            {
                return true;
            }

            formModel = null;
            return false;
        }

        private void AddFormModelToCache(Guid id, FormModel formModel)
        {
            string key = GenerateModelCacheKey(id);

            this.modelCache.Set(key, formModel);
        }

        #endregion Cache Methods

        /// <summary>
        /// Checks the cache, then loads the object with all its properties and hands it to the
        /// object overload, which repeats the cache check before building the model.
        /// </summary>
        internal FormModel GetFormModelCached(Guid objectId)
        {
            using (Tracer tracer = new Tracer(objectId))
            {

                FormModel formModel = null;
                if (this.TryGetModelFromCache(objectId, out formModel))
                    return formModel;

                ObjectQueryOptions objectQueryOptions = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                
                EnterpriseManagementObject emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(objectId, objectQueryOptions);

                return GetFormModelCached(emo);
                    
            }
        }


        internal FormModel GetFormModelCached(EnterpriseManagementObject emo)
        {


            if (emo == null)
                throw new ArgumentNullException("emo");

            using (var tracer = new Tracer(emo.Id))
            {
                FormModel formModel = null;

                if (this.TryGetModelFromCache(emo.Id, out formModel))
                    return formModel;


                // Gets every class of the object, base classes included, but no extension classes,
                // so only the inheritance chain itself is walked.
                List<ManagementPackClass> allClasses = emo.GetClasses(BaseClassTraversalDepth.Recursive).Where(cl => !cl.Extension).ToList();

                // The top class is the one whose base isn't in the list. For A, B based on A, and
                // C based on B, that is A. A class with no base also qualifies, because its null
                // base id matches no class id.
                ManagementPackClass topLevelClass = allClasses.Where(cl => !allClasses.Any(cl2 => cl2.Id == cl.Base?.Id)).FirstOrDefault();

                List<ManagementPackClass> classHierarchy = new List<ManagementPackClass>();
                classHierarchy.Add(topLevelClass);

                List<ManagementPackClass> childClasses = allClasses.Where(cl => cl.Base?.Id == topLevelClass.Id).ToList();

                // Each pass adds the classes based on the previous level, so the chain above
                // becomes [A, B, C]; classes that share a base land in the same pass.
                while (childClasses.Count > 0)
                {
                    classHierarchy.AddRange(childClasses);
                    childClasses = allClasses.Where(cl => childClasses.Any(clChild => cl.Base?.Id == clChild.Id)).ToList();
                }

                // Reversing gives most derived first, [C, B, A], so the most specific class that
                // has a form entry wins.
                classHierarchy.Reverse();

                foreach (ManagementPackClass cl in classHierarchy)
                {
                    formModel = this.GetFormModelByExactClass(cl);
                    if (formModel != null)
                        break;
                }

                // No class had an entry, so a generic model gets the properties of the object's
                // real most derived class.
                if (formModel == null)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "Return generic form for object with id {0}, is new: {1}", emo.Id, emo.IsNew);
                    formModel = new FormModel();
                    formModel.AddProperties(emo.GetRealMostDerivedClass());
                }

                // The object id is set on the chosen model before it is cached.
                formModel.EMOId = emo.Id;

                // For an activity, the parent is its root work item, or null when that lookup
                // returns none.
                if (emo.IsInstanceOf(this.sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_Activity]))
                {
                    formModel.ParentEMOId = sdkService.GetRootWIFromActivity(emo.Id, ObjectPropertyRetrievalBehavior.All)?.Id;
                }

                this.AddFormModelToCache(emo.Id, formModel);

                if (this.viewMode == ViewModeEnum.EndUser)
                {
                    formModel.Layout = "_LayoutEndUserForms";
                }

                return formModel;
            }
        }

        /// <summary>
        /// Resolves the form by class id through the class cache. It checks the model cache first
        /// and caches the result.
        /// </summary>
        internal FormModel GetFormModelByClass(Guid classId)
        {
            using (new Tracer(classId))
            {
                FormModel formModel = null;

                if (this.TryGetModelFromCache(classId, out formModel))
                    return formModel;

                formModel = this.GetFormModel(this.sdkService.EmgCache.MPCache.ClassCache[classId]);

                if (formModel == null)
                {
                    throw new ArgumentNullException(
                        "formModel",
                        String.Format("Unable to find form model for class with Id {0} ({1})",
                        classId,
                        this.sdkService.EmgCache.MPCache.ClassCache[classId].Name)
                        );
                }

                this.AddFormModelToCache(classId, formModel);
                return formModel;
            }
        }


        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Walks from mpClass up through its base classes, trying each one for a form entry. It
        /// stops at the first form found or on reaching the Class_System_Entity class, which is
        /// never tried itself; for C based on B based on that class, it tries C and then B.
        /// </summary>
        private FormModel GetFormModel(ManagementPackClass mpClass)
        {
            using (var tracer = new Tracer())
            {
                var currentClass = mpClass;
                FormModel formModel = null;

                while (currentClass.Id != Constants.Class_System_Entity && formModel == null)
                {
                    formModel = this.GetFormModelByExactClass(currentClass);
                    currentClass = currentClass.Base.GetElement();
                }

                if (formModel == null)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "Return generic form for class {0}", mpClass.Name);
                    formModel = new FormModel();
                }

                // Properties come from the requested class even when the form matched a base
                // class, and they are added to generic and found models alike.
                formModel.AddProperties(mpClass);

                if (this.viewMode == ViewModeEnum.EndUser)
                {
                    formModel.Layout = "_LayoutEndUserForms";
                }

                return formModel;
            }
        }


        /// <summary>
        /// Looks up one class name without walking base classes. It returns null only when the
        /// class has no entry; otherwise it returns the group match, the role match or the default
        /// form, in that order.
        /// </summary>
        private FormModel GetFormModelByExactClass(ManagementPackClass tmpCl)
        {
            using (var tracer = new Tracer())
            {
                if (tmpCl == null)
                    throw new ArgumentNullException("tmpCl", "Class couldn't be null");

                tracer.WriteTrace(LogTraceLevel.Info, "Process class '{0}'", tmpCl.Name);

                FormModel model = null;

                // The dictionary is built anew on each call for the current view mode.
                var viewDictionary = new FormViewsDictionary(this.viewMode, false, env, sdkService);
                if (viewDictionary.ContainsKey(tmpCl.Name))
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Form element found, try to process");

                    var record = viewDictionary[tmpCl.Name];
                    if (record.Groups.Count > 0)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Try to get form by group");
                        foreach (var groupKey in record.Groups.Keys)
                        {
                            var groupName = groupKey;
                            // A group name without a domain gets the domain of the account running
                            // the process, so "Helpdesk" becomes DOMAIN\Helpdesk.
                            if (!groupName.Contains("\\"))
                            {
                                groupName = String.Format("{0}\\{1}", Environment.UserDomainName, groupName);
                            }
                            // The first key in enumeration order whose group contains the user
                            // wins, and later groups are not checked.
                            if (ActiveDirectoryHelper.IsInGroup(groupName, this.httpContextAccessor))
                            {
                                tracer.WriteTrace(LogTraceLevel.Info, "Form found: {0}", record.Groups[groupKey]);
                                model = new FormModel(tmpCl.Name, record.Groups[groupKey]);
                                break;
                            }
                        }
                    }

                    // Roles are tried only when no group matched.
                    if (model == null && record.Roles.Count > 0)
                    {
                        foreach (var strRoleId in record.Roles.Keys)
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Process User Role record '{0}'", strRoleId);
                            Guid roleId;
                            // Each role key must parse as a Guid. A key that doesn't stops the
                            // lookup with ArgumentOutOfRangeException instead of being skipped,
                            // even if a later key would match.
                            if (Guid.TryParse(strRoleId, out roleId))
                            {
                                if (this.sdkService.IsUserInSMRole(roleId))
                                {
                                    tracer.WriteTrace(LogTraceLevel.Info, "Form found: {0}", record.Roles[strRoleId]);
                                    model = new FormModel(tmpCl.Name, record.Roles[strRoleId]);
                                    return model;
                                }
                            }
                            else
                            {
                                tracer.WriteTrace(LogTraceLevel.Error, "Unable parse User Role Id '{0}'", strRoleId);
                                throw new ArgumentOutOfRangeException("strRoleId", "Unable parse User Role Id " + strRoleId);
                            }
                        }
                    }

                    // Neither a group nor a role matched, so the class's default form data is
                    // used.
                    if (model == null)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Default form: {0}", record.DefaultFormData.FormName);
                        model = new FormModel(tmpCl.Name, record.DefaultFormData);
                        return model;
                    }
                }
                else
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Form for class not found");
                }

                return model;
            }
        }

        #endregion Private Methods



    }

}
