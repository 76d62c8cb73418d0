/*
 * Runs the end-user portal's global search over three sources: work items, request offerings and
 * knowledge articles. Each public method builds Service Manager criteria, opens a reader through
 * helpers inherited from ODataSdkQuery, and turns the reader into an ejDataModel page for the
 * OData query parameters. The view mode given to the constructor is kept in a field.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.MVC;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Areas.EndUser.Models;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;
using obsaLin.ITSMPortal.Helpers.SDK;
using System;

namespace obsaLin.ITSMPortal.Models.OData
{
    public class ODataGlobalSearchQuery : ODataSdkQuery
    {
        #region Private Fields
        private ViewModeEnum viewMode;
        #endregion

        #region Constructor
        public ODataGlobalSearchQuery(ISdkService sdkService, ViewModeEnum viewMode)  : base(sdkService)
        {
            this.viewMode = viewMode;
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Returns one pair: the cached work item projection and the criteria that match work items
        /// by affected or created user.
        /// </summary>
        protected override List<Pair<ManagementPackTypeProjection, string>> GetProjectionCriteria()
        {
            List<Pair<ManagementPackTypeProjection, string>> retVal = new List<Pair<ManagementPackTypeProjection, string>>();

            retVal.Add(new Pair<ManagementPackTypeProjection, string>(
                sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_Jaldania_ITSMPortalSupporting_Objects_WorkItem_ProjectionType],
                Constants.Criteria_GetWIsByAffectedOrCreatedUser
            ));

            return retVal;
        }

        protected override ObjectQueryOptions GetEmopOptions(ManagementPackTypeProjection tp)
        {

            // Asks for ObjectPropertyRetrievalBehavior.None and NonBuffered retrieval, so results
            // are read from the reader as it goes rather than loaded together first.
            ObjectQueryOptions retVal = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
            retVal.ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered;

            return retVal;

        }
        #endregion

        #region Public Methods

        public ejDataModel<EMObject> GetWIData(ODataQueryParams queryParams)
        {
            // The whole query runs inside RunImpersonated, so it executes in the impersonated
            // context the SDK service sets up.
            return sdkService.RunImpersonated(()=>
            {
                return GetMultiTargetViewObjects(queryParams, null, null);
            });
        }

        public ejDataModel<EMObject> GetROData(ODataQueryParams queryParams, IHttpContextAccessor httpContextAccessor)
        {
            using (var tracer = new Tracer())
            {

                #region TPCache
                var tp = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.System_RequestOffering_RelatedServiceOfferingsProjection];
                #endregion

                #region Hide Generic Request

                if (sdkService.PortalSettings.EndUserPortalSettings.HideGenericRequest)
                {
                    // The caller's filter is appended in parentheses after the exclusions. With
                    // Filter "A or B", the result is "<exclusions> and (A or B)", so the "or"
                    // cannot bypass the exclusions. An empty filter leaves only the exclusions.
                    queryParams.Filter = "Path/Value ne 'ServiceManager.ServiceCatalog.Library.GenericRequestOffering.Default' and not substringof(Path/Value,'ServiceManager.ServiceCatalog.GenericIncidentRequest.GenericRequestOffering.')" + (string.IsNullOrEmpty(queryParams.Filter) ? "" : " and (" + queryParams.Filter + ")");
                }

                #endregion

                #region Get language filter
                var languages = ServiceCatalogHelper.GetLanguagesForSO(sdkService);
                // Each language fills the template once, and the pieces are joined with newlines.
                // Two languages give two filter lines inside the criteria. An empty list joins to
                // an empty string.
                string languageFilters = string.Join(System.Environment.NewLine, languages.Select(l => string.Format(Constants.Template_LanguageFilter_ROBySO, l)));
                var criteria = string.Format(Constants.Criteria_GetROs_WithSOLanguageFilter_Template, languageFilters);
                tracer.WriteTrace(LogTraceLevel.Debug, criteria);
                #endregion

                // The same projection goes to both the reader and GetODataObjectFromReader, so
                // results are built with the shape they were queried with.
                var tpReader = GetEMOPReader(tp, null, queryParams, criteria);

                // Return all
                return GetODataObjectFromReader(queryParams, tpReader, tp);           
            }

        }

        public ejDataModel<EMObject> GetKBData(ODataQueryParams queryParams, IHttpContextAccessor httpContextAccessor)
        {

            #region Classes
            var mpKB = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_Knowledge_Article];
            #endregion

            #region Language Override

            // Expands the KB criteria with the portal's languages, matched against each article's
            // PrimaryLocaleID property.
            var criteriaKB = LanguageHelper.BuildExpressionWithLanguages(Constants.Criteria_GetKBWithLCIDFilter, "$Context/Property[Type='KB!System.Knowledge.Article']/PrimaryLocaleID$", sdkService);
            #endregion

            // Articles are read by class rather than by projection, so the result is built without
            // a type projection.
            var kbReader = GetEMOReader(mpKB, null, queryParams, criteriaKB, null);

            return GetODataObjectFromReader(queryParams, kbReader);
        }
        #endregion
    }
}
