/*
 * Builds the end-user service catalog from the management group. It reads published service
 * offerings filtered by the user's languages, the published request offerings related to one
 * service offering, and the fallback generic request offering. Request offerings are wrapped into
 * EMObject dictionaries and tagged with redirect settings, the user's templates and a favorite
 * flag. It also reads and writes per-user preference objects: favorites are toggled by creating or
 * removing a connection object, and recent use is upserted with a LastUsed timestamp and read back
 * as the ten newest. Callers set ServiceOfferingId or CategoryFilter before calling the
 * parameterless methods that read them, and most queries run inside sdkService.RunImpersonated.
 */
using Microsoft.EnterpriseManagement.Common;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Notifications;
using obsaLin.ITSMPortal.Shared.Helpers;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Shared.ServiceCatalog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jaldania.ITSMPortal.Shared.RO;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    /// <summary>
    /// Helper class for getting service catalog specific information
    /// </summary>
    public class ServiceCatalogHelper : PortalHelperBase
    {
        /// <summary>
        /// Read by GetServiceOffering, which throws when it is Guid.Empty, and by the parameterless
        /// GetRequestOfferingsByService, which returns an empty list when it is Guid.Empty; it must
        /// be set before either call.
        /// </summary>
        public Guid ServiceOfferingId { get; set; }
        /// <summary>
        /// When not Guid.Empty, GetServiceOfferings adds a Category equality clause to its
        /// criteria; leaving it at Guid.Empty returns offerings from every category.
        /// </summary>
        public Guid CategoryFilter { get; set; }

        /// <summary>
        /// Constructor for ServiceCatalogHelper
        /// </summary>
        /// <param name="httpContextAccessor"></param>
        public ServiceCatalogHelper(IHttpContextAccessor httpContextAccessor) : base(httpContextAccessor) 
        { 
        }

        // Workaround to override provided list of languages with Windows lang pack setting
        public static List<string> GetLanguagesForSO(ISdkService sdkService)
        {
            // The list is built in two phases: first the user's UI culture and each parent, e.g.
            // "de-CH" then "de", then every culture sharing the connection's three-letter Windows
            // language name. Callers turn each entry into a CultureName match, so the order only
            // affects the text of the query.
            List<string> langs = new List<string>();

            CultureInfo culture = sdkService.UserUICulture;
            // The walk ends once the parent chain reaches the invariant culture, which itself is
            // never added; if the UI culture is already invariant, this phase adds nothing.
            while (culture != CultureInfo.InvariantCulture)
            {
                langs.Add(culture.Name);
                culture = culture.Parent;
            }

            // A null or empty setting skips the second phase, leaving only the UI culture chain.
            string threeLangCode = sdkService.MG.ConnectionSettings.ThreeLetterWindowsLanguageName;
            if (!string.IsNullOrEmpty(threeLangCode))
            {
                // Every culture in the runtime's full list is scanned, so a neutral culture and
                // its regional variants that share one three-letter name are all added.
                IEnumerable<CultureInfo> cultures = CultureInfo.GetCultures(CultureTypes.AllCultures).Where(cult => cult.ThreeLetterWindowsLanguageName == threeLangCode);

                foreach (CultureInfo localeCode in cultures)
                {
                    if (localeCode != null)
                    {
                        string twoLetterCode = localeCode.Name;
                        // Only this phase checks for duplicates, so a culture already added from
                        // the UI chain is not added again.
                        if (!langs.Contains(twoLetterCode))
                        {
                            langs.Add(twoLetterCode);
                        }
                    }
                }
            }

            return langs;
        }

        /// <summary>
        /// Get a list of ServiceOfferingModels
        /// </summary>
        /// <returns>List of service offerings</returns>
        public List<ServiceOfferingModel> GetServiceOfferings()
        {
            // The result depends on the current user's UI culture and on CategoryFilter, and it is
            // produced inside the impersonated block, so the query runs as that user.
            using (Tracer trace = new Tracer("GetServiceOfferings"))
            {
                return sdkService.RunImpersonated(() =>
                {
                    List<EMObject> retList = new List<EMObject>();

                    ManagementPackClass groupServiceOfferingClass = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_ServiceOffering];
                    var langs = GetLanguagesForSO(sdkService);

                    // Each language becomes one equality term; for ["de-CH", "de"] this yields
                    // "CultureName = 'de-CH'" and "CultureName = 'de'".
                    var langExpression = langs.Select(l => $"CultureName = '{l}'").ToList();
                    // Continuing the example, the criteria become Status = '<published id>' and
                    // (CultureName = 'de-CH' or CultureName = 'de' or CultureName is null or
                    // CultureName = ''), so offerings with no culture set match every user. The D
                    // format writes the Guid with hyphens and no braces.
                    string criteriaExpression = string.Format("Status = '{0:D}' and ({1} or CultureName is null or CultureName = '')", Constants.Enum_System_Offering_StatusEnum_Published, string.Join(" or ", langExpression.ToArray()));
                    if (this.CategoryFilter != Guid.Empty)
                    {
                        // Appended after the parenthesised OR group, so the category clause
                        // narrows the whole language match instead of binding to its last term.
                        criteriaExpression = $"{criteriaExpression} and Category = '{this.CategoryFilter:D}'";
                    }
                    EnterpriseManagementObjectCriteria emoc = new EnterpriseManagementObjectCriteria(criteriaExpression, groupServiceOfferingClass);
                    IObjectReader<EnterpriseManagementObject> allPublishedServiceOfferingsReader = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(emoc, ObjectQueryOptions.Default);

                    List<ServiceOfferingModel> retServiceOfferings = new List<ServiceOfferingModel>();
                    foreach (EnterpriseManagementObject serviceOfferingEmo in allPublishedServiceOfferingsReader)
                    {
                        // Each offering object is converted once, in reader order, into a model
                        // that keeps the shared sdkService.
                        ServiceOfferingModel sofer = new ServiceOfferingModel(sdkService, serviceOfferingEmo);
                        retServiceOfferings.Add(sofer);
                    }

                    // OrderBy is a stable sort, so offerings with the same CategoryOrdinal keep
                    // the order in which the reader returned them.
                    return retServiceOfferings.OrderBy(m => m.CategoryOrdinal).ToList();
                });
            }
        }

        /// <summary>
        /// Get the Default request offering object
        /// </summary>
        /// <returns>A RO Model</returns>
        public RequestOfferingModel GetGenericRequest()
        {
            // Falls back in three steps: a generic request offering for the user's two-letter
            // language, then one for "EN", then the object with the fixed id
            // Constants.Other_GenericRequestDefaultId. Unlike the other queries here, this runs
            // outside RunImpersonated.
            using (Tracer trace = new Tracer("GetGenericRequest"))
            {
                ManagementPackClass roClass = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_RequestOffering];
                CultureInfo userCI = sdkService.UserUICulture;

                // For a UI culture of "fr-FR" the lookup uses "fr"; the helper uppercases the
                // formatted path, so the case of the code passed in does not change the match.
                EnterpriseManagementObject emoRo = GetGenericRequestOfferingObjectInternal(userCI.TwoLetterISOLanguageName, roClass);
                if (emoRo != null)
                {
                    trace.WriteTrace(LogTraceLevel.Debug, "Default request offering founded: {0}", emoRo.Id);
                    return new RequestOfferingModel(emoRo, sdkService, httpContextAccessor);
                }

                // Reached only when no published generic offering exists for the user's language.
                emoRo = GetGenericRequestOfferingObjectInternal("EN", roClass);
                if (emoRo != null)
                {
                    trace.WriteTrace(LogTraceLevel.Debug, "Default request offering founded: {0}", emoRo.Id);
                    return new RequestOfferingModel(emoRo, sdkService, httpContextAccessor);
                }

                trace.WriteTrace(LogTraceLevel.Debug, "Default request offering not founded. Return sealed.");

                // The last step fetches by id without a published-status check, and the result
                // goes to the model without a null test.
                emoRo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(Constants.Other_GenericRequestDefaultId, ObjectQueryOptions.Default);

                return new RequestOfferingModel(emoRo, sdkService, httpContextAccessor);
            }
        }

        /// <summary>
        /// Puts the language code into the generic request path template, uppercases the whole
        /// path, and places it into the published-by-path criteria. It returns the first match, or
        /// null when the reader is empty.
        /// </summary>
        private EnterpriseManagementObject GetGenericRequestOfferingObjectInternal(string languageTwoLatterCode, ManagementPackClass clRO)
        {
            using (Tracer trace = new Tracer("GetGenericRequestOfferingObjectInternal"))
            {
                trace.WriteTrace(LogTraceLevel.Debug, "Try to find generic request offering for language: {0}", languageTwoLatterCode);

                string template = string.Format(Constants.Other_GenericRequestPath, languageTwoLatterCode);
                string crit = string.Format(Constants.Criteria_GetPublishedRequestOfferingsByPath, template.ToUpper());
                EnterpriseManagementObjectCriteria criteria = new EnterpriseManagementObjectCriteria(crit, clRO, sdkService.MG);
                IObjectReader<EnterpriseManagementObject> reader = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(criteria, ObjectQueryOptions.Default);
                // When several offerings share the path, only the reader's first entry is used.
                if (reader.Count > 0)
                {
                    EnterpriseManagementObject emo = reader.GetData(0);
                    trace.WriteTrace(LogTraceLevel.Debug, "Request offering for language {0} founded: {1}", languageTwoLatterCode, emo.Id);
                    return emo;
                }

                return null;
            }
        }

        /// <summary>
        /// Get a single ServiceOfferingModel
        /// </summary>
        /// <returns>The service offering</returns>
        public ServiceOfferingModel GetServiceOffering()
        {
            // Requires ServiceOfferingId to be set; an empty id throws ArgumentException before
            // any query runs.
            if (this.ServiceOfferingId == Guid.Empty)
            {
                throw new ArgumentException("ServiceOfferingId");
            }

            ServiceOfferingModel retServiceOffering = null;
            // The object is fetched and the model is built while impersonated; retServiceOffering
            // is assigned inside the lambda, so it is only non-null after RunImpersonated returns.
            sdkService.RunImpersonated(() =>
            {

                EnterpriseManagementObject emo = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(this.ServiceOfferingId, ObjectQueryOptions.Default);
                retServiceOffering = new ServiceOfferingModel(sdkService, emo);
            });

            // LoadRelated runs after RunImpersonated returns, so it is not inside the impersonated
            // block.
            retServiceOffering.LoadRelated();

            return retServiceOffering;
        }

        /// <summary>
        /// Returns a map from request offering id to the current user's wrapped template objects,
        /// selected through the UserHasPreference relationship matched against the [me] token. When
        /// UseRequestOfferingTemplates is off, the map is empty and no query runs.
        /// </summary>
        private Dictionary<Guid, List<EMObject>> GetAllRequestOfferingsTemplates()
        {
            return sdkService.RunImpersonated(() =>
            {
                Dictionary<Guid, List<EMObject>> returnList = new Dictionary<Guid, List<EMObject>>();


                if (sdkService.PortalSettings.EndUserPortalSettings.UseRequestOfferingTemplates)
                {
                    EMOWraperPortal wrapper = new EMOWraperPortal(sdkService, true, false);
                    ManagementPackTypeProjection templatesType = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortalSupporting_RequestOfferingTemplate_ProjectionType];

                    ObjectProjectionCriteria criteria = new ObjectProjectionCriteria(@"<Criteria  xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
<Reference Id='System.SupportingItem.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='SupportingItem' />
  <Expression>
    <SimpleExpression>
      <ValueExpressionLeft>
        <GenericProperty Path=""$Context/Path[Relationship='SupportingItem!System.UserHasPreference' SeedRole='Target']$"">Id</GenericProperty>
      </ValueExpressionLeft>
      <Operator>Equal</Operator>
      <ValueExpressionRight>
        <Token>[me]</Token>
      </ValueExpressionRight>
    </SimpleExpression>
  </Expression>
</Criteria>", templatesType, sdkService.MG);

                    // Buffered retrieval with all properties, so each template object is wrapped
                    // with its full property set.
                    ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                    options.ObjectRetrievalMode = ObjectRetrievalOptions.Buffered;

                    ITypeProjectionComponent toEndpoint = templatesType["RequestOffering"];
                    // Adds the RequestOffering component so each projection carries its linked
                    // offering, which is needed for grouping below.
                    options.AddComponentsToRetrieve(templatesType["RequestOffering"]);
                    IObjectProjectionReader<EnterpriseManagementObject> srp = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria, options);


                    foreach (var srpItem in srp)
                    {
                        // Only the first linked offering is used; a template without one is
                        // skipped and does not appear in the map.
                        var to = srpItem[toEndpoint.TargetEndpoint].FirstOrDefault();
                        if (to != null)
                        {
                            // Creates the group the first time an offering id is seen, so one
                            // offering can collect several templates.
                            if (!returnList.ContainsKey(to.Object.Id))
                            {
                                returnList.Add(to.Object.Id, new List<EMObject>());
                            }

                            returnList[to.Object.Id].Add(wrapper.WrapObject(srpItem.Object));
                        }
                    }
                }

                return returnList;
            });
        }

        /// <summary>
        /// Returns the distinct ids of request offerings linked from the current user's favorite
        /// connection objects. The user is selected with the same [me] criteria used for templates.
        /// </summary>
        private List<Guid> GetFavoriteRequestOfferings()
        {
            return sdkService.RunImpersonated(() =>
            {
                List<Guid> returnList = new List<Guid>();

                ManagementPackTypeProjection favoriteRequestOfferingConnection = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortalSupporting_FavoriteOfferingConnection_ProjectionType];


                ObjectProjectionCriteria criteria = new ObjectProjectionCriteria(@"<Criteria  xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
<Reference Id='System.SupportingItem.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='SupportingItem' />
  <Expression>
    <SimpleExpression>
      <ValueExpressionLeft>
        <GenericProperty Path=""$Context/Path[Relationship='SupportingItem!System.UserHasPreference' SeedRole='Target']$"">Id</GenericProperty>
      </ValueExpressionLeft>
      <Operator>Equal</Operator>
      <ValueExpressionRight>
        <Token>[me]</Token>
      </ValueExpressionRight>
    </SimpleExpression>
  </Expression>
</Criteria>", favoriteRequestOfferingConnection, sdkService.MG);

                ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                options.ObjectRetrievalMode = ObjectRetrievalOptions.Buffered;

                ITypeProjectionComponent toEndpoint = favoriteRequestOfferingConnection["RequestOffering"];
                options.AddComponentsToRetrieve(favoriteRequestOfferingConnection["RequestOffering"]);
                IObjectProjectionReader<EnterpriseManagementObject> srp = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria, options);


                foreach (var srpItem in srp)
                {
                    // Takes the first RequestOffering component of each connection; the Contains
                    // check keeps each offering id only once even when several connections point
                    // to it.
                    var users = srpItem[toEndpoint.TargetEndpoint].FirstOrDefault();
                    if (users != null && !returnList.Contains(users.Object.Id))
                    {
                        returnList.Add(users.Object.Id);
                    }
                }

                return returnList;
            });
        }

        /// <summary>
        /// Lists the published request offerings directly related to the given service offering as
        /// wrapped objects. Optional keys are added only when they apply: IsRedirect, RedirectURL
        /// and IsRedirectToNewTab come from a redirect configuration, Templates comes from the
        /// user's templates, and _IsFavorite is set only as true.
        /// </summary>
        public List<EMObject> GetRequestOfferingsByService(Guid soId)
        {
            using (Tracer trace = new Tracer("GetRequestOfferingsByService"))
            {
                return sdkService.RunImpersonated(() =>
                {
                    List<EMObject> returnList = new List<EMObject>();

                    EMOWraperPortal wrapper = new EMOWraperPortal(sdkService, true, false);
                    // Templates and favorites are each loaded once before the loop, so the loop
                    // only does in-memory lookups per offering.
                    var allTemplates = GetAllRequestOfferingsTemplates();
                    var favoriteRo = GetFavoriteRequestOfferings();

                    ManagementPackClass roClass = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_System_RequestOffering];
                    ManagementPackRelationship soRelRo = sdkService.EmgCache.MPCache.RelationshipCache[Constants.Rel_System_ServiceOfferingRelatesToRequestOffering];

                    // OneLevel returns only offerings directly related through the
                    // service-offering-to-request-offering relationship, not deeper ones.
                    var ros = sdkService.MG.EntityObjects.GetRelatedObjects<EnterpriseManagementObject>(soId, soRelRo, TraversalDepth.OneLevel, ObjectQueryOptions.Default);

                    // With the redirect feature disabled, an empty dictionary stands in, so no
                    // offering receives redirect keys; otherwise the parser returns extension
                    // objects keyed by offering id.
                    var rorRedirectObjects = sdkService.PortalSettings.EndUserPortalSettings.DisableRedirectRoFeature
                        ? new Dictionary<Guid, EnterpriseManagementObject>()
                        : obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.ROParser.GetRequestOfferingExtensionObjects(ros);

                    foreach (EnterpriseManagementObject emoRo in ros)
                    {
                        ManagementPackEnumeration roStatus = emoRo[null, "Status"].Value as ManagementPackEnumeration;
                        // Offerings with no Status value or a status other than Published are
                        // dropped from the result.
                        if (roStatus != null && roStatus.Id == Constants.Enum_System_Offering_StatusEnum_Published) // Offering is published
                        {
                            EMObject miniRO = wrapper.WrapObject(emoRo);

                            // The redirect keys are added only when an extension object exists for
                            // this offering and its Configuration value is a string; otherwise the
                            // three keys are absent rather than false.
                            if (rorRedirectObjects.ContainsKey(emoRo.Id))
                            {
                                EnterpriseManagementObject emo = rorRedirectObjects[emoRo.Id];

                                if (emo != null)
                                {
                                    string xmlConfiguration = emo[null, "Configuration"].Value as string;
                                    if (xmlConfiguration != null)
                                    {
                                        RequestOfferingConfiguration roConfiguration = new RequestOfferingConfiguration(xmlConfiguration);

                                        miniRO.Add("IsRedirect", roConfiguration.IsRedirectRO);
                                        miniRO.Add("RedirectURL", roConfiguration.RedirectROUrl);
                                        miniRO.Add("IsRedirectToNewTab", roConfiguration.IsRedirectToNewTab);
                                    }
                                }
                            }

                            // The setting is checked again here, although
                            // GetAllRequestOfferingsTemplates already returns an empty map when it
                            // is off; a key with an empty list is never added.
                            if (sdkService.PortalSettings.EndUserPortalSettings.UseRequestOfferingTemplates)
                            {
                                if (allTemplates.ContainsKey(emoRo.Id) && allTemplates[emoRo.Id].Count > 0)
                                {
                                    miniRO.Add("Templates", allTemplates[emoRo.Id]);
                                }
                            }

                            // Non-favorites get no _IsFavorite key at all, so consumers must treat
                            // a missing key as false.
                            if (favoriteRo.Contains(emoRo.Id))
                            {
                                miniRO.Add("_IsFavorite", true);
                            }

                            returnList.Add(miniRO);
                        }
                    }

                    return returnList;
                });
            }
        }

        /// <summary>
        /// Get a list of request offerings of the current service offering
        /// </summary>
        /// <returns>List of request offerings</returns>
        public List<EMObject> GetRequestOfferingsByService()
        {
            // Unlike GetServiceOffering, an empty ServiceOfferingId gives an empty list instead of
            // an exception.
            using (Tracer trace = new Tracer("GetRequestOfferingsByService"))
            {
                if (this.ServiceOfferingId == Guid.Empty)
                {
                    return new List<EMObject>();
                }
                return GetRequestOfferingsByService(this.ServiceOfferingId);
            }
        }

        /// <summary>
        /// Returns the favorite state after the call: true when a favorite was created, false when
        /// one was removed. It also returns false without any change when there is no current user
        /// object.
        /// </summary>
        public bool ToggleFavoriteRo(Guid id)
        {

            if (sdkService.CacheHelper.EMOCurrentUser == null) { return false; }

            return sdkService.RunImpersonated(() =>
            {          
                var projType = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortalSupporting_FavoriteOfferingConnection_ProjectionType];
                // Constants.Criteria_GetFavoriteOffering is formatted with the offering id to find
                // existing favorite connections for it.
                ObjectProjectionCriteria criteria = new ObjectProjectionCriteria(string.Format(Constants.Criteria_GetFavoriteOffering,id), projType, sdkService.MG);
                ManagementPackClass clsFavRO = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_obsaLin_UserPreference_FavoriteRequestOffering];

                ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                options.ObjectRetrievalMode = ObjectRetrievalOptions.Buffered;

                ITypeProjectionComponent toEndpoint = projType["RequestOffering"];
                ITypeProjectionComponent fromEndpoint = projType["User"];
                options.AddComponentsToRetrieve(projType["RequestOffering"]);
                // Key properties of the favorite class are requested in addition to the
                // RequestOffering component.
                options.AddPropertyRangeToRetrieve(clsFavRO, clsFavRO.GetKeyProperties());
                IObjectProjectionReader<EnterpriseManagementObject> opr = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria, options);

                // If any match exists, only the first one is removed and the call reports the
                // offering as no longer a favorite.
                if (opr.Count > 0)
                {
                    var fav = opr.GetData(0);
                    sdkService.RemoveEmo(fav.Object);
                    return false;
                }
                else
                {
                    var newFav = new EnterpriseManagementObjectProjection(sdkService.MG, clsFavRO);
                    // Each new favorite gets a fresh FavoriteId, so two creations never share a
                    // value.
                    newFav.Object[null, "FavoriteId"].Value = Guid.NewGuid();

                    var ro = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(id, ObjectQueryOptions.Default);

                    // The offering and the current user object are attached to the projection's
                    // RequestOffering and User endpoints; Commit writes the new object and both
                    // links together.
                    newFav.Add(ro,toEndpoint.TargetEndpoint);
                    newFav.Add(sdkService.CacheHelper.EMOCurrentUser.Object, fromEndpoint.TargetEndpoint);
                    newFav.Commit();

                    return true;
                }

            });

        }

        /// <summary>
        /// Returns up to ten of the current user's most recently used offerings, newest first, with
        /// _IsFavorite set on favorites. It returns null, not an empty list, when there is no
        /// current user or no recent records.
        /// </summary>
        public List<EMObject> GetRecentRequestOfferings()
        {
            using (Tracer trace = new Tracer("GetRecentRequestOfferings"))
            {
                return sdkService.RunImpersonated(() =>
                {

                    EMOWraperPortal wrapper = new EMOWraperPortal(sdkService, true, false);

                    if (sdkService.CacheHelper.EMOCurrentUser == null) { return null; }

                    var favoriteRo = GetFavoriteRequestOfferings();

                    ManagementPackClass clsRecentRO = sdkService.EmgCache.MPCache.ClassCache[Constants.Class_Sylera_UserPreference_RecentOffering];
                    ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.None);
                    // The server-side limit of 10 combined with the LastUsed descending sort keeps
                    // only the ten newest preference records.
                    options.MaxResultCount = 10;
                    options.ObjectRetrievalMode = ObjectRetrievalOptions.Buffered;
                    ManagementPackProperty lastUsedProperty;
                    // A class without a LastUsed property cannot be sorted, so the call throws
                    // instead of returning unsorted data.
                    if (!clsRecentRO.TryGetProperty("LastUsed", out lastUsedProperty))
                    {
                        throw new Exception("unable to find property LastUsed in the class to get recent offerings");
                    }
                    options.AddSortProperty(lastUsedProperty, SortingOrder.Descending);

                    EnterpriseManagementObjectCriteria criteria = new EnterpriseManagementObjectCriteria(string.Format("User = '{0:D}'", sdkService.CacheHelper.EMOCurrentUser.Object.Id), clsRecentRO);
                    IObjectReader<EnterpriseManagementObject> reader = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(criteria, options);

                    // The count is clamped to at most ten; with 4 records this becomes GetRange(0,
                    // 4).
                    var rangeListRo = reader.GetRange(0, reader.Count < 10 ? reader.Count : 10);


                    // The records are sorted again by LastUsed on the client side and reduced to
                    // their Offering ids, giving the recency order used below.
                    var roIds = rangeListRo.OrderByDescending(emo => (DateTime)emo[null, "LastUsed"].Value).Select(emo => (Guid)emo[null, "Offering"].Value).ToList();
                    if (roIds.Count > 0)
                    {
                        List<EMObject> returnList = new List<EMObject>();
                        
                        // The offerings are fetched in one call by id, and OrderBy on each id's
                        // position in roIds puts them back in recency order. For ids [B, A],
                        // offering B comes first whatever order the reader returns them in.
                        foreach (var ro in sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(roIds,ObjectQueryOptions.Default).OrderBy(t=> roIds.IndexOf(t.Id)))
                        {
                            EMObject miniRO = wrapper.WrapObject(ro);
                            if (favoriteRo.Contains(ro.Id))
                            {
                                miniRO.Add("_IsFavorite", true);
                            }
                            returnList.Add(miniRO);
                        }

                        return returnList;
                    }
                    else
                    {
                        return null;
                    }

                });
            }
        }

        /// <summary>
        /// Returns the offerings linked from the current user's favorite connection objects, each
        /// wrapped with _IsFavorite set to true. Unlike GetFavoriteRequestOfferings, it does not
        /// remove offerings reached through more than one connection.
        /// </summary>
        public List<EMObject> GetFeaturedRequestOfferings()
        {
            using (Tracer trace = new Tracer("GetFeaturedRequestOfferings"))
            {
                return sdkService.RunImpersonated(() =>
                {

                    List<EMObject> returnList = new List<EMObject>();

                    EMOWraperPortal wrapper = new EMOWraperPortal(sdkService, true, false);

                    ManagementPackTypeProjection favoriteRequestOfferingConnection = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_obsaLin_ITSMPortalSupporting_FavoriteOfferingConnection_ProjectionType];

                    ObjectProjectionCriteria criteria = new ObjectProjectionCriteria(@"<Criteria  xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'>
<Reference Id='System.SupportingItem.Library' Version='7.5.1561.0' PublicKeyToken='31bf3856ad364e35' Alias='SupportingItem' />
  <Expression>
    <SimpleExpression>
      <ValueExpressionLeft>
        <GenericProperty Path=""$Context/Path[Relationship='SupportingItem!System.UserHasPreference' SeedRole='Target']$"">Id</GenericProperty>
      </ValueExpressionLeft>
      <Operator>Equal</Operator>
      <ValueExpressionRight>
        <Token>[me]</Token>
      </ValueExpressionRight>
    </SimpleExpression>
  </Expression>
</Criteria>", favoriteRequestOfferingConnection, sdkService.MG);

                    ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                    options.ObjectRetrievalMode = ObjectRetrievalOptions.Buffered;

                    ITypeProjectionComponent toEndpoint = favoriteRequestOfferingConnection["RequestOffering"];
                    options.AddComponentsToRetrieve(favoriteRequestOfferingConnection["RequestOffering"]);
                    // Requests every property of the linked offering's class, including inherited
                    // ones, so the wrapped objects carry full offering data.
                    options.AddPropertyRangeToRetrieve(toEndpoint.TargetType, ((ManagementPackClass)toEndpoint.TargetType).GetProperties(BaseClassTraversalDepth.Recursive));
                    IObjectProjectionReader<EnterpriseManagementObject> srp = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria, options);
                    foreach (var srpItem in srp)
                    {
                        // Connections without a linked offering are skipped.
                        var users = srpItem[toEndpoint.TargetEndpoint].FirstOrDefault();
                        if (users != null)
                        {
                            EMObject eMObject = wrapper.WrapObject(users.Object);
                            eMObject.Add("_IsFavorite", true);

                            returnList.Add(eMObject);
                        }
                    }


                    return returnList;
                });
            }
        }

        /// <summary>
        /// Records that the current user just used an offering, either by refreshing the existing
        /// preference record for that user and offering or by creating one.
        /// GetRecentRequestOfferings reads these records back.
        /// </summary>
        public void SetRecentRequestOffering(Guid offeringId)
        {
            using (Tracer trace = new Tracer("SetRecentRequestOffering"))
            {
                sdkService.RunImpersonated(() =>
                {

                    EMOWraperPortal wrapper = new EMOWraperPortal(sdkService, true, false);

                    // Without a current user object the call does nothing, because both the lookup
                    // and a new record need the user's id.
                    if (sdkService.CacheHelper.EMOCurrentUser == null) { return; }

                    // Looks up an existing record for this user and offering, so repeated use
                    // updates one record instead of adding more.
                    IObjectReader<EnterpriseManagementObject> reader = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(new EnterpriseManagementObjectCriteria(string.Format("User = '{0:D}' and Offering ='{1:D}'", sdkService.CacheHelper.EMOCurrentUser.Object.Id, offeringId), sdkService.EmgCache.MPCache.ClassCache[Constants.Class_Sylera_UserPreference_RecentOffering]), ObjectQueryOptions.Default);
                    EnterpriseManagementObject newOrFetchedRecentOffering = null;

                    if (reader.Count > 0)
                    {
                        // When several records match, only the first is refreshed.
                        newOrFetchedRecentOffering = reader.GetData(0);
                    }
                    else
                    {
                        newOrFetchedRecentOffering = new CreatableEnterpriseManagementObject(sdkService.MG, sdkService.EmgCache.MPCache.ClassCache[Constants.Class_Sylera_UserPreference_RecentOffering]);
                        newOrFetchedRecentOffering[null, "User"].Value = sdkService.CacheHelper.EMOCurrentUser.Object.Id;
                        newOrFetchedRecentOffering[null, "Offering"].Value = offeringId;
                    }

                    // The timestamp is stored in UTC; the recent list sorts on this value, so
                    // refreshing it moves the offering to the top.
                    newOrFetchedRecentOffering[null, "LastUsed"].Value = DateTime.UtcNow;
                    // Overwrite writes the record whether it was fetched or newly created, so one
                    // call covers both update and insert.
                    newOrFetchedRecentOffering.Overwrite();

                });
            }
        }

    }
}
