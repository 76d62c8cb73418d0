/*
 * Turns a request offering into a paged end-user form, and turns the posted form back into a work
 * item through the EnterpriseManagement SDK. A post either creates a new object from the
 * offering's template or updates the work item behind a gathering-info activity. CreateCached
 * builds or copies a handler for each request, sharing the parser and model through a typed memory
 * cache, and LoadRODataAndPages splits the parsed questions into pages. CreateObjectFromForm then
 * runs impersonated: it maps each answer onto properties or relationships by target path, records
 * a UserInputs XML document, commits, and only then deletes the uploads it used. The remaining
 * public members serve the open form: query-result data for picker and external-query questions,
 * PowerShell validation, condition and default-value scripts, saved templates and defaults taken
 * from the URL.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.API;
using obsaLin.ITSMPortal.Helpers.PSH;
using obsaLin.ITSMPortal.Helpers.SDK;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.EnterpriseManagement.Common;
using System.Net;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.EnterpriseManagement.Configuration;
using System.IO;
using Microsoft.Extensions.Options;
using obsaLin.ITSMPortal.Models;
using obsaLin.ITSMPortal.Models.OData;
using obsaLin.ITSMPortal.Models.Settings;
using Microsoft.AspNetCore.Hosting;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using obsaLin.ITSMPortal.Shared.Helpers;
using obsaLin.ITSMPortal.Models.SDK;
using System.Xml.Linq;
using Microsoft.Extensions.FileProviders;
using System.Security;
using System.Security.Principal;
using System.Globalization;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.EnterpriseManagement;
using static obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.GridFieldConfiguration;
using System.Dynamic;
using obsaLin.ITSMPortal.Models.Cache;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    /// <summary>
    /// Holds one request offering's parsed template (roParser) and view model (roModel). While a
    /// submission is processed, it also holds the projection being built (CreatableObject) and the
    /// state that goes with it. Both constructors are private, so instances come only from
    /// CreateCached, which also runs InitAlways on each one before returning it.
    /// </summary>
    public class RequestOfferingHandler: ODataSdkQuery
    {
        /// <summary>
        /// Every per-request service (SDK service, hosting environment, settings, cache) is
        /// resolved through this accessor. A copy made from a cached handler takes the accessor of
        /// the handler it was copied from rather than a new one.
        /// </summary>
        private IHttpContextAccessor httpContextAccessor;
        private IHostingEnvironment env;
        
        /// <summary>
        /// Resolved from IOptions in both constructors. It supplies the page size, the IP and
        /// computer settings, the date-label time zone, MP list storage and the hidden-question
        /// rule used throughout submission.
        /// </summary>
        private ITSMPortalSettings portalSettings;
        /// <summary>
        /// Shared by reference between the cached handler and every copy made from it, so anything
        /// assigned to Pages or OnBehalfOfQuestion through one instance is visible through the
        /// others.
        /// </summary>
        private RequestOfferingModel roModel;
        /// <summary>
        /// Shared by reference in the same way as roModel. Its ListQuestions, Template,
        /// TypeProjection and MultiMappingProperties drive paging, mapping and path checks.
        /// </summary>
        private ROParser roParser;

        /// <summary>
        /// Stays false until SetAffectedAndCreatedbyUser finds the submitting user in the CMDB.
        /// CreateObjectFromForm reads it to decide whether a new object's Description is prefixed
        /// with the committing identity.
        /// </summary>
        private bool userExistInCMDB = false;

        /// <summary>
        /// Assigned only in CreateObjectFromForm, from the "_ffaInstance" form field.
        /// UpdateGatheringInfoActivtiyState later loads this activity by the same id and marks it
        /// completed.
        /// </summary>
        public Guid GatheringInfoActivityId { get; private set; }

        public bool IsUserExistInCMDB
        {
            get { return userExistInCMDB; }
        }

        /// <summary>
        /// Null after InitAlways until CreateObjectFromForm assigns it. SetValueByPath,
        /// AddObjectsToObject, AddAffectedComputer and the other mapping helpers use it without a
        /// null check, so they must run only after that assignment.
        /// </summary>
        public EnterpriseManagementObjectProjection CreatableObject { get; set; }

        public RequestOfferingModel RequestOfferingModel
        {
            get { return roModel; }
        }

        /// <summary>
        /// Assigned only on the SDK construction path (InitROHelperInternal), from the attachment
        /// settings of the type projection's target class. Each ROPage built in LoadRODataAndPages
        /// receives this value.
        /// </summary>
        public AttachmentSettings AttachmentSettings { get; private set; }

        /// <summary>
        /// Becomes true only when a posted form contains "_ffaInstance". Nothing in this class sets
        /// it back to false.
        /// </summary>
        public bool IsUpdate { get; private set; }

        /// <summary>
        /// The "N" format writes the Guid as 32 hex digits with no hyphens, so the key is the fixed
        /// prefix followed by those 32 digits. CreateCached stores under this key and
        /// ParseUrlParameters evicts with it, so both must build it the same way.
        /// </summary>
        public static string GetCacheKey(Guid requestOfferingId)
        {
            return "_requestOfferingParser_" + requestOfferingId.ToString("N");
        }

        /// <summary>
        /// Resolves the typed handler cache from the request's services. Each call goes through the
        /// accessor again rather than keeping a reference.
        /// </summary>
        public static ITypedMemoryCache<RequestOfferingHandler> GetRoCache(IHttpContextAccessor httpContextAccessor)
        {
            return httpContextAccessor.GetService<ITypedMemoryCache<RequestOfferingHandler>>();
        }
        
        /// <summary>
        /// Create RequestOfferingHandler for given RO id
        /// </summary>
        /// <param name="roId">RO id</param>
        /// <param name="httpContextAccessor">httpContextAccessor instance</param>
        /// <param name="useCache">true to try to use cache</param>
        /// <returns></returns>
        public static RequestOfferingHandler CreateCached(Guid roId, IHttpContextAccessor httpContextAccessor, bool useCache = true)
        {
            // Loads the offering object with no properties first, then checks the cache. On a hit,
            // it returns a copy that shares the cached parser and model. On a miss, it builds a
            // full handler from the SDK (parse plus paging) and, when useCache is true, stores
            // that same instance for later copies. With useCache false the cache is neither read
            // nor written.
            using (PerfTracer mainTracer = new PerfTracer("RequestOfferingHandler.Create", roId))
            {
                //SDK Service is used
                ISdkService sdkService = httpContextAccessor.GetService<ISdkService>();

                // Load ROEMO to warm up EMOCache (if not loads yet)
                EnterpriseManagementObject roEmo =
                    sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(roId, new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None));

                // The cache holds whole handlers, but later hits only take roParser and roModel
                // from them, through the copy constructor.
                ITypedMemoryCache<RequestOfferingHandler> roCache = GetRoCache(httpContextAccessor);

                string cacheKey = GetCacheKey(roId);

                mainTracer.WriteMark("RequestOfferingHandler.Create");
                RequestOfferingHandler result;
                // A hit skips template parsing and page building entirely, so the pages returned
                // are the ones built when the entry was first created.
                if (useCache && roCache.TryGetValue(cacheKey, out RequestOfferingHandler cachedParser))
                {
                    //copy cached value to clear ROParser cache
                    result = new RequestOfferingHandler(cachedParser);
                    // The template is read again on the shared parser before the copy is used.
                    // Because the parser is shared, this also affects the cached entry.
                    result.roParser.ReadTemplate();
                    mainTracer.WriteMark("RequestOfferingHandler.CachedCreated");
                }
                else
                {
                    // The full constructor parses the presentation template and builds pages from
                    // the current request's query string.
                    result = new RequestOfferingHandler(roId, httpContextAccessor);
                    if (useCache)
                    {
                        // The stored object is the same instance returned to this caller, so later
                        // copies see whatever this request changes on its model or parser.
                        roCache.Set(cacheKey, result);
                    }
                    mainTracer.WriteMark("RequestOfferingHandler.FromSdkCreated");
                }
                // Runs on both paths, so the on-behalf-of question and CreatableObject are reset
                // whether the handler came from the cache or from the SDK.
                result.InitAlways();
                return result;
            }
        }

        /// <summary>
        /// Attaches the on-behalf-of question only when an OnBehalfOfGroup setting is configured,
        /// and clears CreatableObject. Since roModel is shared with the cached entry, the
        /// assignment to OnBehalfOfQuestion also changes what the cache holds.
        /// </summary>
        private void InitAlways()
        {
            string onBehalfOfQuestionGroup = sdkService.PortalSettings.EndUserPortalSettings.OnBehalfOfGroup;
            if (!string.IsNullOrEmpty(onBehalfOfQuestionGroup))
            {
                roModel.OnBehalfOfQuestion = OnBehalfOfQuestionModel.GetOnBehalfOfQuestion(httpContextAccessor.GetService<IHostingEnvironment>());
            }
            else
            {
                // Setting null here removes an on-behalf-of question left on the shared model by
                // an earlier request, such as one added by ParseUrlParameters.
                roModel.OnBehalfOfQuestion = null;
            }
            // Clears the projection so a handler never starts a submission holding an object from
            // an earlier one.
            CreatableObject = null;
        }

        /// <summary>
        /// List of uploaded files to remove after object created
        /// </summary>
        private List<Guid> filesToRemove = new List<Guid>();

        /// <summary>
        /// Full construction: it resolves the per-request services, creates an ROParser for the
        /// offering id, and then runs InitROHelperInternal. That last step needs sdkService, env
        /// and portalSettings already assigned, which is why it comes last.
        /// </summary>
        private RequestOfferingHandler(Guid roId, IHttpContextAccessor httpContextAccessor): base(httpContextAccessor.GetService<ISdkService>()) //it's painful, but the constructor must call another inherited constructor
        {
            this.httpContextAccessor = httpContextAccessor;
            // sdkService is an inherited field; it is assigned here from the accessor in addition
            // to being passed to the base constructor.
            sdkService = httpContextAccessor.GetService<ISdkService>();
            env = httpContextAccessor.GetService<IHostingEnvironment>();
            portalSettings = httpContextAccessor.GetService<IOptions<ITSMPortalSettings>>().Value;
            roParser = new ROParser(roId, sdkService);
            InitROHelperInternal();
        }

        /// <summary>
        /// Takes only the parser and model from copyFrom and resolves the services again. It does
        /// not run InitROHelperInternal, so no template parsing or page building happens on this
        /// path.
        /// </summary>
        private RequestOfferingHandler(RequestOfferingHandler copyFrom) : base(copyFrom.sdkService) //it's painful, but the constructor must call another inherited constructor
        {
            this.httpContextAccessor = copyFrom.httpContextAccessor;
            sdkService = httpContextAccessor.GetService<ISdkService>();
            env = httpContextAccessor.GetService<IHostingEnvironment>();
            portalSettings = httpContextAccessor.GetService<IOptions<ITSMPortalSettings>>().Value;
            roParser = copyFrom.roParser;
            roModel = copyFrom.roModel;
        }

        /// <summary>
        /// Builds the model from the offering object held by the parser and reads attachment
        /// settings for the projection's target class. It then pages the questions using the query
        /// string of the request that is being served at the time of construction.
        /// </summary>
        private void InitROHelperInternal()
        {
            using (new Tracer())
            {
                roModel = new RequestOfferingModel(roParser.EmoRO, sdkService, httpContextAccessor);
                var classProjection = roParser.TypeProjection.TargetType;
                // The type projection's TargetType is the class of the object being created, so
                // attachment rules follow that class and not the offering.
                AttachmentSettings = sdkService.GetAttachmentSettingsForClass(classProjection);

                // The query collection passed here comes from the current request.
                LoadRODataAndPages(httpContextAccessor.HttpContext.Request.Query);
            }
        }

        /// <summary>
        /// Builds roModel.Pages from the parser's question list. Page breaks and the
        /// DefaultROPageSize setting both start new pages. Only questions with a non-empty Id are
        /// counted, so the questions with an empty Id (filled from the current user in SetValues)
        /// never push a page over its size. The last page is always added, even when it holds only
        /// the trailing questions.
        /// </summary>
        public void LoadRODataAndPages(IQueryCollection urlParams)
        {
            using (Tracer tracer = new Tracer())
            {
                //load if not loaded yet
                if (roParser.ListQuestions == null)
                {
                    //by default load not binary objects
                    roParser.ParsePresentationMappingTemplate(false);
                }
                //parse additional configuration
                roModel.AdditionalConfiguration = roParser.AdditionalConfiguration;
                //check for paging
                List<ROPage> pageList = new List<ROPage>();
                // Page 1 always exists with the localized default title, even when the offering
                // has no questions, so Pages is never empty.
                ROPage curPage = new ROPage(1, null, sdkService.GlobalLocalizer["EndUserDefaultPageTitle"], AttachmentSettings);
                // When the very first question is a page break, page 1 is built from it instead.
                // Inside the loop, that question then takes the "first question" branch and only
                // sets the title.
                if (roParser.ListQuestions.Count > 0 && roParser.ListQuestions[0].IsPageBreak)
                {
                    curPage = new ROPage(1, roParser.ListQuestions[0], sdkService.GlobalLocalizer["EndUserDefaultPageTitle"], AttachmentSettings);
                }
                // Counts counted questions across the whole offering; it is used to recognise the
                // first question.
                int currentQuestionNmbr = 0;
                // Counts counted questions on the current page. A page break resets it to 1
                // because the break question is the first on its new page, while a size split
                // resets it to 0 because the question that triggered the split stays on the old
                // page.
                int questionPerPages = 0;
                for (int i = 0; i < roParser.ListQuestions.Count; i++)
                {
                    ROQuestion curQuestion = roParser.ListQuestions[i];

                    tracer.WriteTrace(LogTraceLevel.Debug, "Process question '{0}'", curQuestion);

                    if (curQuestion.Id != Guid.Empty)
                    {
                        currentQuestionNmbr++;
                        questionPerPages++;
                    }

                    tracer.WriteTrace(LogTraceLevel.Debug, "currentQuestionNmbr: {0}", currentQuestionNmbr);
                    tracer.WriteTrace(LogTraceLevel.Debug, "questionPerPages: {0}", questionPerPages);

                    // A page break on the first counted question, or on a page that so far holds
                    // only this question, just retitles the current page. This keeps an empty page
                    // from appearing in front of it. Example: after a size split leaves
                    // questionPerPages at 0, a following page break raises it to 1 and renames the
                    // fresh page instead of creating another.
                    if (curQuestion.IsPageBreak)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Page break enabled");
                        if (currentQuestionNmbr == 1 || questionPerPages == 1)
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Set title of question to page's title");
                            curPage.Title = curQuestion.PageTitle;
                        }
                        else
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Adding page to list");
                            // The finished page is stored before the break question opens the next
                            // one, whose number is the stored count plus one.
                            pageList.Add(curPage);
                            curPage = new ROPage(pageList.Count + 1, curQuestion, sdkService.GlobalLocalizer["EndUserDefaultPageTitle"], AttachmentSettings);
                            questionPerPages = 1;
                        }

                        // A page-level condition is copied onto the page and then switched off on
                        // the question (ConditionMode = NoCondition), so the condition is
                        // evaluated once for the whole page rather than again on its first
                        // question.
                        if (curQuestion.ConditionIsUseForPage)
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Set conditional page");
                            curPage.ConditionDependedQuestion = curQuestion.ConditionDependedQuestion;
                            curPage.ConditionMode = curQuestion.ConditionMode;
                            curPage.ConditionOperator = curQuestion.ConditionOperator;
                            curPage.ConditionValue = curQuestion.ConditionValue;
                            curPage.ConditionQueryResultColumn = curQuestion.ConditionQueryResultColumn;
                            curPage.ConditionExternalScriptId = curQuestion.ConditionExternalScriptId;

                            curQuestion.ConditionMode = ConditionModeEnum.NoCondition;
                        }
                    }

                    // Each question records its page number whether or not a new page was started
                    // for it.
                    curQuestion.PageNmbr = curPage.PageNmbr;
                    curPage.Questions.Add(curQuestion);

                    tracer.WriteTrace(LogTraceLevel.Debug, "Do additional checking for a page break");
                    //After adding the question into page, we check for a few things (such as a question is a page break or inside a repeating table or some defined value was hit).
                    //If one of these checking is true, we create a new page element and add it to the pageList.
                    int defaultROPageSize = portalSettings.EndUserPortalSettings.DefaultROPageSize;
                    // The size split is skipped for page breaks, for questions inside repeating
                    // tables (so a table is never cut across pages), when the size setting is 0
                    // (no limit), and on the last question. Example with size 2 and four plain
                    // questions: q2 closes page 1 and q4 would close page 2. Without the
                    // last-index check, the final Add below would then append an empty page 3.
                    if (!curQuestion.IsPageBreak && !curQuestion.IsInsideRepeatingTable && defaultROPageSize != 0 && questionPerPages == defaultROPageSize && i != roParser.ListQuestions.Count - 1)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "IsPageBreak: {0}", curQuestion.IsPageBreak);
                        tracer.WriteTrace(LogTraceLevel.Debug, "defaultROPageSize: {0}", defaultROPageSize);
                        tracer.WriteTrace(LogTraceLevel.Debug, "i: {0}", i);

                        tracer.WriteTrace(LogTraceLevel.Debug, "Adding page to list by additional criteria");
                        pageList.Add(curPage);
                        curPage = new ROPage(pageList.Count + 1, curQuestion, sdkService.GlobalLocalizer["EndUserDefaultPageTitle"], AttachmentSettings);
                        // Set to 0 rather than 1 because the current question already sits on the
                        // page just stored.
                        questionPerPages = 0;
                    }
                }
                // Adds the page still being filled, which holds the questions after the last break
                // or split.
                pageList.Add(curPage);

                tracer.WriteTrace(LogTraceLevel.Debug, "set the page list to roModel");
                roModel.Pages = pageList;
            }
        }

        /// <summary>
        /// Create an obect with data from form used for gather information activty
        /// </summary>
        /// <param name="formData">The values of the Request Offering form in a dictionary</param>
        /// <returns>Created EMO</returns>
        public RequestResultModel CreateObjectFromForm(IFormCollection formData)
        {
            // Logs every posted field in debug mode, then does all object work inside
            // sdkService.RunImpersonated. Either it builds a new projection from the template or
            // it loads the existing work item with every component its target paths need. It
            // writes the answers and the UserInputs XML, commits, completes the activity on update
            // and deletes uploaded files. Recording the recent offering and building the result
            // happen after impersonation ends.
            using (Tracer tracer = new Tracer())
            {
                // The nested loops run only when the tracer is at debug level or more verbose, so
                // each value is not enumerated otherwise.
                if (tracer.TraceLevel >= LogTraceLevel.Debug)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Enumerate all data element data...");
                    foreach (string propName in formData.Keys)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Form data propName: {0}", propName);
                        foreach (string s in formData[propName])
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Form data pair: {0}: {1}", propName, s);
                        }
                    }
                }

                // Reset for every submission, because SetValues appends the ids of the attachment
                // files this post consumes.
                filesToRemove = new List<Guid>();
                
                sdkService.RunImpersonated(() =>
                {
                    // The presence of this field turns the post into an update of an existing work
                    // item. In free mode it is refused with an exception before any object is
                    // touched.
                    if (formData.ContainsKey("_ffaInstance"))
                    {
                        if (sdkService.CacheHelper.LicenseModel.IsInFreeMode)
                        {
                            throw new Exception("Form Filling Activities and Checklist Activities are not supported in the Free Edition of ITSM Portal");
                        }
                        // The field's first value must be a Guid string. A missing value gives new
                        // Guid(null), which throws ArgumentNullException, and malformed text
                        // throws FormatException.
                        IsUpdate = true;
                        //try to get GI activity
                        GatheringInfoActivityId = new Guid(formData["_ffaInstance"].FirstOrDefault());
                    }

                    // New objects get SDK preparation, the link to this offering and a clean-up of
                    // the type projection before any answer is written, so the answers land on a
                    // prepared projection.
                    if (!IsUpdate)
                    {
                        //create new EMO
                        CreatableObject = new EnterpriseManagementObjectProjection(sdkService.MG, roParser.Template);

                        //Set priority and Urgency for MS SCSM
                        sdkService.PrepareNewEmop(CreatableObject);

                        //set related RO
                        SetRelatedRO();

                        // Clean up data
                        sdkService.CleanUpTypeProjection(CreatableObject);
                    }
                    else
                    {
                        // The update path loads the root work item of the activity and then
                        // extends the query options with every component that the question targets
                        // and multimapping paths reach.
                        tracer.WriteTrace(LogTraceLevel.Debug, "Update existing object");
                        //get object to update
                        EnterpriseManagementObject giWorkItem = sdkService.GetRootWIFromActivity(GatheringInfoActivityId, ObjectPropertyRetrievalBehavior.All);
                        // Starts by retrieving all properties. ParseAndCheckPath then adds a
                        // projection component for each path, so the later load includes the child
                        // objects that SetValueByPath will write to.
                        ObjectQueryOptions queryOpt = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                        //load all projections & check if all custom components exists
                        tracer.WriteTrace(LogTraceLevel.Debug, "Parse questions targets");
                        // Every question's target paths are checked, including those of questions
                        // the user left empty, so the component set does not depend on which
                        // answers were given.
                        foreach (ROQuestion question in roParser.ListQuestions)
                        {
                            foreach (KeyValuePair<string, string> pair in question.Targets)
                            {
                                tracer.WriteTrace(LogTraceLevel.Debug, "Parsing target '{0}' for question '{1} ({2})'", pair.Key, question.Ordinal, question.Prompt);
                                ParseAndCheckPath(pair.Key, queryOpt);
                            }
                        }
                        tracer.WriteTrace(LogTraceLevel.Debug, "Parse multimapping paths targets");
                        foreach (KeyValuePair<string, string> multiMappingProperty in roParser.MultiMappingProperties)
                        {
                            ParseAndCheckPath(multiMappingProperty.Key, queryOpt);
                        }
                        // The options are complete only after both loops, which is why NonBuffered
                        // is set and the projection loaded after them.
                        queryOpt.ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered;
                        // The projection is loaded by the root work item's id through the parser's
                        // type projection, which ParseAndCheckPath may have extended with new
                        // components.
                        CreatableObject = sdkService.MG.EntityObjects.GetEMOPByEMOId(giWorkItem.Id, roParser.TypeProjection, queryOpt);
                    }

                    // On update, new answers are appended to the UserInputs document already
                    // stored on the object. On create, a new root is used.
                    XElement xUserInputs;
                    if (IsUpdate)
                    {
                        //parse existing user input
                        var propUserInput = CreatableObject.Object[null, "UserInput"];
                        //parse
                        if (string.IsNullOrEmpty((string)propUserInput.Value))
                        {
                            // An empty or missing stored UserInput becomes a fresh root instead of
                            // reaching XDocument.Parse, which would throw on empty text.
                            xUserInputs = new XElement(XName.Get("UserInputs"));
                        }
                        else
                        {
                            // Non-empty stored text must be well-formed XML; a parse failure ends
                            // the submission before anything is committed.
                            XDocument xDoc = XDocument.Parse((string)propUserInput.Value);
                            xUserInputs = xDoc.Root;
                        }
                    }
                    else
                    {
                        xUserInputs = new XElement(XName.Get("UserInputs"));
                    }

                    //add affected user
                    if (!IsUpdate)
                    {
                        // Only new objects get an affected and created-by user. This is also the
                        // only call that can set userExistInCMDB.
                        SetAffectedAndCreatedbyUser(ActiveDirectoryHelper.DomainUserNamePair);
                    }
                    //set all values
                    SetValues(formData, xUserInputs);
                    // Display name, computer and client IP are applied only to new objects, after
                    // SetValues, so Title and Id already carry their values. Example: Id "X1" with
                    // Title "Printer" gives "X1 - Printer".
                    if (!IsUpdate)
                    {
                        // Either link in this chain may be null; the address is then null and is
                        // passed on as such.
                        string clientIP = httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString();
                        CreatableObject.Object[null, "DisplayName"].Value = string.Format("{0} - {1}", CreatableObject.Object[null, "Id"].Value, CreatableObject.Object[null, "Title"].Value);

                        //check if users endsystem should be added to cis and compuerid exists in form
                        if (portalSettings.EndUserPortalSettings.AddUsersComputerToAffectedCIs && formData.ContainsKey("_obsalin_computername"))
                        {
                            var affectedComputer = formData["_obsalin_computername"];
                            // Only the first posted computer name is used. An empty name still
                            // goes to AddAffectedComputer, which then falls back to a lookup by
                            // IP.
                            if (affectedComputer.Count > 0)
                            {
                                AddAffectedComputer(affectedComputer[0], clientIP);
                            }
                        }
                        // When a property name for the IP is configured, an empty property
                        // receives the address. A non-empty one gets the address appended after a
                        // blank line. Example: existing "A" becomes "A\r\n\r\n" followed by the
                        // IP.
                        if (!string.IsNullOrEmpty(portalSettings.EndUserPortalSettings.ClassPropertyForIP))
                        {
                            //add client ip
                            try
                            {
                                if (string.IsNullOrEmpty((string)CreatableObject.Object[null, portalSettings.EndUserPortalSettings.ClassPropertyForIP].Value))
                                {
                                    CreatableObject.Object[null, portalSettings.EndUserPortalSettings.ClassPropertyForIP].Value = clientIP;
                                }
                                else
                                {
                                    var simpleObj = CreatableObject.Object[null, portalSettings.EndUserPortalSettings.ClassPropertyForIP];
                                    simpleObj.Value = simpleObj.Value + "\r\n\r\n" + clientIP;
                                }
                            }
                            catch (Exception ex)
                            {
                                tracer.WriteTrace(LogTraceLevel.Error, "Unable to save IP to property {0}: {1}", portalSettings.EndUserPortalSettings.ClassPropertyForIP, ex.Message);
                                // A failure, such as an unknown property name, is logged and
                                // rethrown with the original as inner exception, so nothing is
                                // committed.
                                throw new Exception($"Unable to save IP", ex);
                            }
                        }
                    }

                    // The UserInputs document is serialized into the object only after SetValues
                    // has appended every answer.
                    var propUi = CreatableObject.Object[null, "UserInput"];
                    propUi.Value = xUserInputs.ToString(SaveOptions.None);
                    // Inside RunImpersonated, the current Windows identity is the impersonated
                    // one, so its Name is what gets written into the description prefix.
                    using (var contextIdentity = WindowsIdentity.GetCurrent())
                    {
                        // The prefix records who committed the object when no CMDB user could be
                        // linked as affected user. It is never added on update.
                        if (IsUserExistInCMDB == false && !IsUpdate)
                        {
                            propUi = CreatableObject.Object[null, "Description"];
                            propUi.Value = sdkService.GlobalLocalizer["ObjectCommitedBy"] + contextIdentity.Name + Environment.NewLine + propUi.Value;
                        }
                    }

                    // A single commit writes the object together with every relationship and child
                    // component added above.
                    CreatableObject.Commit();

                    // Marking the activity completed is a second, separate commit that happens
                    // only after the work item commit succeeded.
                    if (IsUpdate)
                    {
                        //update state of activity
                        UpdateGatheringInfoActivtiyState();
                    }

                    //Remove files (only in normal operations)
                    foreach (Guid fileId in filesToRemove)
                    {
                        // Uploads are deleted only after a successful commit. If Commit throws,
                        // this loop is never reached and the files stay on disk.
                        sdkService.RemoveUploadedFile(fileId);
                    }
                });

                // Recording the offering as recently used happens only for new objects and outside
                // impersonation. Any failure is only traced, so the submission still succeeds.
                if (!IsUpdate)
                {
                    try
                    {
                        //try to set recent offering
                        ServiceCatalogHelper catalogHelper = new ServiceCatalogHelper(httpContextAccessor);
                        catalogHelper.SetRecentRequestOffering(roParser.EmoRO.Id);
                    }
                    catch (Exception ex)
                    {
                        tracer.WriteExceptionTrace(ex, "Unable to create recent offering: " + ex.Message);
                        //dont create any exception for user
                    }
                }

                // Header and message are chosen by IsUpdate. The message format receives the work
                // item's Id string as {0} and its internal Guid as {1}.
                RequestResultModel result = new RequestResultModel()
                {
                    Id = (string)CreatableObject.Object[null, "Id"].Value,
                    InternalId = CreatableObject.Object.Id,
                    IsUpdate = IsUpdate,
                    MessageHeader = IsUpdate ? sdkService.GlobalLocalizer["EndUserRequestUpdatedMessageHeader"] : sdkService.GlobalLocalizer["EndUserRequestCreatedMessageHeader"],
                    Message = string.Format(IsUpdate ? sdkService.GlobalLocalizer["EndUserRequestUpdatedMessage"] : sdkService.GlobalLocalizer["EndUserRequestCreatedMessage"], CreatableObject.Object[null, "Id"].Value, CreatableObject.Object.Id)
                };

                return result;
            }
        }

        /// <summary>
        /// Result of CreateObjectFromForm: the work item's Id property, its object Guid, whether it
        /// was an update, and the localized header and message for that case.
        /// </summary>
        public class RequestResultModel
        {
            public string Id { get; set; }
            public Guid InternalId { get; set; }
            public string MessageHeader { get; set; }
            public string Message { get; set; }
            public bool IsUpdate { get; set; }
        }

        /// <summary>
        /// Reconnects the parser's offering object to the current management group and then adds it
        /// as the target of the work-item-relates-to-request-offering relationship on the new
        /// projection.
        /// </summary>
        private void SetRelatedRO()
        {
            //force reconnect
            roParser.EmoRO.Reconnect(sdkService.MG);

            ManagementPackRelationship relWIRelatesToRo = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItemRelatesToRequestOffering];
            CreatableObject.Add(roParser.EmoRO, relWIRelatesToRo.Target);
        }

        /// <summary>
        /// Looks up the domain user by domain and account name. If the user is found, it adds that
        /// user as both affected user and created-by user and sets userExistInCMDB. If not, only a
        /// warning is traced and the flag stays false.
        /// </summary>
        public void SetAffectedAndCreatedbyUser(string userDomainAndName)
        {
            using (Tracer tracer = new Tracer())
            {
                ManagementPackRelationship relWIAffectedUser = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItemAffectedUser];
                ManagementPackRelationship relWICreatedByUser = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItemCreatedByUser];

                EnterpriseManagementObject emoUserAff = null;

                //load user from CMDB
                ManagementPackClass userClass = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Domain_User];
                // The input must be "DOMAIN\name". Without a backslash, userParts[1] throws
                // IndexOutOfRangeException.
                string[] userParts = userDomainAndName.Split(new char[] { '\\' });
                EnterpriseManagementObjectCriteria criteria = new EnterpriseManagementObjectCriteria(string.Format(Constants.CriteriaGetUserByDomainAndUserName, userParts[0], userParts[1]), userClass, sdkService.MG);
                // Only the first matching user is used when the criteria returns several.
                emoUserAff = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(criteria, ObjectQueryOptions.Default).FirstOrDefault();
                if (emoUserAff == null)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "User '{0}\\{1}' not found in CMDB", userParts[0], userParts[1]);
                }

                if (emoUserAff != null)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Set user '{0}' as created by and affected user", emoUserAff.DisplayName);
                    CreatableObject.Add(emoUserAff, relWIAffectedUser.Target);
                    CreatableObject.Add(emoUserAff, relWICreatedByUser.Target);
                    userExistInCMDB = true;
                }
            }
        }

        /// <summary>
        /// Reads the on-behalf-of answer from "f_" followed by that question's id in "N" format. If
        /// the field is absent it returns and the affected user set earlier stays. If present, the
        /// selected objects are related through the question's targets like any instance-picker
        /// answer.
        /// </summary>
        private void SetOnBehalfOfValue(IFormCollection formData)
        {
            //get question
            string questionIdString = "f_" + OnBehalfOfQuestionModel.GetOnBehalfOfQuestion(env).Id.ToString("N");
            if (!formData.ContainsKey(questionIdString))
            {
                return;
            }
            // The explicit StringValues-to-string[] conversion hands every posted value to
            // AddObjectsToObject. Each value is a JSON answer string.
            AddObjectsToObject(OnBehalfOfQuestionModel.GetOnBehalfOfQuestion(env), (string[])formData[questionIdString]);
        }

        /// <summary>
        /// Fills each multimapping path with a string built from a pattern whose tokens are
        /// question positions in ListQuestions, not ordinals. Example: "{0} / {2}" with question 0
        /// answered "PC01" and question 2 left empty yields "PC01 / ". Tokens for empty answers are
        /// removed rather than left in place. SetValues calls this last, so these strings overwrite
        /// values written earlier on the same paths.
        /// </summary>
        private void SetMultimappingValues(IFormCollection formData)
        {
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "Try to add multimapping property for '{0}' properties", roParser.MultiMappingProperties.Count);
                // Matches "{" then an optional minus and digits then "}". The captured number is
                // the list index of the question whose answer replaces the token.
                Regex tokenRegex = new Regex(@"{(-?\d+)}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                foreach(KeyValuePair<string, string> kvp in roParser.MultiMappingProperties)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Adding multymapping for '{0}'", kvp);
                    string curVal = kvp.Value;
                    MatchCollection matches = tokenRegex.Matches(curVal);
                    foreach (Match match in matches)
                    {
                        // The starting value is replaced whenever TryParse succeeds. A digit run
                        // too large for int fails TryParse, is only traced below, and leaves the
                        // token text in the result.
                        int questionIndex = Int32.MaxValue;
                        string indexVal = "";
                        
                        if (int.TryParse(match.Groups[1].Value, out questionIndex))
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "\tmultymapping index: {0}", questionIndex);
                            // An index equal to or above the question count throws
                            // ArgumentException, which aborts the whole submission.
                            if (questionIndex >= roParser.ListQuestions.Count)
                            {
                                throw new ArgumentException(String.Format("The question's index {0} is out of range. Total number questions is {1}", questionIndex, roParser.ListQuestions.Count), "index");
                            }
                            //get question and value
                            ROQuestion question = roParser.ListQuestions[questionIndex];
                            //get value
                            var values = formData[question.FormId];
                            // An unanswered question leaves indexVal empty, so Replace removes the
                            // token.
                            if (!StringValues.IsNullOrEmpty(values))
                            {
                                switch (question.ControlType)
                                {
                                    // Attachments contribute nothing to the composed string.
                                    case "System.SupportingItem.PortalControl.FileAttachment":
                                        break;
                                    case "System.SupportingItem.PortalControl.String":
                                    case "System.SupportingItem.PortalControl.Integer":
                                    case "System.SupportingItem.PortalControl.Double":
                                    case "System.SupportingItem.PortalControl.InlineList":
                                    case "System.SupportingItem.PortalControl.Boolean":
                                        indexVal = values[0];
                                        break;
                                    case "System.SupportingItem.PortalControl.DateTime":
                                        // When the setting is on, the date is parsed as client
                                        // local time and labelled with the client's offset.
                                        // Otherwise it is converted to UTC and optionally shifted
                                        // into the configured time zone for the label.
                                        if (!string.IsNullOrEmpty(values[0])) //check for an empty field. If  empty then create no string value, to avoid an exception
                                        {
                                            //client time => utc -> timezone2
                                            DateTime timeParsed = DateTime.MinValue;
                                            string usedTimeZone = "UTC";
                                            if (portalSettings.EndUserPortalSettings.UseClientTimeForStringValues)
                                            {
                                                timeParsed = sdkService.DateFromClient(values[0]);
                                                if (sdkService.CacheHelper.UserTimeZoneOffset != 0)
                                                {
                                                    // The stored offset is negated before formatting.
                                                    // Example: an offset of -120 becomes +2 hours, and
                                                    // the label reads "UTC+02:00".
                                                    var convTz = TimeSpan.FromMinutes(sdkService.CacheHelper.UserTimeZoneOffset * -1);
                                                    string hours = convTz.ToString(@"hh\:mm");
                                                    usedTimeZone = "UTC" + (sdkService.CacheHelper.UserTimeZoneOffset < 0 ? "+" : "") + hours;
                                                }
                                            }
                                            else
                                            {
                                                //utc
                                                DateTime timeParsedUTCold = sdkService.DateFromClientToUTC(values[0]);
                                                // The UTC result is rebuilt with DateTimeKind.Utc so
                                                // that TimeZoneInfo.ConvertTime treats it as UTC and
                                                // not as local time.
                                                timeParsed = new DateTime(timeParsedUTCold.Ticks, DateTimeKind.Utc);

                                                //convert to tz
                                                try
                                                {
                                                    // With no zone configured, the value stays UTC and
                                                    // the label stays "UTC".
                                                    if (!String.IsNullOrEmpty(portalSettings.EndUserPortalSettings.TimeZoneForStringValues))
                                                    {
                                                        TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(portalSettings.EndUserPortalSettings.TimeZoneForStringValues);
                                                        timeParsed = TimeZoneInfo.ConvertTime(timeParsed, tz);
                                                        usedTimeZone = tz.DisplayName;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // An unknown zone id is only logged; the value and
                                                    // label then stay as UTC.
                                                    tracer.WriteTrace(LogTraceLevel.Error, "Unable to convert time zone '{0}': {1}", portalSettings.EndUserPortalSettings.TimeZoneForStringValues, ex.Message);
                                                }
                                            }
                                            //if the timepicker functionality is checked then the date and the time should exist. Otherwise, only the date as string
                                            if (question.Configuration is DateFieldConfiguration && (question.Configuration as DateFieldConfiguration).ShowTimePicker)
                                            {
                                                // The full date and time are written only when the
                                                // question shows a time picker. Otherwise only the
                                                // short date is written, and both forms use the
                                                // current culture followed by the zone label in
                                                // parentheses.
                                                indexVal = timeParsed + " (" + usedTimeZone + ")";
                                            }
                                            else
                                            {
                                                indexVal = timeParsed.ToShortDateString() + " (" + usedTimeZone + ")";
                                            }
                                        }
                                        break;
                                    case "System.SupportingItem.PortalControl.InstancePicker":
                                        tracer.WriteTrace(LogTraceLevel.Debug, "instancePicker value: {0}", values[0]);
                                        //load answers
                                        AnswerInfo ansInfo = ParseInstancePickerAnswerObjects(values[0]);
                                        // A null or empty answer set leaves the token empty.
                                        if (ansInfo == null || ansInfo.answers.Length == 0)
                                        {
                                            break;
                                        }
                                        //try to detect, target column
                                        //load question config
                                        if(question.Configuration is InsancePickerFieldConfiguration && (question.Configuration as InsancePickerFieldConfiguration).Columns.Count > 0)
                                        {
                                            tracer.WriteTrace(LogTraceLevel.Debug, "first column type: {0}", (question.Configuration as InsancePickerFieldConfiguration).Columns[0].PropertyType);
                                            //skip binary columns
                                            var questionColumn = (question.Configuration as InsancePickerFieldConfiguration).Columns.Where(col => col.PropertyType != "binary").FirstOrDefault();
                                            string questionColumnName = questionColumn?.PropertyName;

                                            tracer.WriteTrace(LogTraceLevel.Debug, "Column for multimapping: {0}", questionColumnName);
                                            //try to get column
                                            List<string> valuesToSave = new List<string>();
                                            foreach (Dictionary<string, string> row in ansInfo.answers)
                                            {
                                                // A row lacking that column falls back to its
                                                // DisplayName. A row with neither throws and stops
                                                // the submission.
                                                if (row.ContainsKey(questionColumnName))
                                                {
                                                    //add value to save to list
                                                    valuesToSave.Add(row[questionColumnName]);
                                                }
                                                else
                                                {
                                                    //write warning and try to load display name
                                                    tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find column {0} in answer {1}, fallback to DisplayName", questionColumnName, values[0]);
                                                    if (row.ContainsKey("DisplayName"))
                                                    {
                                                        valuesToSave.Add(row["DisplayName"]);
                                                    }
                                                    else
                                                    {
                                                        throw new Exception(string.Format("Unable to set multimapping for answer {0}, column {1} or DisplayName", values[0], questionColumnName));
                                                    }
                                                }
                                            }
                                            // Values from several selected rows are joined with ";
                                            // ". Example: rows "A" and "B" give "A; B".
                                            indexVal = string.Join("; ", valuesToSave.ToArray());
                                        }
                                        break;
                                    case "System.SupportingItem.PortalControl.List":
                                        if (!string.IsNullOrEmpty(values[0])) //check for an empty field. If  empty then create no string value, to avoid an exception
                                        { 
                                            // The posted value is the enumeration's Guid; the text
                                            // put into the string is its display name. A value
                                            // that is not a Guid makes new Guid throw.
                                            var mpEnum = sdkService.EmgCache.MPCache.EnumerationCache[new Guid(values[0])];
                                            indexVal = mpEnum.DisplayName;
                                        }
                                        break;
                                    default:
                                        indexVal = values[0];
                                        break;
                                }
                            }
                            //replace value in curValue
                            curVal = curVal.Replace(match.Value, indexVal);
                        }
                        else
                        {
                            // A token whose number fails to parse is left in the string unchanged.
                            tracer.WriteTrace(LogTraceLevel.Warn, "Unable to parse value for token {0}", match.Value);
                        }
                    }
                    // The dictionary key is the target path and the composed string is the value
                    // written there.
                    SetValueByPath(kvp.Key, curVal); //path as key to properly formatted string with tokens replaced by values
                }
            }
        }

        /// <summary>
        /// Set values from POST form data to the object
        /// </summary>
        /// <param name="formData">form data</param>
        /// <param name="xUserInputs">XML elements with user inputs</param>
        public void SetValues(IFormCollection formData, XElement xUserInputs)
        {
            // Walks every question in list order. Questions with an empty Id receive the current
            // domain user name. Each other question is recorded in UserInputs and, unless it sits
            // inside a repeating table, written to its target properties or relationships
            // according to its control type. After the loop come the on-behalf-of answer and then
            // the multimapping strings. In that order the multimapping strings are written last
            // and win on shared paths.
            using (Tracer tracer = new Tracer())
            {
                foreach (ROQuestion curQuestion in roParser.ListQuestions)
                {
                    // Questions with an empty Id carry no form field. Their targets always receive
                    // the "DOMAIN\name" of the current user.
                    if (curQuestion.Id == Guid.Empty)
                    {
                        SetValuesToObject(curQuestion, ActiveDirectoryHelper.DomainUserNamePair);
                    }
                    else
                    {
                        //skip question with Instance Picker, QR and Display Only for repeated tables. If we do not skip, then we get an empty answer.
                        if (curQuestion.ControlTypeEnum == Shared.ServiceCatalog.RequestOfferingModel.ROControlType.InsancePickerField && curQuestion.Configuration != null && curQuestion.Configuration is InsancePickerFieldConfiguration && curQuestion.DisplayOnly && !(curQuestion.Configuration as InsancePickerFieldConfiguration).IsAddToUserInputAndRelationships)
                        {
                            // Display-only instance pickers that are not configured to be added to
                            // user input and relationships are skipped entirely, so they neither
                            // write an empty answer nor touch relationships.
                            continue;
                        }
                        StringValues value;
                        // hasValue reports whether the form held a field for this question.
                        var hasValue = formData.TryGetFormValues(curQuestion, out value);
                        // When hidden questions are not to be recorded, a question with no posted
                        // field is skipped. When they are, it continues with an empty value, so
                        // UserInputs still gets an element with an empty answer.
                        if (!portalSettings.EndUserPortalSettings.AddHiddenQuestionToUserInput && !hasValue)
                        {
                            continue;
                        }

                        try
                        {
                            // For attachments, every file saved for the question is attached to
                            // the new object and its id queued in filesToRemove. The uploads are
                            // deleted only after the commit.
                            if (curQuestion.ControlTypeEnum == ROControlType.AttachmentField)
                            {
                                //try to get
                                Dictionary<Guid, string> savedAttachments = formData.GetAttachmentsData(curQuestion);
                                foreach (Guid fileId in savedAttachments.Keys)
                                {
                                    filesToRemove.Add(fileId);
                                    sdkService.AddAttachemntToObject(fileId, savedAttachments[fileId], CreatableObject);
                                }
                                // Both branches record the answer, so attachment questions also
                                // appear in UserInputs, as file names.
                                AppendUserInput(curQuestion, value, xUserInputs);
                            }
                            else
                            {
                                AppendUserInput(curQuestion, value, xUserInputs);
                            }

                            // Answers inside repeating tables are only recorded in UserInputs and
                            // are not mapped to properties, except instance pickers, which still
                            // create relationships.
                            if (curQuestion.IsInsideRepeatingTable && curQuestion.ControlTypeEnum != Shared.ServiceCatalog.RequestOfferingModel.ROControlType.InsancePickerField)
                            {
                                tracer.WriteTrace(LogTraceLevel.Info, "Skip question '{0}' ({1}) because it's inside of repeating table", curQuestion.RepeatingTableTitle, curQuestion.Ordinal);
                                continue;
                            }

                            // An empty value skips the mapping switch; nothing is cleared on the
                            // object.
                            if (!StringValues.IsNullOrEmpty(value))
                            {
                                switch (curQuestion.ControlType)
                                {
                                    case "System.SupportingItem.PortalControl.FileAttachment":
                                        //handled above
                                        break;
                                    case "System.SupportingItem.PortalControl.String":
                                    case "System.SupportingItem.PortalControl.Integer":
                                    case "System.SupportingItem.PortalControl.Boolean":
                                    {
                                        // Inside the switch, continue moves on to the next
                                        // question. An empty first value therefore writes nothing
                                        // for String, Integer and Boolean questions.
                                        if (string.IsNullOrEmpty(value[0]))
                                        {
                                            continue;
                                        }
                                        SetValuesToObject(curQuestion, value[0]);
                                        break;
                                    }
                                    case "System.SupportingItem.PortalControl.InlineList":
                                    {
                                        if (string.IsNullOrEmpty(value[0]))
                                        {
                                            continue;
                                        }
                                        // Inline-list values are HTML-decoded before they are
                                        // stored, so entity-encoded text arrives as plain
                                        // characters.
                                        SetValuesToObject(curQuestion, System.Web.HttpUtility.HtmlDecode(value[0]));
                                        break;
                                    }
                                    case "System.SupportingItem.PortalControl.Double":
                                    {
                                        if (String.IsNullOrEmpty(value[0]))
                                            continue;
                                        // The number is parsed with the user's culture. Example:
                                        // under a culture that uses a decimal comma, "1,5" becomes
                                        // 1.5. Text that does not parse throws, and the catch
                                        // below wraps it.
                                        SetValuesToObject(curQuestion, Double.Parse(value[0], sdkService.UserCulture));
                                        break;
                                    }
                                    case "System.SupportingItem.PortalControl.DateTime":
                                    {
                                        if (String.IsNullOrEmpty(value[0]))
                                            continue;
                                        // Date answers are stored as UTC, converted from the
                                        // client's time.
                                        SetValuesToObject(curQuestion, sdkService.DateFromClientToUTC(value[0]));
                                        break;
                                    }
                                    // Every posted value of the picker is parsed as JSON and
                                    // related to the object through the question's relationship
                                    // targets.
                                    case "System.SupportingItem.PortalControl.InstancePicker":
                                    {
                                        //process
                                        AddObjectsToObject(curQuestion, (string[])value);
                                        break;
                                    }
                                    case "System.SupportingItem.PortalControl.List":
                                    {
                                        if (string.IsNullOrEmpty(value[0]))
                                        {
                                            continue;
                                        }
                                        // The posted Guid is resolved to its enumeration.
                                        // SetValueByType then stores the display name for string
                                        // properties and the enumeration itself for any other
                                        // property type.
                                        var selEnumVal = sdkService.EmgCache.MPCache.EnumerationCache[new Guid(value[0])];
                                        SetValuesToObject(curQuestion, selEnumVal);
                                        break;
                                    }
                                    case "obsaLin.ITSMPortal.PortalControl.ExternalQuery":
                                    {
                                        // Only the first posted value of an external query is
                                        // mapped.
                                        SetValuesToObjectFromQuery(curQuestion, value[0]);
                                        break;
                                    }
                                    default:
                                    {
                                        if (!string.IsNullOrEmpty(value[0]))
                                        {
                                            SetValuesToObject(curQuestion, value[0]);
                                        }
                                        break;
                                    }
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // Any failure is rethrown with the question prompt and its first
                            // value, or "{empty array}", with the original as inner exception. The
                            // submission then ends without a commit.
                            throw new Exception(string.Format("Unable to set value for question '{0}', value: '{1}'", curQuestion.Prompt, StringValues.IsNullOrEmpty(value) ? "{empty array}" : value[0]), ex);
                        }
                    }
                }
                //after all read behalf of values and post process
                SetOnBehalfOfValue(formData);
                // Runs after every answer and the on-behalf-of relationships are in place.
                SetMultimappingValues(formData);
            }
        }

        /// <summary>
        /// For multi-select external queries, the raw posted text goes to every target. Otherwise
        /// only the first selected row is used: each target's key is the property path and its
        /// value is the output column read from that row. Targets whose column is missing from the
        /// row are skipped without error.
        /// </summary>
        private void SetValuesToObjectFromQuery(ROQuestion curQuestion, string value)
        {
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "Set values '{0}' if type '{1}' for question {2}", value, (value == null ? "null" : value.GetType().FullName), curQuestion.Prompt);

                // Assumes the question carries an external-query configuration.
                ExternalQueryFieldConfiguration queryConfig = curQuestion.Configuration as ExternalQueryFieldConfiguration;
                //if multiple then add def value and return
                if (queryConfig.IsMultiSelectAllowed)
                {
                    SetValuesToObject(curQuestion, value);
                    return;
                }

                // An unparseable or empty answer writes nothing for this question.
                AnswerInfo ansInfo = ParseInstancePickerAnswerObjects(value);

                if (ansInfo == null || ansInfo.answers.Length == 0)
                {
                    return;
                }

                Dictionary<string, string> ans = ansInfo.answers[0];

                foreach (KeyValuePair<string, string> kvp in curQuestion.Targets)
                {
                    try
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "\tPair Key (Path): {0}", kvp.Key);
                        tracer.WriteTrace(LogTraceLevel.Debug, "\tPair Value (OutputName): {0}", kvp.Value);

                        if (ans.ContainsKey(kvp.Value))
                        {
                            SetValueByPath(kvp.Key, ans[kvp.Value]);
                        }
                    }
                    catch (Exception ex)
                    {
                        tracer.WriteTrace(LogTraceLevel.Error, "\tUnable to set property for question {0} and target {1} with output {2}", curQuestion.Prompt, kvp.Key, kvp.Value);
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Writes one value to every target path of the question. The dictionary values are ignored
        /// here. The first failing path is traced with its key and the exception rethrown.
        /// </summary>
        private void SetValuesToObject(ROQuestion curQuestion, object value)
        {
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "Set values '{0}' if type '{1}' for question {2}", value, (value == null ? "null" : value.GetType().FullName), curQuestion.Prompt);

                foreach(KeyValuePair<string, string> kvp in curQuestion.Targets)
                {
                    try
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "\tPair Key (Path): {0}", kvp.Key);
                        SetValueByPath(kvp.Key, value);
                    }
                    catch (Exception ex)
                    {
                        tracer.WriteTrace(LogTraceLevel.Error, "\tUnable to set property for question {0} and target {1}", curQuestion.Prompt, kvp.Key);
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// A path is split on the two-character separator "'/". A single part names a property of
        /// the root object. Otherwise the earlier parts select a child component through the
        /// parser, with its create flag set to true, and the last part names the property on that
        /// child. Example: "X'/Y" yields ["X","Y"], and Y is set on the component found for X.
        /// </summary>
        private void SetValueByPath(string path, object value)
        {
            using (Tracer tracer = new Tracer())
            {
                // RemoveEmptyEntries discards empty pieces such as one produced by a trailing
                // separator.
                string[] paths = path.Split(new string[] { "'/" }, StringSplitOptions.RemoveEmptyEntries);
                if (paths.Length == 1)
                {
                    //use root property
                    SetValueByType(CreatableObject.Object, paths[0], value);
                }
                else
                {
                    var objCurActivity = roParser.FindChildActivtiy(CreatableObject, paths, true);
                    if (objCurActivity == null)
                    {
                        tracer.WriteTrace(LogTraceLevel.Error, "Activity not found in type projection {0} for paths {1}", CreatableObject.Object, paths);
                        // A path that resolves to no component throws ArgumentNullException, which
                        // aborts the submission.
                        throw new ArgumentNullException("objCurActivity", "The activity not found");
                    }

                    // The last part is the property name; the earlier parts only locate the
                    // component.
                    SetValueByType(objCurActivity.Object, paths.Last(), value);
                }
            }
        }

        /// <summary>
        /// A null value clears the property. String and richtext properties receive text, using the
        /// display name for an enumeration and ToString for anything else. Every other property
        /// type receives the object unchanged. Example: a List answer stored into a string property
        /// becomes the enumeration's display name; stored into an enumeration property it stays the
        /// enumeration.
        /// </summary>
        private void SetValueByType(EnterpriseManagementObject emo, string propertyName, object value)
        {
            EnterpriseManagementSimpleObject emso = emo[null, propertyName];
            if (value == null)
            {
                emso.Value = null;
                return;
            }

            //generic processing:
            string valueStringified = "";

            // Stringification is computed for every value but used only by the string and richtext
            // branch.
            if (value is ManagementPackEnumeration)
            {
                valueStringified = ((ManagementPackEnumeration)value).DisplayName;
            }
            else
            {
                valueStringified = value.ToString();
            }

            //check allowed property type
            switch (emso.Type.Type)
            {
                // Both text types share one assignment.
                case ManagementPackEntityPropertyTypes.@string:
                case ManagementPackEntityPropertyTypes.richtext:
                {
                    emso.Value = valueStringified;
                }
                break;
                default:
                {
                    // Other property types receive the object unchanged, so it must already fit
                    // the property type, for example a double for a decimal or a DateTime for a
                    // date.
                    emso.Value = value;
                }
                break;
            }
        }

        /// <summary>
        /// The cast to object is required. Without it this call would bind to this same string
        /// overload and recurse without end.
        /// </summary>
        public void SetValuesToObject(ROQuestion curQuestion, string value)
        {
            this.SetValuesToObject(curQuestion, (object)value);
        }

        /// <summary>
        /// Forwards the enumeration through the object-typed overload so SetValueByType sees its
        /// runtime type.
        /// </summary>
        public void SetValuesToObject(EnterpriseManagementObjectProjection objectProjection, ROQuestion curQuestion, ManagementPackEnumeration value)
        {
            this.SetValuesToObject(curQuestion, (object)value);
        }

        /// <summary>
        /// Parses every posted JSON string into rows, and returns when none has rows. Each target's
        /// value is a relationship Guid and its key is a component path, where an empty key means
        /// the root object. Every selected row, identified by its "$Id$", is loaded and related
        /// through that relationship's target endpoint.
        /// </summary>
        public void AddObjectsToObject(ROQuestion curQuestion, string[] jsonValues)
        {
            List<Dictionary<string, string>> databaseRows = new List<Dictionary<string, string>>();

            InsancePickerFieldConfiguration qrConfig = curQuestion.Configuration as InsancePickerFieldConfiguration;

            if (qrConfig == null)
            {
                throw new ArgumentNullException("qrConfig", "Configuration for QR doesn't exist");
            }

            // A value whose JSON yields null adds no rows and does not stop the others.
            foreach (string jsonValue in jsonValues)
            {
                AnswerInfo ansInfo = ParseInstancePickerAnswerObjects(jsonValue);
                if (ansInfo != null)
                {
                    databaseRows.AddRange(ansInfo.answers);
                }
            }

            if (databaseRows.Count <= 0)
            {
                return;
            }

            //check targets
            foreach (KeyValuePair<string, string> kvp in curQuestion.Targets)
            {
                // The target value must be the Guid of a relationship present in the relationship
                // cache.
                ManagementPackRelationship rel = sdkService.EmgCache.MPCache.RelationshipCache[new Guid(kvp.Value)];

                // An empty path relates the selected objects directly to the root object being
                // created.
                if (string.IsNullOrEmpty(kvp.Key))
                {
                    //use default WO
                    //get id
                    foreach (Dictionary<string, string> row in databaseRows)
                    {
                        // "$Id$" must hold the selected object's Guid; a row without it makes the
                        // indexer throw.
                        string curId = row["$Id$"];
                        EnterpriseManagementObject emoVal = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(new Guid(curId), ObjectQueryOptions.Default);
                        //special handling for config items
                        if (qrConfig.AddSelectedItemsAsRelatedItems && rel.Id == Constants.Rel_System_WorkItemRelatesToConfigItem && emoVal.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem]))
                        {
                            // When the configuration asks for selected items to be related and a
                            // selected object is a work item, the config-item relationship is
                            // replaced by the work-item-relates-to-work-item relationship. The
                            // replacement stays in rel for the rows that follow under this target.
                            rel = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItemRelatesToWorkItem];
                        }

                        //there have been issues if the relationships already existing (mostly by duplication), so just remove them first
                        if (rel.Target.MaxCardinality == 1 && CreatableObject[rel.Target].Count > 0)
                        {
                            // For a single-cardinality target, an existing related object is
                            // removed first, so the add below does not produce a second
                            // relationship. Each row therefore replaces the previous one, and only
                            // the last selected row remains.
                            CreatableObject[rel.Target][0].Remove();
                        }

                        CreatableObject.Add(emoVal, rel.Target);
                    }
                }
                else
                {
                    // Non-empty paths locate the child component with the create flag false; a
                    // missing component throws ArgumentNullException.
                    IComposableProjection objCurActivity = roParser.FindChildActivtiy(CreatableObject, kvp.Key.Split(new string[] { "'/" }, StringSplitOptions.RemoveEmptyEntries), false);
                    if (objCurActivity == null)
                    {
                        throw new ArgumentNullException("objCurActivity", "The activity not found");
                    }
                    // Selecting reviewers for a review activity through the has-reviewer
                    // relationship needs a reviewer object between the activity and the user, so
                    // that case is detected once per target.
                    bool isReviewActivity = rel.Id == Constants.Rel_System_ReviewActivityHasReviewer && objCurActivity.Object.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem_Activity_ReviewActivity]);
                    foreach (Dictionary<string, string> row in databaseRows)
                    {
                        string curId = row["$Id$"];
                        EnterpriseManagementObject emoVal = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(new Guid(curId), ObjectQueryOptions.Default);
                        //if rel = ReviewActivityjoinReview target = review, then we create cpjojection ourself as user has forbidden to create reviwers
                        if (!isReviewActivity)
                        {
                            // Every other relationship relates the selected object to the child
                            // component directly.
                            objCurActivity.Add(emoVal, rel.Target);
                        }
                        else
                        {
                            //special handling for config items
                            if (qrConfig.AddSelectedItemsAsRelatedItems && rel.Id == Constants.Rel_System_WorkItemRelatesToConfigItem && emoVal.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_WorkItem]))
                            {
                                rel = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_WorkItemRelatesToWorkItem];
                            }

                            // A new reviewer object is created for each selected user. Its
                            // decision is set to not yet voted and it is linked to that user; the
                            // reviewer projection is then added to the activity.
                            EnterpriseManagementObject emoReviewer = new CreatableEnterpriseManagementObject(sdkService.MG, sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Reviewer]);
                            emoReviewer[null, "Decision"].Value = sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_DecisionEnum_NotYetVoted];
                            EnterpriseManagementObjectProjection pr = new EnterpriseManagementObjectProjection(emoReviewer);
                            pr.Add(emoVal, sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_ReviewerIsUser].Target);
                            objCurActivity.Add(pr, rel.Target);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records one answer in the UserInputs document. A plain question adds one UserInput
        /// element. A repeating-table question adds one element per row to the single element kept
        /// for its table, which holds the row elements as XML text in its Answer attribute.
        /// Questions flagged IsNoUserInput add nothing, although a table element is still created
        /// for them.
        /// </summary>
        public void AppendUserInput(ROQuestion curQuestion, StringValues value, XElement xUserInputs)
        {
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "Add UserInput for question '{0}' ({1}) of '{2}' type", curQuestion.Prompt, curQuestion.Ordinal, curQuestion.ControlType);
                // Decides for both the plain and the table branch whether any answer element is
                // written.
                bool addInput = !curQuestion.IsNoUserInput;
                if (curQuestion.IsInsideRepeatingTable)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "This question is part of repeating table");
                    XElement xIns = null;
                    tracer.WriteTrace(LogTraceLevel.Debug, "Try to find existing element for table '{0}' ({1})", curQuestion.RepeatingTableTitle, curQuestion.RepeatingTableId);
                    // A table's element is found by its RepeatingTableId attribute. New table
                    // elements store the question's Ordinal there, so the question's
                    // RepeatingTableId must equal that Ordinal for later column questions to merge
                    // into the same element.
                    XElement xExisting = xUserInputs.Elements(XName.Get("UserInput")).Where(el => el.HasAttributes && el.Attribute(XName.Get("RepeatingTableId")) != null && el.Attribute(XName.Get("RepeatingTableId")).Value == curQuestion.RepeatingTableId.ToString()).FirstOrDefault();
                    if (xExisting != null)
                    {
                        //parse existing value
                        string existingDef = xExisting.Attribute(XName.Get("Answer")).Value;
                        try
                        {
                            // The stored table text must be well-formed XML; otherwise the error
                            // is traced with the text and rethrown.
                            xIns = XElement.Parse(existingDef);
                        }
                        catch (Exception ttex)
                        {
                            tracer.WriteTrace(LogTraceLevel.Error, "Unable to parse existing UserInput for question '{0}' ({1}). Text is: {2}", curQuestion.Prompt, curQuestion.Ordinal, existingDef);
                            throw ttex;
                        }

                        //add
                        if (addInput)
                        {
                            // Each posted value is one table row, with its index written as RTRow.
                            // With no values, one element for row 0 with an empty answer is added.
                            if (value.Count > 0)
                            {
                                for (int i = 0; i < value.Count; i++)
                                {
                                    xIns.Add(CreateUserInputElement(curQuestion, value, i));
                                }
                            }
                            else
                            {
                                xIns.Add(CreateUserInputElement(curQuestion, value, 0));
                            }
                        }
                        //sort
                        xIns = new XElement(xIns.Name, xIns.Elements().OrderBy(xChild => {
                            // Sorting by RTRow interleaves column questions by row, and OrderBy
                            // keeps their question order within a row. Example: column A rows a0,
                            // a1 and then column B rows b0, b1 become a0, b0, a1, b1.
                            return Int32.Parse(xChild.Attribute("RTRow").Value);
                        }));
                        // The sorted rows are written back as text into the Answer attribute of
                        // the table element.
                        xExisting.SetAttributeValue(XName.Get("Answer"), xIns.ToString());
                    }
                    else
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Unable to find repeating table with ID '{0}' for question '{1}' ({2})", curQuestion.RepeatingTableId, curQuestion.Prompt, curQuestion.Ordinal);

                        tracer.WriteTrace(LogTraceLevel.Debug, "Add RepeatingTable with title '{0}'", curQuestion.RepeatingTableTitle);

                        // The first question of a table starts a fresh inner root that holds its
                        // rows.
                        xIns = new XElement("UserInputs");

                        if (addInput)
                        {
                            if (!StringValues.IsNullOrEmpty(value))
                            {
                                for (int i = 0; i < value.Count; i++)
                                {
                                    xIns.Add(CreateUserInputElement(curQuestion, value, i));
                                }
                            }
                            else
                            {
                                xIns.Add(CreateUserInputElement(curQuestion, value, 0));
                            }
                        }

                        // The table element uses the table title as Question, the type
                        // "RepeatingTable" and the question's Ordinal as RepeatingTableId.
                        XElement xParent = new XElement(XName.Get("UserInput"));
                        xParent.SetAttributeValue(XName.Get("Question"), curQuestion.RepeatingTableTitle);
                        xParent.SetAttributeValue(XName.Get("Answer"), xIns.ToString());
                        xParent.SetAttributeValue(XName.Get("Type"), "RepeatingTable");
                        tracer.WriteTrace(LogTraceLevel.Debug, "Add RepeatingTableId {0}", curQuestion.Ordinal);
                        xParent.SetAttributeValue(XName.Get("RepeatingTableId"), curQuestion.Ordinal);
                        xUserInputs.Add(xParent);
                    }
                }
                else
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Add as standard answer");
                    if (addInput)
                    {
                        // Plain questions always use index 0. Multiple values, such as several
                        // attachments, are combined inside CreateUserInputElement.
                        xUserInputs.Add(CreateUserInputElement(curQuestion, value, 0));
                    }
                }
            }
        }

        /// <summary>
        /// Builds one UserInput element with Question, Answer, Type and Ordinal attributes, plus
        /// RTRow for repeating-table rows. The answer text and type depend on the control type, and
        /// index selects which posted value is used.
        /// </summary>
        private XElement CreateUserInputElement(ROQuestion curQuestion, StringValues valuesArray, int index)
        {

            XElement xAns = null;
            xAns = new XElement(XName.Get("UserInput"));
            xAns.SetAttributeValue(XName.Get("Question"), curQuestion.Prompt);
            if (curQuestion.IsInsideRepeatingTable)
            {
                xAns.SetAttributeValue(XName.Get("RTRow"), index);
            }

            string strVal = "";
            string type = "";
            switch (curQuestion.ControlTypeEnum)
            {
                // Instance-picker answers become XML text: one Value element per selected row,
                // under a Count attribute equal to the row count. Example: two selected rows give
                // Count="2" and two Value lines. An empty or unparseable answer gives an empty
                // string.
                case ROControlType.InsancePickerField:
                    StringBuilder dbVals = new StringBuilder();
                    if (valuesArray.Count > 0)
                    {
                        //parse list of dictionary
                        AnswerInfo ansInfo = ParseInstancePickerAnswerObjects(valuesArray[index]);
                        if (ansInfo != null && ansInfo.answers.Length > 0)
                        {
                            dbVals.AppendFormat("<Values Count=\"{0}\">{1}", ansInfo.answers.Length, Environment.NewLine);
                            foreach (Dictionary<string, string> row in ansInfo.answers)
                            {
                                dbVals.Append("\t<Value ");
                                // InternalId and DisplayName come first; every other column
                                // follows under its own name. Each row must contain both "$Id$"
                                // and "DisplayName".
                                dbVals.AppendFormat("{0}=\"{1}\" ", "InternalId", row["$Id$"]);
                                // SecurityElement.Escape encodes <, >, &, " and ' in values, so
                                // the text stays well-formed XML once assembled.
                                dbVals.AppendFormat("{0}=\"{1}\" ", "DisplayName", SecurityElement.Escape(row["DisplayName"]));
                                foreach (string key in row.Keys)
                                {
                                    if ((key != "$Id$") && (key != "DisplayName"))
                                        dbVals.AppendFormat("{0}=\"{1}\" ", key, SecurityElement.Escape(row[key]));
                                }
                                dbVals.AppendFormat("/>{0}", Environment.NewLine);
                            }
                            dbVals.Append("</Values>");
                        }
                    }
                    strVal = dbVals.ToString();
                    type = curQuestion.ControlType;
                    break;
                // External-query rows drop "$Id$" and DisplayName. They also drop columns whose
                // configuration says not to add them to user input, while columns absent from the
                // configuration are always kept.
                case ROControlType.ExternalQuery:
                    ExternalQueryFieldConfiguration queryConfig = (ExternalQueryFieldConfiguration)curQuestion.Configuration;

                    StringBuilder IPVals = new StringBuilder();
                    if (valuesArray.Count > 0)
                    {
                        //parse list of dictionary
                        AnswerInfo ansInfo = ParseInstancePickerAnswerObjects(valuesArray[index]);
                        if (ansInfo != null && ansInfo.answers.Length > 0)
                        {
                            IPVals.AppendFormat("<Values Count=\"{0}\">{1}", ansInfo.answers.Length, Environment.NewLine);
                            foreach (Dictionary<string, string> row in ansInfo.answers)
                            {
                                IPVals.Append("\t<Value ");
                                foreach (string propName in row.Keys)
                                {
                                    InsancePickerColumn queryColumn = queryConfig.Columns.FirstOrDefault(c => c.PropertyName == propName);
                                    //id & display name are skipped
                                    if (propName != "$Id$" && propName != "DisplayName" && (queryColumn == null || queryColumn.PropertyAddToUserInput))
                                    {
                                        IPVals.AppendFormat("{0}=\"{1}\" ", propName, SecurityElement.Escape(row[propName]));
                                    }
                                }
                                IPVals.AppendFormat("/>{0}", Environment.NewLine);
                            }
                            IPVals.Append("</Values>");
                        }
                    }
                    strVal = IPVals.ToString();
                    type = curQuestion.ControlType;
                    break;
                // Date answers are converted to UTC and written as ISO 8601 text ending in "Z"; a
                // missing or empty value gives an empty answer.
                case ROControlType.DateField:
                    //parse local with user culture and get UTC time
                    if (valuesArray.Count > 0 && !string.IsNullOrEmpty(valuesArray[index]))
                    {
                        strVal = sdkService.DateFromClientToUTC(valuesArray[index]).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");
                    }
                    else
                    {
                        strVal = "";
                    }
                    // The type attribute comes from the parser's control-type map, which must
                    // contain this control type or the lookup throws.
                    type = roParser.MapControlTypeToFieldType[curQuestion.ControlType];
                    break;
                // Inside a table, the answer is the single value for this row. Elsewhere, the
                // non-empty values are reduced to file names (directories stripped by
                // Path.GetFileName) and joined with CRLF.
                case ROControlType.AttachmentField:
                    if (valuesArray != StringValues.Empty)
                    {
                        List<string> names = new List<string>();
                        if (curQuestion.IsInsideRepeatingTable)
                        {
                            //value can be only one
                            strVal = valuesArray[index];
                        }
                        else
                        {
                            foreach (string curVal in valuesArray)
                            {
                                if (!string.IsNullOrEmpty(curVal))
                                {
                                    names.Add(Path.GetFileName(curVal));
                                }
                            }
                            strVal = string.Join("\r\n", names);
                        }
                    }
                    else
                    {
                        strVal = "";
                    }
                    type = roParser.MapControlTypeToFieldType[curQuestion.ControlType];
                    break;
                case ROControlType.MPListField:
                    if (!StringValues.IsNullOrEmpty(valuesArray) && !string.IsNullOrEmpty(valuesArray[index]))
                    {
                        // MP list answers are stored as the enumeration's display name, unless
                        // MpListSaveAsGuid is set, in which case the posted Guid text is stored
                        // unchanged.
                        if (!portalSettings.EndUserPortalSettings.MpListSaveAsGuid)
                        {
                            //load enum display
                            var mpVal = sdkService.EmgCache.MPCache.EnumerationCache[new Guid(valuesArray[index])];
                            strVal = mpVal.DisplayName;
                        }
                        else
                        {
                            strVal = valuesArray[index];
                        }
                    }
                    else
                    {
                        strVal = "";
                    }
                    type = roParser.MapControlTypeToFieldType[curQuestion.ControlType];
                    break;
                // Every other control stores the posted string at index, or an empty string when
                // nothing was posted.
                default:
                    if (!StringValues.IsNullOrEmpty(valuesArray))
                    {
                        strVal = valuesArray[index];
                    }
                    else
                    {
                        strVal = "";
                    }

                    if (curQuestion.ControlTypeEnum == ROControlType.StringField)
                    {
                        StringFieldConfiguration stringFieldConfig = curQuestion.Configuration as StringFieldConfiguration;
                        if (stringFieldConfig != null && stringFieldConfig.IsHideString)
                        {
                            // Text fields configured to be hidden are recorded as seven asterisks,
                            // so the entered text never reaches UserInputs.
                            strVal = "*******";
                        }
                    }

                    //all other controls saves string
                    if (curQuestion.ControlTypeEnum != ROControlType.Unknown)
                    {
                        type = roParser.MapControlTypeToFieldType[curQuestion.ControlType];
                    }
                    else
                    {
                        // Unknown control types have no entry in the map and are recorded as
                        // "string".
                        type = "string";
                    }
                    break;
            }
            xAns.SetAttributeValue(XName.Get("Answer"), strVal);
            xAns.SetAttributeValue(XName.Get("Type"), type);
            xAns.SetAttributeValue(XName.Get("Ordinal"), curQuestion.Ordinal);
            return xAns;
        }


        /// <summary>
        /// Deserializes answer JSON holding an answers array of flat string maps, which carry keys
        /// such as "$Id$" and "DisplayName". Callers check for a null result and an empty answers
        /// array before using it.
        /// </summary>
        public AnswerInfo ParseInstancePickerAnswerObjects(string instancePickerAnswers)
        {
            return JsonConvert.DeserializeObject<AnswerInfo>(instancePickerAnswers);
        }

        /// <summary>
        /// Loads the activity recorded in GatheringInfoActivityId, sets its Status to Completed and
        /// commits it by itself, separately from the work item.
        /// </summary>
        public void UpdateGatheringInfoActivtiyState()
        {
            EnterpriseManagementObject emoGatherInfoActivity = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(GatheringInfoActivityId, ObjectQueryOptions.Default);
            emoGatherInfoActivity[null, "Status"].Value = sdkService.EmgCache.MPCache.EnumerationCache[Constants.Enum_ActivityStatusEnum_Completed];
            emoGatherInfoActivity.Commit();
        }


        /// <summary>
        /// Relates the submitting computer to the new object through the relationship configured in
        /// settings. Lookups go by NetBIOS name when a name is given. Without a name they go by IP,
        /// and if that fails, by the FQDN from a reverse DNS lookup. Each lookup must return
        /// exactly one computer; zero or several matches add nothing.
        /// </summary>
        public void AddAffectedComputer(string computerName, string ip)
        {
            using (Tracer tracer = new Tracer())
            {
                // An empty relationship setting disables the feature, with a warning.
                if (portalSettings.EndUserPortalSettings.RelationshipsForComputer == Guid.Empty)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "Can't get relationshipsForComputer from web.config");
                    return;
                }
                tracer.WriteTrace(LogTraceLevel.Debug, "Try to add computer name: '{0}'", computerName);
                ManagementPackClass classComputer = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_Microsoft_Windows_Computer];
                ObjectQueryOptions queryOpt = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
                // Only PrincipalName is retrieved for the computers found, since they are only
                // needed as relationship targets.
                queryOpt.AddPropertyToRetrieve(classComputer["PrincipalName"]);

                //get relation type
                ManagementPackRelationship relationshipToAdd = null;
                try
                {
                    // An id that does not resolve to a relationship class throws, wrapped, and
                    // aborts the submission.
                    relationshipToAdd = sdkService.MG.EntityTypes.GetRelationshipClass(portalSettings.EndUserPortalSettings.RelationshipsForComputer);
                }
                catch (Exception ex)
                {
                    throw new Exception("AddAffectedComputer(): unable to get relationship for computer", ex);
                }

                // An empty name goes through the IP-based type projection query first.
                if (string.IsNullOrEmpty(computerName))
                {
                    //try to get name by ip
                    tracer.WriteTrace(LogTraceLevel.Debug, "Computer name is empty, try to get by IP: '{0}'", ip);
                    //criteria
                    ManagementPackTypeProjection typeProjection = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Jaldania_ITSMPortalSupporting_WindowsComputer_ProjectionType];
                    ObjectProjectionCriteria criteria = new ObjectProjectionCriteria(Constants.Criteria_GetComputerByIp, typeProjection, sdkService.MG);
                    var emopResult = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria, queryOpt);
                    // Exactly one match is required.
                    if (emopResult != null && emopResult.Count == 1)
                    {
                        if (relationshipToAdd != null)
                        {
                            CreatableObject.Add(emopResult.GetData(0).Object, relationshipToAdd.Target);
                        }
                    }
                    else
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "Unable to find computer by IP or few computers found ({0})", emopResult != null ? emopResult.Count : -1);
                        tracer.WriteTrace(LogTraceLevel.Debug, "Try to get computer by reverse DNS query");
                        //try to get name by ip using reverse DNS
                        try
                        {
                            // Reverse DNS is the fallback when the IP query found none or several
                            // computers. Resolution errors, including a null IP, are caught and
                            // only traced as a warning.
                            string hostName = Dns.GetHostEntry(ip).HostName;
                            if (!string.IsNullOrEmpty(hostName))
                            {
                                tracer.WriteTrace(LogTraceLevel.Debug, "Search computer name in CMDB");
                                EnterpriseManagementObjectCriteria critearEMO = new EnterpriseManagementObjectCriteria(string.Format(Constants.Criteria_GetComputerByFQDN, hostName), classComputer, sdkService.MG);
                                var emoResult = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(critearEMO, queryOpt);
                                // The FQDN lookup also needs exactly one match.
                                if (emoResult != null && emoResult.Count == 1)
                                {
                                    if (relationshipToAdd != null)
                                    {
                                        CreatableObject.Add(emoResult.GetData(0), relationshipToAdd.Target);
                                    }
                                }
                                else
                                {
                                    tracer.WriteTrace(LogTraceLevel.Info, "Unable to find computer or few computers found ({0})", emopResult != null ? emopResult.Count : -1);
                                }
                            }
                            else
                            {
                                tracer.WriteTrace(LogTraceLevel.Debug, "HostName for IP {0} is empty", ip);
                            }
                        }
                        catch (Exception dnsEx)
                        {
                            tracer.WriteTrace(LogTraceLevel.Warn, "Unable to get computer by DNS query using IP {0}: {1}", ip, dnsEx.Message);
                        }
                    }
                }
                else
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Search computer name in CMDB");
                    // The posted name is inserted into the NetBIOS-name criteria through
                    // string.Format.
                    EnterpriseManagementObjectCriteria critearEMO = new EnterpriseManagementObjectCriteria(string.Format(Constants.Criteria_GetComputerByNetBIOSName, computerName), classComputer, sdkService.MG);
                    var emoResult = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(critearEMO, queryOpt);
                    if (emoResult != null && emoResult.Count == 1)
                    {
                        if (relationshipToAdd != null)
                        {
                            CreatableObject.Add(emoResult.GetData(0), relationshipToAdd.Target);
                        }
                    }
                    else
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "Unable to find computer or few computers found ({0})", emoResult != null ? emoResult.Count : -1);
                    }
                }
            }
        }

        /// <summary>
        /// Returns grid data for a Query Result or External Query question, including the
        /// on-behalf-of question, which is matched by its own id rather than through ListQuestions.
        /// Instance pickers query the CMDB; external queries go to PowerShell, SQL or CSV by query
        /// type. An empty id, an unknown question or another control type throws ArgumentException.
        /// </summary>
        public ejDataModel<EMObject> GetQueryResultData(Guid questionId, ODataQueryParams queryParams, string dependedData, IDictionary<string, object> formData = null)
        {
            using (Tracer tracer = new Tracer())
            {
                if (questionId == Guid.Empty)
                {
                    throw new ArgumentException(nameof(questionId));
                }

                // The starting value is an empty result with a count of 0. A query type not
                // handled by the switch returns it unchanged.
                ejDataModel<EMObject> ret = new ejDataModel<EMObject>(new List<EMObject>(), 0);

                // Looks up the on-behalf-of question separately because it is not part of the
                // parser's question list.
                var curQuestion = questionId != OnBehalfOfQuestionModel.GetOnBehalfOfQuestion(env).Id ? roParser.ListQuestions.FirstOrDefault(q => q.Id == questionId) : OnBehalfOfQuestionModel.GetOnBehalfOfQuestion(env);

                if (curQuestion == null)
                {
                    throw new ArgumentException("Unable to find question by provided question id", nameof(questionId));
                }

                if (curQuestion.ControlTypeEnum != ROControlType.InsancePickerField && curQuestion.ControlTypeEnum != ROControlType.ExternalQuery)
                {
                    throw new ArgumentException("Question is not a Query Result or External Query question", nameof(questionId));
                }

                if (curQuestion.ControlTypeEnum == ROControlType.InsancePickerField)
                {
                    ret = GetInstancePickerData(curQuestion, queryParams, dependedData);
                }
                else
                {
                    switch (((ExternalQueryFieldConfiguration)curQuestion.Configuration).QueryType)
                    {
                        case ExternalQueryFieldConfiguration.QueryTypeEnum.PowerShell:
                            ret = GetExternalQueryPowerShellData(curQuestion, queryParams, dependedData, formData);
                            break;
                        case ExternalQueryFieldConfiguration.QueryTypeEnum.SQL:
                            ret = GetExternalQuerySQLData(curQuestion, queryParams, dependedData);
                            break;
                        case ExternalQueryFieldConfiguration.QueryTypeEnum.CSV:
                            ret = GetExternalQueryCSVData(curQuestion, queryParams, dependedData);
                            break;
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Runs the data script stored on the configured script object and converts its string
        /// output into grid rows. The output can be a JSON array of objects, an object with Items
        /// and Count for paged data, or a single object that becomes one row. A non-string result
        /// is logged and gives an empty result. When the configuration is in debug mode, the
        /// captured host output is attached as DebugOutput.
        /// </summary>
        private ejDataModel<EMObject> GetExternalQueryPowerShellData(ROQuestion question, ODataQueryParams queryParams, string dependedData, IDictionary<string, object> formData)
        {
            using (Tracer tracer = new Tracer())
            {
                ejDataModel<EMObject> ret = new ejDataModel<EMObject>(new List<EMObject>(), 0);
                var config = (ExternalQueryFieldConfiguration)question.Configuration;

                //check script exists
                EnterpriseManagementObject emoExternalDataScript = null;
                try
                {
                    emoExternalDataScript = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(config.PSHScriptId, ObjectQueryOptions.Default);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Unable to load script by id {0}", config.PSHScriptId), ex);
                }

                if (emoExternalDataScript == null)
                {
                    throw new ArgumentNullException("emoExternalDataScript", string.Format("Unable to load external validation script with id {0}", config.PSHScriptId));
                }
                tracer.WriteTrace(LogTraceLevel.Info, "Try to execute script '{0}'", emoExternalDataScript.DisplayName);

                // ScriptText must hold a stream with non-empty text; either failure throws
                // ArgumentNullException naming the script.
                if (!(emoExternalDataScript[null, "ScriptText"].Value is Stream))
                {
                    throw new ArgumentNullException("ScriptText", string.Format("Script text for validation script '{0}' is not set", emoExternalDataScript.DisplayName));
                }
                var scriptText = emoExternalDataScript[null, "ScriptText"].Value as Stream;
                string strScriptText = "";
                // Disposing the reader also closes the script's stream.
                using (StreamReader reader = new StreamReader(scriptText))
                {
                    strScriptText = reader.ReadToEnd();
                }
                if (string.IsNullOrEmpty(strScriptText))
                {
                    throw new ArgumentNullException("ScriptText", string.Format("Script text for validation script '{0}' is empty", emoExternalDataScript.DisplayName));
                }
                tracer.WriteTrace(LogTraceLevel.Debug, "Validation script to execute:\r\n{0}", strScriptText);
                StringBuilder sbLastOutput = new StringBuilder();

                Dictionary<string, object> dynParams = new Dictionary<string, object>();
                dynParams.Add("queryParams", queryParams);

                //parse most specific fields
                if (queryParams.Filter != null && queryParams.Filter.Length != 0)
                {
                    // Extracts the search text of a substringof filter so the script can read it
                    // as filterValue. Example: a Filter of "substringof('abc',DisplayName)" gives
                    // "abc". Filters without that marker add no filterValue.
                    string tmpSubstr = "substringof('";
                    //try to parse
                    int existingOdataFilter = queryParams.Filter.IndexOf(tmpSubstr);
                    if (existingOdataFilter >= 0)
                    {
                        // The value runs from just after "substringof('" up to the next
                        // apostrophe.
                        string value = queryParams.Filter.Substring(existingOdataFilter + tmpSubstr.Length, queryParams.Filter.IndexOf("'", existingOdataFilter + tmpSubstr.Length) - (existingOdataFilter + tmpSubstr.Length));
                        dynParams.Add("filterValue", value);
                    }
                }
                // Scripts always receive dependedData, the question, all questions, the management
                // group, the form data, the upload folder, the SDK service and the current user.
                dynParams.Add("dependedData", dependedData);
                //Add additional args
                dynParams.Add("question", question);
                dynParams.Add("questions", roParser.ListQuestions);
                dynParams.Add("mg", sdkService.MG);

                // The dictionary form data is converted into a FormCollection before it is handed
                // to the script.
                dynParams.Add("formData", Getv4FormDataObject(formData)); //we swtched to v5 FormCollection, so we need to convert formData
                dynParams.Add("uploadPath", sdkService.FileHelper.GetUploadFolder());

                dynParams.Add("sdkService", sdkService);
                dynParams.Add("currentUser", sdkService.CacheHelper.EMOCurrentUser);
                
                //execute script

                PSSCSMHost psh = new PSSCSMHost(sbLastOutput);
                tracer.WriteTrace(LogTraceLevel.Debug, "Execute script:\r\n" + strScriptText);
                
                // The script's return value is interpreted only as a string below.
                object executionResult = psh.ExecuteDataScript(strScriptText, dynParams);
                tracer.WriteTrace(LogTraceLevel.Debug, $"Result (type {(executionResult == null ? "null" : executionResult.GetType().Name)}):\r\n{executionResult}");

                if (executionResult is string str)
                {
                    // Text starting with "[" is parsed as an array whose elements must all be JSON
                    // objects, and Count is set to the number of rows.
                    if (str.StartsWith("["))
                    {
                        //array
                        JArray jsonArr = JArray.Parse(str);
                        
                        if (jsonArr != null)
                        {
                            foreach (JObject itemOnLVL in jsonArr)
                            {
                                ret.Items.Add(FromJObject(itemOnLVL));
                            }
                        }

                        ret.Count = ret.Items.Count;
                    }
                    else
                    {
                        //curr level is data level === has count and items
                        JObject jsonObj = JObject.Parse(str);
                        // An object with both Items and Count is a page of data. Count is taken
                        // from the script, so it can exceed the number of rows returned.
                        if (jsonObj.ContainsKey("Items") && jsonObj.ContainsKey("Count"))
                        {
                            if (jsonObj["Items"] is JArray jsonArr)
                            {
                                ret.Items.AddRange(jsonArr.Cast<JObject>().Select(item =>
                                {
                                    return FromJObject(item);
                                }));
                            }
                            ret.Count = jsonObj["Count"].Value<int>();
                        }
                        else
                        {
                            //some specific result (like ad with binary image attribute)
                            ret.Items.Add(FromJObject(jsonObj));
                            ret.Count = ret.Items.Count;
                        }
                    }
                }
                else if (executionResult != null)
                {
                    // Any non-string result leaves the result empty; only an error is traced.
                    tracer.WriteTrace(LogTraceLevel.Error, "PowerShell result expect string, but " + executionResult.GetType().Name + " received");
                }

                if (config.PSHIsDebugMode)
                {
                    ret.DebugOutput = sbLastOutput.ToString();
                }

                return ret;
            }
        }

        /// <summary>
        /// Wraps each dictionary value's ToString in StringValues, with null staying null. A null
        /// dictionary gives null.
        /// </summary>
        private Microsoft.AspNetCore.Http.FormCollection Getv4FormDataObject(IDictionary<string, object> formDatav5)
        {
            if (formDatav5 == null)
            {
                return null;
            }
            return new FormCollection(formDatav5.ToDictionary(k => k.Key, v => new StringValues(v.Value == null ? null : v.Value.ToString())));
        }

        /// <summary>
        /// Copies every property of the JSON object into an EMObject and adds a synthetic "$Id$"
        /// computed from the values.
        /// </summary>
        private EMObject FromJObject(JObject jObject)
        {
            //create EMScriptObject
            EMObject result = new EMObject();
            int hashCode = 0;
            foreach (var curProperty in jObject.Children())
            {
                var jProp = (JProperty)curProperty;
                // Primitive values are unwrapped from JValue; arrays and nested objects stay as
                // JToken.
                object value = jProp.Value is JValue jValue ? jValue.Value : jProp.Value;
                // XOR of string hashes is order-independent, so rows holding the same values in
                // any property order get the same "$Id$". A null value contributes the hash of its
                // property name instead.
                hashCode = hashCode ^ (value?.ToString() ?? jProp.Name ?? "").GetHashCode();
                //EMOBject works as dynamic objects bag
                result.Add(jProp.Name, value);
            }
            // The synthetic id is wrapped in EMObjectData under "$Id$", the same key the picker
            // answers use.
            result.Add("$Id$", new EMObjectData()
            {
                Value = hashCode
            });
            return result;
        }

        /// <summary>
        /// Reads rows through SQLReader. When the configuration asks for the user's account, the
        /// read runs inside RunImpersonated and its result is returned from there.
        /// </summary>
        private ejDataModel<EMObject> GetExternalQuerySQLData(ROQuestion question, ODataQueryParams queryParams, string dependedData)
        {
            using (Tracer tracer = new Tracer())
            {
                ejDataModel<EMObject> ret = new ejDataModel<EMObject>(new List<EMObject>(), 0);

                var config = (ExternalQueryFieldConfiguration)question.Configuration;

                SQLReader reader = new SQLReader(config);
                if (config.SQLIsUseUserAccount)
                {
                    ret = sdkService.RunImpersonated(() => {
                        return reader.GetData(queryParams);
                    });
                }
                else
                {
                    ret = reader.GetData(queryParams);
                }

                return ret;
            }
        }

        /// <summary>
        /// Reads rows through CSVReader with the same OData parameters; no impersonation is
        /// applied.
        /// </summary>
        private ejDataModel<EMObject> GetExternalQueryCSVData(ROQuestion question, ODataQueryParams queryParams, string dependedData)
        {
            using (Tracer tracer = new Tracer())
            {
                var config = (ExternalQueryFieldConfiguration)question.Configuration;
                
                CSVReader reader = new CSVReader(config);

                ejDataModel<EMObject> ret = reader.GetData(queryParams);

                return ret;
            }
        }
        /// <summary>
        /// Get data for query result question
        /// </summary>
        /// <param name="question">Question</param>
        /// <param name="queryParams">OData query params</param>
        /// <param name="dependedData">Data of depended questions</param>
        /// <returns></returns>
        private ejDataModel<EMObject> GetInstancePickerData(ROQuestion question, ODataQueryParams queryParams, string dependedData)
        {
            // The empty result is returned unchanged when token replacement fails, because that
            // return only leaves the lambda.
            ejDataModel<EMObject> ret = new ejDataModel<EMObject>(new List<EMObject>(), 0);
            using (Tracer tracer = new Tracer())
            {
                //run with windows identity of current user
                sdkService.RunImpersonated(() =>
                {
                    // Runs impersonated. It fills the criteria's tokens from the depended answers
                    // and the current user, expands custom criteria elements, and then reads
                    // either type projection objects or class objects, retrieving only the
                    // configured columns.
                    InsancePickerFieldConfiguration questionConfig = question.Configuration as InsancePickerFieldConfiguration;

                    if (questionConfig == null)
                    {
                        throw new ArgumentNullException("questionConfig");
                    }

                    // Token replacement runs only when a criteria is configured; custom criteria
                    // parsing below runs either way.
                    string criteria = questionConfig.Criteria;
                    //check to see if this criteria is defined by depending question
                    if (!string.IsNullOrEmpty(criteria))
                    {
                        //convert dependedData to Dictionary<Guid, List<Dictionary<string, string>>> and replace each token by value.
                        Dictionary<Guid, Dictionary<string, string>> oDependedData = new Dictionary<Guid, Dictionary<string, string>>();
                        // dependedData is JSON mapping "f_" plus a question ordinal to that
                        // question's answer map. It is re-keyed by question Id for the token
                        // replacement.
                        if (!string.IsNullOrEmpty(dependedData))
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "dependedData: {0}", dependedData);

                            // The JSON must be an object of objects with string values; any other
                            // shape throws during deserialization.
                            var dependedDataDeserialized = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(dependedData);
                            if (dependedDataDeserialized != null && dependedDataDeserialized.Count > 0)
                            {
                                foreach (string fieldIdString in dependedDataDeserialized.Keys)
                                {
                                    int questionOrdinal = -1;
                                    // Keys whose remainder is not an integer are skipped. Example:
                                    // "f_3" refers to the question whose Ordinal is 3.
                                    if (int.TryParse(fieldIdString.Replace("f_", ""), out questionOrdinal))
                                    {
                                        // find the question by its ordinal, not by its position in the list
                                        ROQuestion orgQuestion = roParser.ListQuestions.Where(q => q.Ordinal == questionOrdinal).SingleOrDefault();
                                        if (orgQuestion != null)
                                        {
                                            // SingleOrDefault throws when two questions share an
                                            // ordinal, so ordinals must be unique. Keys without a
                                            // matching question are dropped.
                                            oDependedData.Add(orgQuestion.Id, dependedDataDeserialized[fieldIdString]);
                                        }
                                    }
                                }
                            }
                        }
                        //Replace criteria by its values
                        if (!XmlHelper.Instance.CheckCriteriaForTokens(criteria, oDependedData, ActiveDirectoryHelper.DomainUserNamePair, this.portalSettings, out criteria))
                        {
                            tracer.WriteTrace(LogTraceLevel.Error, "Unable to replace tokens for criteria:\r\n{0}", criteria);
                            // Failed replacement leaves ret empty; no query is run with unresolved
                            // tokens.
                            return;
                        }
                    }
                    //process custom criteria defined in XML
                    criteria = XmlHelper.Instance.ParseCustomCriteriaElements(criteria, sdkService);
                    //create EMO Projection and load
                    //projection objects
                    if (questionConfig.IsTypeProjection)
                    {
                        // The configured id is treated as a type projection here and as a class in
                        // the other branch, depending on IsTypeProjection.
                        tracer.WriteTrace(LogTraceLevel.Info, "Target type projection: {0}", questionConfig.ClassOdTypeProjectionId);

                        //load all object by projection
                        ManagementPackTypeProjection tpType = sdkService.EmgCache.MPCache.TypeProjectionCache[questionConfig.ClassOdTypeProjectionId];
                        ObjectQueryOptions queryOpt = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
                        // Properties start from none and are added per configured column, so only
                        // grid columns are loaded.
                        queryOpt.ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered;

                        foreach (InsancePickerColumn column in questionConfig.Columns)
                        {
                            // Each column's property is added to the retrieval options through the
                            // type projection.
                            this.AddEMOPPropertyToOptions(column.PropertyName, tpType, queryOpt, out ManagementPackProperty property);
                        }

                        // The OData parameters and the prepared criteria go to the reader
                        // together.
                        IObjectProjectionReader<EnterpriseManagementObject> emoReader = this.GetEMOPReader(tpType, null, queryParams, criteria, queryOpt);
                        tracer.WriteTrace(LogTraceLevel.Debug, "Objects found: {0}", emoReader.Count);

                        // Converts the reader into grid rows using the OData parameters.
                        ret = this.GetODataObjectFromReader(queryParams, emoReader, tpType);
                    }
                    else
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "Target class: {0}", questionConfig.ClassOdTypeProjectionId);

                        //in this case we have only class guid
                        ManagementPackClass classType = sdkService.EmgCache.MPCache.ClassCache[questionConfig.ClassOdTypeProjectionId];
                        ObjectQueryOptions queryOpt = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
                        queryOpt.ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered;

                        foreach (InsancePickerColumn column in questionConfig.Columns)
                        {
                            // Each configured column is added to the retrieval options of the
                            // class query.
                            classType.AddPropertyToRetriev(column.PropertyName, queryOpt);
                        }


                        IObjectReader<EnterpriseManagementObject> emoReader = this.GetEMOReader(classType, null, queryParams, criteria, queryOpt);
                        tracer.WriteTrace(LogTraceLevel.Debug, "Objects found: {0}", emoReader.Count);

                        ret = this.GetODataObjectFromReader(queryParams, emoReader);
                    }
                });
                // Holds whatever the impersonated block assigned, or the empty result.
                return ret;
            }
        }

        /// <summary>
        /// Called only for updates, for each target or multimapping path. It walks the path's parts
        /// from the root of the parser's type projection, resolving each part that holds a
        /// relationship path. For each one it makes sure a matching component exists and is
        /// retrieved, and then steps into that endpoint.
        /// </summary>
        private void ParseAndCheckPath(string path, ObjectQueryOptions queryOpt)
        {
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "Check path '{0}'", path);
                // Uses the same "'/" separator as SetValueByPath.
                string[] paths = path.Split(new string[] { "'/" }, StringSplitOptions.RemoveEmptyEntries);
                // Single-part paths are root properties, which the loaded root object always
                // carries, so nothing needs checking.
                if (paths.Length > 1)
                {
                    //get activity by path from TP object and load
                    ITypeProjectionComponent curComponent = roParser.TypeProjection;
                    //process other parts
                    for (int i = 0; i < paths.Length; i++)
                    {
                        string curPath = paths[i];
                        tracer.WriteTrace(LogTraceLevel.Debug, "Process path part '{0}'", curPath);
                        // Only parts that split into exactly two pieces on '?' are processed; the
                        // first piece is a relationship path expression. Any other part, such as a
                        // trailing property name, is passed over.
                        string[] pathParts = curPath.Split('?');
                        if (pathParts.Length == 2)
                        {

                            tracer.WriteTrace(LogTraceLevel.Debug, "Process part '{0}'", pathParts[0]);
                            //create path elements
                            SeedPathElement pathElement = roParser.GetPathElement(pathParts[0], roParser.ROManagementPack);
                            tracer.WriteTrace(LogTraceLevel.Debug, "Set seed to '{0}'", curComponent.TargetType == null ? "null" : curComponent.TargetType.Name);
                            // The seed is the current component's target type, so each part is
                            // resolved from the class reached by the previous part.
                            pathElement.Seed = (ManagementPackElementReference<ManagementPackClass>)curComponent.TargetType;
                            
                            RelationshipPathElement relPathElement = (RelationshipPathElement)pathElement.ChildElement;

                            if (relPathElement == null)
                            {
                                throw new ArgumentNullException("pathElement", string.Format("The path in {0} can't be resolved", curPath));
                            }

                            ManagementPackRelationship relFromPath = relPathElement.Relationship.GetElement();
                            tracer.WriteTrace(LogTraceLevel.Debug, "relFromPath: '{0}'", relFromPath.Name);
                            // When the seed plays the source role, the walk continues at the
                            // relationship's target endpoint; otherwise it continues at the source
                            // endpoint.
                            ManagementPackRelationshipEndpoint currentEndpoint = (relPathElement.SeedRole == RelationshipPathElementSeedRole.Source) ? relFromPath.Target : relFromPath.Source;
                            tracer.WriteTrace(LogTraceLevel.Debug, "currentEndpoint: '{0}'", currentEndpoint.Name);
                            ManagementPackClass constrainTypeClass = relPathElement.TypeConstraint != null ? relPathElement.TypeConstraint.GetElement() : null;

                            var mpTarget = ((ManagementPackItem)roParser.TypeProjection).GetManagementPack();

                            //check if component exists
                            CheckComponentInTypeProjection(curComponent, currentEndpoint, constrainTypeClass, pathElement, queryOpt, mpTarget);

                            // Descends into the first component under that endpoint for the next
                            // part.
                            curComponent = curComponent[currentEndpoint][0];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds a child of tpComponent at the endpoint whose target constraint is the same class
        /// object, or null for no constraint. If none exists, it adds a new component, with a fresh
        /// Guid alias and the seed path rendered against the projection's management pack, to the
        /// in-memory projection or component. Either way the component is added once to the
        /// retrieval options.
        /// </summary>
        private void CheckComponentInTypeProjection(ITypeProjectionComponent tpComponent, ManagementPackRelationshipEndpoint currentEndpoint, ManagementPackClass classTypeConstraint, SeedPathElement seedPath, ObjectQueryOptions queryOpt, ManagementPack mpTarget)
        {
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "Checking component with alias '{0}' by currentEndpoint '{1}' and classTypeConstraint '{2}' ", tpComponent.Alias, String.Join(";", currentEndpoint.Identifier.Path.ToArray()), (classTypeConstraint == null ? "null" : classTypeConstraint.Name));

                //try to find
                ITypeProjectionComponent found = null;
                try
                {
                    // A failing lookup is only logged and counts as not found.
                    found = tpComponent[currentEndpoint].Where(comp => comp.TargetConstraint == classTypeConstraint).FirstOrDefault();
                }
                catch(Exception e)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "Unable to get component: {0}", e.Message);
                }

                if (found == null)
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Component not found, try to add");
                    //add comp
                    ManagementPackTypeProjectionComponent newComp = new ManagementPackTypeProjectionComponent(tpComponent);

                    //set path
                    newComp.Alias = Guid.NewGuid().ToString();
                    // The path text is rendered relative to the management pack of the parser's
                    // type projection.
                    newComp.Path = seedPath.ToString(mpTarget);
                    tracer.WriteTrace(LogTraceLevel.Debug, "mpTarget: '{0}'", mpTarget.Name);
                    tracer.WriteTrace(LogTraceLevel.Debug, "Path: '{0}'", newComp.Path);

                    try
                    {
                        // The root projection and child components keep separate component
                        // collections, so the new component is added to whichever tpComponent is.
                        if (tpComponent is ManagementPackTypeProjection)
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Add component to type projection '{0}'", ((ManagementPackTypeProjection)tpComponent).Name);
                            ManagementPackRelationshipEndpoint test = newComp.TargetEndpoint;
                            ((ManagementPackTypeProjection)tpComponent).ComponentCollection.Add(newComp);
                        }
                        else
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Add component to child component");
                            ManagementPackRelationshipEndpoint test = newComp.TargetEndpoint;
                            //add
                            ((ManagementPackTypeProjectionComponent)tpComponent).ComponentCollection.Add(newComp);
                        }
                    }
                    catch (Exception e)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Unable to add component: {0}", e.Message);

                        //process case that one reference is sealed
                        var pathRel = ((RelationshipPathElement)seedPath.ChildElement).Relationship.GetElement();
                        ManagementPack relMp = ((ManagementPackItem)pathRel).GetManagementPack();

                        string relMpAlias = mpTarget.References.GetAlias(relMp);
                        // When the relationship's management pack has no alias in the target
                        // pack's references, the error is replaced by a message naming both packs.
                        // Any other failure is rethrown.
                        if (string.IsNullOrEmpty(relMpAlias))
                        {
                            throw new Exception(string.Format("Unsupported configuration. Please add reference for management pack '{0}' to management pack '{1}'", relMp.Name, mpTarget.Name), e);
                        }
                        else
                        {
                            throw e;
                        }
                    }

                    found = newComp;
                }

                //check if found in queryOpt
                if (!queryOpt.ProjectionComponentsToRetrieve.Contains(found))
                {
                    // Checked first so one component added for several paths is requested only
                    // once.
                    queryOpt.AddComponentsToRetrieve(found);
                }
            }
        }

        /// <summary>
        /// Saves the current form as a named template preference of the current user. Every posted
        /// field is serialized as JSON (key to string array) into TemplateContent with a new
        /// TemplateId. The template is related to this offering, added to the user's projection and
        /// written with Overwrite.
        /// </summary>
        public void AddRequestOfferingTemplate(Guid roId, string templateName, HttpRequest request)
        {
            using (Tracer tracer = new Tracer())
            {
                // The user's projection with existing template preferences is loaded so the new
                // preference is added next to them.
                Guid emoId = sdkService.CacheHelper.EMOCurrentUser.Object.Id;
                //get existing emop for user
                EnterpriseManagementObjectProjection emop = sdkService.GetEMOPByEMOId(emoId, Constants.TP_obsaLin_ITSMPortalSupporting_UserWithRequestOfferingTemplate_ProjectionType);
                ManagementPackClass templatePreferenceClass = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_obsaLin_UserPreference_RequestOfferingTemplate];
                ManagementPackRelationship relUserHasPref = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_UserHasPreference];
                ManagementPackRelationship relTemplateRelRO = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_obsaLin_TemplateRelatesToRequetOffering];

                //create new obj
                EnterpriseManagementObjectProjection templateProjection = new EnterpriseManagementObjectProjection(sdkService.MG, templatePreferenceClass);
                // TemplateId is a new Guid for each saved template, even when the name repeats.
                templateProjection.Object[null, "TemplateId"].Value = Guid.NewGuid();
                templateProjection.Object[null, "DisplayName"].Value = templateName;
                Dictionary<string, string[]> roFormData = new Dictionary<string, string[]>();
                foreach (string formKey in request.Form.Keys)
                {
                    // Every value of a field is kept, so multi-valued fields round-trip as arrays.
                    roFormData.Add(formKey, request.Form[formKey].ToArray());
                }
                string jsonTemplateContent = JsonConvert.SerializeObject(roFormData);
                MemoryStream memStream = new MemoryStream();
                StreamWriter writer = new StreamWriter(memStream);
                writer.Write(jsonTemplateContent);
                writer.Flush();
                // The stream is assigned as the binary property value after the writer has flushed
                // the JSON into it.
                templateProjection.Object[null, "TemplateContent"].Value = memStream;

                //add relationship to RO
                templateProjection.Add(roParser.EmoRO, relTemplateRelRO.Target);

                //add to user
                emop.Add(templateProjection, relUserHasPref.Target);

                //save template
                emop.Overwrite();
            }
        }

        /// <summary>
        /// Loads a saved template and turns its stored answers into default values on the parser's
        /// questions. Keys are "f_" plus the question Guid. Keys that do not parse as a Guid,
        /// including array keys ending in "[]", are skipped, and unknown ids only log a warning.
        /// Because the parser is shared with the cache, these defaults also stay on the cached
        /// questions.
        /// </summary>
        public void ApplyRequestOfferingTempalate(Guid templateId)
        {
            using (Tracer tracer = new Tracer(templateId))
            {
                //load emo
                EnterpriseManagementObject emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(templateId, ObjectQueryOptions.Default);

                // A template without content changes nothing.
                if (emo[null, "TemplateContent"].Value != null)
                {
                    StreamReader rdr = new StreamReader((Stream)emo[null, "TemplateContent"].Value);
                    string jsonTemplateContent = rdr.ReadToEnd();
                    tracer.WriteTrace(LogTraceLevel.Info, "jsonTemplateContent: {0}", jsonTemplateContent);
                    // The content must be a JSON object of string arrays, the shape
                    // AddRequestOfferingTemplate writes.
                    Dictionary<string, string[]> templateData = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(jsonTemplateContent);
                    foreach (string key in templateData.Keys)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Process question id: {0}", key);
                        //key == q + id
                        string id = key.Replace("f_", "");
                        // Guid.TryParse accepts the 32-digit "N" form used in field names.
                        if (Guid.TryParse(id, out Guid qId))
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Question id: {0}", qId);
                            //find question
                            var q = roParser.ListQuestions.Where(qe => qe.Id == qId).FirstOrDefault();
                            if (q != null)
                            {
                                //this method wont reset if no def values specified, because question nmbr would changed and wrong values may be used
                                if (templateData[key].Length > 0)
                                {
                                    // Empty arrays are skipped by the check above, so an existing
                                    // default is kept.
                                    switch (q.ControlTypeEnum)
                                    {
                                        case ROControlType.DateField:
                                            // The stored date is parsed with the user's culture
                                            // and written back as culture-formatted text: the
                                            // short date, plus the short time when the question
                                            // shows a time picker.
                                            q.DefaultValue = DateTime.Parse(templateData[key].FirstOrDefault(), sdkService.UserCulture);

                                            if (q.DefaultValue is DateTime)
                                            {
                                                if (q.Configuration != null && ((DateFieldConfiguration)q.Configuration).ShowTimePicker)
                                                {
                                                    q.DefaultValue = ((DateTime)q.DefaultValue).ToShortDateString() + " " + ((DateTime)q.DefaultValue).ToShortTimeString();
                                                }
                                                else
                                                {
                                                    q.DefaultValue = ((DateTime)q.DefaultValue).ToShortDateString();
                                                }
                                            }
                                            break;
                                        case ROControlType.InsancePickerField:
                                            //load answer info
                                            AnswerInfo ansInfo = ParseInstancePickerAnswerObjects(templateData[key].FirstOrDefault());
                                            if (ansInfo == null || ansInfo.answers.Length == 0)
                                            {
                                                break;
                                            }
                                            // An instance picker's default becomes the "$Id$" of
                                            // the first stored row; an empty or unparseable answer
                                            // leaves the default unchanged.
                                            q.DefaultValue = ansInfo.answers.FirstOrDefault()["$Id$"];
                                            break;
                                        case ROControlType.InnerListField:
                                            if (q.Configuration == null)
                                            {
                                                break;
                                            }

                                            string defaultList = templateData[key].FirstOrDefault();
                                            var config = (InnerListFieldConfiguration)q.Configuration;
                                            // The matching list entry is set to true on the
                                            // question's configuration. When no key matches,
                                            // FirstOrDefault yields a pair with a null key and
                                            // nothing changes.
                                            var activeLink = config.ListValues.Where(k => k.Key == defaultList).FirstOrDefault();
                                            if (activeLink.Key != null)
                                            {
                                                config.ListValues[activeLink.Key] = true;
                                            }
                                            
                                            break;
                                        default:
                                            // Every other control gets the first stored value as
                                            // text.
                                            q.DefaultValue = templateData[key].FirstOrDefault();
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find question with id '{0}', may be RO changed since template saved", key);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Executes an external script
        /// </summary>
        /// <param name="qId">The id of the question to validate</param>
        /// <returns></returns>
        public ExternalValidationResult ValidatePrompt(Guid? qId, IFormCollection formData)
        {
            // A missing question id returns a new result without setting Result. An unknown
            // question throws. A question with no validation script passes with Result true.
            // Otherwise the question's own script runs with the form data.
            using (Tracer tracer = new Tracer())
            {
                var ret = new ExternalValidationResult();
                if (!qId.HasValue)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "External validation failed: qId has no value");
                    return ret;
                }

                //find prompt
                var curQ = roParser.ListQuestions.Where(q => q.Id == qId.Value).FirstOrDefault();
                if (curQ == null)
                {
                    throw new ArgumentNullException("curQ", "Unable to find question for external validation");
                }

                if (!curQ.ExternalValidationScriptId.HasValue)
                {
                    tracer.WriteTrace(LogTraceLevel.Info, "ExternalValidationScriptId had no value");
                    ret.Result = true;
                    return ret;
                }

                // The script id comes from the question's configuration.
                return ExecuteValidationScript(curQ.ExternalValidationScriptId.Value, formData, qId.Value);
            }
        }

        /// <summary>
        /// Executes an external script
        /// </summary>
        /// <param name="scriptId">The object id of the condition script</param>
        /// <returns></returns>
        public ExternalValidationResult ValidateCondition(Guid? qId, Guid? scriptId, IFormCollection formData)
        {
            // Runs a condition script on behalf of a question. Missing ids return a new result
            // without running anything, and an unknown question throws.
            using (Tracer tracer = new Tracer())
            {
                var ret = new ExternalValidationResult();
                if (!qId.HasValue)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "External condition failed: qId has no value");
                    return ret;
                }
                if (!scriptId.HasValue)
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "External condition failed: scriptId has no value");
                    return ret;
                }

                var curQ = roParser.ListQuestions.Where(q => q.Id == qId.Value).FirstOrDefault();
                if (curQ == null)
                {
                    throw new ArgumentNullException("curQ", "Unable to find question for external condition");
                }

                //only condition scripts configured in this request offering can be executed
                if (!roParser.ListQuestions.Any(q => q.ConditionExternalScriptId == scriptId.Value))
                {
                    // The script is run only when some question of this offering uses it as its
                    // condition script. Otherwise a new result is returned and nothing is
                    // executed.
                    tracer.WriteTrace(LogTraceLevel.Warn, "External condition failed: script {0} is not a condition script of this request offering", scriptId.Value);
                    return ret;
                }

                // Runs through the same path as validation scripts, with the question's posted
                // value.
                return ExecuteValidationScript(scriptId.Value, formData, qId.Value);
            }
        }

        /// <summary>
        /// Executes given script
        /// </summary>
        /// <param name="scriptId">The object id of the validating script</param>
        /// <returns></returns>
        public ExternalValidationResult ExecuteValidationScript(Guid scriptId, IFormCollection formData, Guid qId)
        {
            // Loads the script object, requires non-empty ScriptText, and passes the question's
            // value and context to the PowerShell host; the host's result is returned unchanged.
            // With an empty question id, no value and no questionId are passed.
            using (Tracer tracer = new Tracer())
            {
                //validate prompt
                string scriptText = "";

                //check script exists
                EnterpriseManagementObject emoValidationScript = null;
                try
                {
                    emoValidationScript = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(scriptId, ObjectQueryOptions.Default);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Unable to load script by id {0}", scriptId), ex);
                }

                if (emoValidationScript == null)
                {
                    throw new ArgumentNullException("emoValidationScript", string.Format("Unable to load external validation script with id {0}", scriptId));
                }
                tracer.WriteTrace(LogTraceLevel.Info, "Try to execute script '{0}'", emoValidationScript.DisplayName);

                if (!(emoValidationScript[null, "ScriptText"].Value is Stream))
                {
                    throw new ArgumentNullException("ScriptText", string.Format("Script text for validation script '{0}' is not set", emoValidationScript.DisplayName));
                }
                var scriptTextStream = emoValidationScript[null, "ScriptText"].Value as Stream;
                using (StreamReader reader = new StreamReader(scriptTextStream))
                {
                    scriptText = reader.ReadToEnd();
                }

                if (string.IsNullOrEmpty(scriptText))
                {
                    throw new ArgumentNullException("ScriptText", string.Format("Script text for validation script '{0}' is empty", emoValidationScript.DisplayName));
                }
                tracer.WriteTrace(LogTraceLevel.Debug, "Validation script to execute:\r\n{0}", scriptText);
                StringBuilder sbLastOutput = new StringBuilder();

                Dictionary<string, object> dynParams = new Dictionary<string, object>();
                // Guid.Empty marks a call that has no question, so value and questionId are left
                // out.
                if (qId != Guid.Empty)
                {
                    // A field named with a "[]" suffix carries several values and is passed as an
                    // array; otherwise only the first value is passed.
                    if (formData.ContainsKey("f_" + qId.ToString("N") + "[]"))
                    {
                        dynParams.Add("value", formData["f_" + qId.ToString("N") + "[]"].ToArray());
                    }
                    else
                    {
                        // When the field is missing too, the value passed is null.
                        dynParams.Add("value", formData["f_" + qId.ToString("N")].FirstOrDefault());
                    }
                    dynParams.Add("questionId", qId);
                }
                //Add additional args
                dynParams.Add("formData", formData);
                dynParams.Add("mg", sdkService.MG);

                // The question passed is null when the id matches no question.
                dynParams.Add("question", roParser.ListQuestions.FirstOrDefault(q => q.Id == qId));
                dynParams.Add("questions", roParser.ListQuestions);
                dynParams.Add("uploadPath", sdkService.FileHelper.GetUploadFolder());

                dynParams.Add("sdkService", sdkService);
                dynParams.Add("currentUser", sdkService.CacheHelper.EMOCurrentUser);
                //execute script

                PSSCSMHost psh = new PSSCSMHost(sbLastOutput);

                // The validation result is produced by the host from the script's output.
                ExternalValidationResult validationResult = psh.ExecuteValidationScript(scriptText, dynParams);
                return validationResult;
            }
        }

        /// <summary>
        /// Applies defaults from the query string. "q" plus a number, in any case, sets the default
        /// of the question at that list position. "affectedUser" sets the default of the
        /// on-behalf-of question, creating it on the model if needed. Any other key clears that
        /// default unless affectedUser is also present. Example: "?q2=abc" makes "abc" the default
        /// of the third question.
        /// </summary>
        public void ParseUrlParameters(HttpRequest request)
        {
            // The pattern anchors to the whole key, so "q2x" or "aq2" do not match.
            Regex qAnsRegex = new Regex(@"^q(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            foreach (string paramKey in request.Query.Keys)
            {
                Match match = qAnsRegex.Match(paramKey);
                if (match.Success)
                {
                    // The number is a position in ListQuestions, not an ordinal.
                    int questionIndex = int.Parse(match.Groups[1].Value);
                    // Positions past the end are ignored, but the cache entry below is still
                    // evicted.
                    if (roParser.ListQuestions.Count > questionIndex)
                    {
                        var curQ = roParser.ListQuestions[questionIndex];
                        curQ.DefaultValue = request.Query[paramKey].FirstOrDefault();
                    }
                    //remove from cache
                    ITypedMemoryCache<RequestOfferingHandler> roCache = GetRoCache(httpContextAccessor);
                    // Evicting the entry makes the next CreateCached call build a new handler from
                    // the SDK instead of copying one whose question defaults were just changed.
                    string cacheKey = GetCacheKey(roParser.EmoRO.Id);
                    roCache.Remove(cacheKey);
                }
                else if (paramKey.Equals("affectedUser", StringComparison.InvariantCultureIgnoreCase))
                {
                        // Adds the on-behalf-of question on demand, even when no on-behalf-of
                        // group is configured.
                        if (roModel.OnBehalfOfQuestion == null)
                        {
                            roModel.OnBehalfOfQuestion = OnBehalfOfQuestionModel.GetOnBehalfOfQuestion(httpContextAccessor.GetService<IHostingEnvironment>());
                        }
                        // Only the first affectedUser value is used.
                        roModel.OnBehalfOfQuestion.DefaultValue = request.Query["affectedUser"].FirstOrDefault();
                }
                else
                {
                    // Clearing only when affectedUser is absent keeps a default that was set by
                    // that key, whatever order the keys arrive in.
                    if (roModel.OnBehalfOfQuestion != null && !request.Query.ContainsKey("affectedUser"))
                    {
                        roModel.OnBehalfOfQuestion.DefaultValue = null;
                    }
                }
            }
        }

        /// <summary>
        /// Executes given default value script
        /// </summary>
        /// <param name="scriptId">The object id of the default value script</param>
        /// <param name="formData">Form data sent to default value script</param>
        /// <param name="qId">The present question id</param>
        /// <returns>default value script result</returns>
        public object ExecuteDefaultValueScript(Guid scriptId, IFormCollection formData, Guid qId)
        {
            // Same loading and checks as ExecuteValidationScript, but it always passes value and
            // questionId, omits uploadPath, and returns the raw script output for the caller to
            // use as the default value.
            using (Tracer tracer = new Tracer())
            {
                //check script exists
                EnterpriseManagementObject emoDefaultValueScript = null;
                try
                {
                    emoDefaultValueScript = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(scriptId, ObjectQueryOptions.Default);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Unable to load script by id {0}", scriptId), ex);
                }
                if (emoDefaultValueScript == null)
                {
                    throw new ArgumentNullException("emoDefaultValueScript", string.Format("Unable to load external validation script with id {0}", scriptId));
                }
                tracer.WriteTrace(LogTraceLevel.Info, "Try to execute script '{0}'", emoDefaultValueScript.DisplayName);
               
                if (!(emoDefaultValueScript[null, "ScriptText"].Value is Stream))
                {
                    throw new ArgumentNullException("ScriptText", string.Format("Script text for validation script '{0}' is not set", emoDefaultValueScript.DisplayName));
                }
                var scriptTextStream = emoDefaultValueScript[null, "ScriptText"].Value as Stream;
                var strScriptText = "";
                using (StreamReader reader = new StreamReader(scriptTextStream))
                {
                    strScriptText = reader.ReadToEnd();
                }

                if (string.IsNullOrEmpty(strScriptText))
                {
                    throw new ArgumentNullException("ScriptText", string.Format("Script text for validation script '{0}' is empty", emoDefaultValueScript.DisplayName));
                }
                tracer.WriteTrace(LogTraceLevel.Debug, "Validation script to execute:\r\n{0}", strScriptText);
                StringBuilder sbLastOutput = new StringBuilder();
                // Null when qId matches no question; the script then receives a null question.
                var presentQuestion = roParser.ListQuestions.FirstOrDefault(q => q.Id == qId); 

                Dictionary<string, object> dynParams = new Dictionary<string, object>();

                // As with validation, a "[]" field is passed as an array and any other field as
                // its first value, which is null when the field is missing.
                if (formData.ContainsKey("f_" + qId.ToString("N") + "[]"))
                {
                    dynParams.Add("value", formData["f_" + qId.ToString("N") + "[]"].ToArray());
                }
                else
                {
                    dynParams.Add("value", formData["f_" + qId.ToString("N")].FirstOrDefault());
                }
                dynParams.Add("questionId", qId);

                //Add additional args
                dynParams.Add("formData", formData);
                dynParams.Add("mg", sdkService.MG);

                dynParams.Add("question", presentQuestion);
                dynParams.Add("questions", roParser.ListQuestions);
                dynParams.Add("sdkService", sdkService);
                dynParams.Add("currentUser", sdkService.CacheHelper.EMOCurrentUser);

                //execute script
                PSSCSMHost psh = new PSSCSMHost(sbLastOutput);

                // The raw output is returned without conversion; callers interpret it.
                object executionResult = psh.ExecuteDataScript(strScriptText, dynParams);

                
                return executionResult;
            }
        }

        /// <summary>
        /// Returns true when the publish check is disabled in settings or the offering is
        /// published. Either condition alone is enough.
        /// </summary>
        public bool UnsurePublished()
        {
            return sdkService.PortalSettings.EndUserPortalSettings.SkipROPublishCheck || roModel.IsPublished;
        }
    }
}
