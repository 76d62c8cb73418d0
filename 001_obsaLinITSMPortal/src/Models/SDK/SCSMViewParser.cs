/*
 * Turns a management pack view's stored configuration into a query description (target class or
 * type projection, criteria XML, adapter names, query parameters, columns) and serves the view's
 * data from the management group. Callers get instances through CreateCached. The private
 * constructor runs ReadViewConfiguration, which branches on the view type name, fills the adapter
 * and parameter collections, resolves the target in GetCriteriaTypeItem, then parses columns and
 * view strings. GetViewEMObject(ODataQueryParams) dispatches on adapter names; its class and
 * type-projection reads run impersonated unless the view has the app-pool category. Instances are
 * shared through a cache, and some read paths change column state in place.
 */
using obsaLin.ITSMPortal.Areas.EndUser.Models;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Models.Cache;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.OData;
using obsaLin.ITSMPortal.Models.SDK.TreeView;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.AspNetCore.Http;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace obsaLin.ITSMPortal.Models.SDK
{
    /// <summary>
    /// Derives from ODataSdkQuery. It overrides GetEmopOptions and GetProjectionCriteria and calls
    /// the base reader helpers (GetEMOPReader, GetEMOReader, GetMultiTargetViewObjects and its
    /// paging variant, ReplaceTokens, AddEMOPPropertyToOptions) with the state it parsed from the
    /// view configuration.
    /// </summary>
    public class SCSMViewParser : ODataSdkQuery
    {
        /// <summary>
        /// Criteria XML taken from the view's Criteria node, with each $MPElement[...]$ reference
        /// already replaced by a GUID. It stays null when the configuration has no Criteria node or
        /// the view is not a grid or Kanban view. Readers then query without criteria, and
        /// GetProjectionCriteria falls back to the TypeProjectionCriteria parameter.
        /// </summary>
        private string queryCriteria;
        private ManagementPackView curView;
        private ManagementPack managementPack;
        internal string Configuration { get { return curView.Configuration; } }
        /// <summary>
        /// Element the view queries, chosen by GetCriteriaTypeItem: a ManagementPackClass, a
        /// ManagementPackTypeProjection, or, as a last resort, whatever the view's Target points
        /// to. Its runtime type picks the reader branch in every data method, and TargetClassName
        /// and TargetClassId read through it.
        /// </summary>
        private ManagementPackElement viewCriteriaTarget;
        private List<ColumnInfo> columns = new List<ColumnInfo>();
        /// <summary>
        /// Every attribute of the items-source support class element, as name to value.
        /// GetCriteriaTypeItem reads its FullUpdateAdapter entry to decide whether the view is
        /// multi-target. It stays empty for configurations without such an element.
        /// </summary>
        Dictionary<string, string> itemsSourceAttributes = new Dictionary<string, string>();
        /// <summary>
        /// Parameters of the items-source element. The key is the first attribute of each child
        /// entry, with element references resolved; the value is the second attribute. Keys looked
        /// up later include TypeProjectionId, TypeProjectionName, ManagementPackClassId,
        /// TargetClass, TypeProjectionIdsList, TypeProjectionCriteria, TemplateCriteria and
        /// '&lt;projection id&gt;.Criteria'. A repeated key makes Dictionary.Add throw during
        /// parsing.
        /// </summary>
        Dictionary<string, string> queryParameters = new Dictionary<string, string>();
        /// <summary>
        /// Value of the first attribute of each child under Data/Adapters, whatever that attribute
        /// is named, for example 'dataportal:EnterpriseManagementObjectAdapter'.
        /// GetViewEMObject(ODataQueryParams) picks its data path by testing this list for known
        /// adapter names.
        /// </summary>
        List<string> adapters = new List<string>();
        /// <summary>
        /// Property names from the AdditonalProperties presentation node, or null when the node is
        /// absent. When set, every name is added to the retrieval options of the class and
        /// type-projection readers, even though no column shows it.
        /// </summary>
        List<string> additionalProperies;
        /// <summary>
        /// Matches $MPElement[Name='alias!id']$ or the double-quoted form. The optional 'ref' group
        /// keeps the alias together with its '!', and 'id' holds the element name: for
        /// $MPElement[Name='Lib!Col1']$, ref is 'Lib!' and id is 'Col1'. ParseViewStringFromXML
        /// keeps only id, so the derived template reference carries no alias and is parsed against
        /// the view's own management pack.
        /// </summary>
        Regex mpRefRegex = new Regex("\\$MPElement\\[Name=[\"'](?'ref'.+?!)?(?'id'.+?)[\"']\\]\\$", RegexOptions.Compiled);
        /// <summary>
        /// Captures the namespace and assembly of a XAML clr-namespace URI:
        /// 'clr-namespace:My.Ns;assembly=My.Asm' gives group 1 'My.Ns' and group 2 'My.Asm'.
        /// ParseColumnsFromXML uses group 1 to turn a prefixed type name into a dotted one.
        /// </summary>
        Regex clrClassRegex = new Regex(@"clr-namespace:([\w\.]+);assembly=([\w\.]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private readonly ITypedMemoryCache<SCSMViewParser> viewCache;

        public Guid ViewTypeId { get { return curView.TypeID.Id; } }
        public string ViewTypeName { get; private set; }
        public string CustomViewType { get; private set; }

        /// <summary>
        /// Name of the class the view lists. For a type projection this is the projection's
        /// TargetType name, not the projection's own name. It is an empty string when no target is
        /// resolved or the target is another kind of element.
        /// </summary>
        public string TargetClassName
        {
            get
            {
                if (viewCriteriaTarget is ManagementPackClass)
                    return viewCriteriaTarget.Name;
                else if (viewCriteriaTarget is ManagementPackTypeProjection)
                    return ((ManagementPackTypeProjection)viewCriteriaTarget).TargetType.Name;
                return "";
            }
        }

        /// <summary>
        /// Id of the same class TargetClassName names, with Guid.Empty for a missing or unsupported
        /// target. GetViewEMObject(int, int) returns it to the client as TargetClassId.
        /// </summary>
        public Guid TargetClassId
        {
            get
            {
                if (viewCriteriaTarget is ManagementPackClass)
                    return ((ManagementPackClass)viewCriteriaTarget).Id;
                else if (viewCriteriaTarget is ManagementPackTypeProjection)
                    return ((ManagementPackTypeProjection)viewCriteriaTarget).TargetType.Id;
                return Guid.Empty;
            }
        }

        public string ViewDisplayName { get { return string.IsNullOrEmpty(curView.DisplayName) ? curView.Name : curView.DisplayName; } }
        /// <summary>
        /// Calls the DisplayNameOrdered extension only when a display name exists; otherwise the
        /// plain internal name is returned without that extension's processing.
        /// </summary>
        public string ViewDisplayNameOrdered
        {
            get
            {
                if (!string.IsNullOrEmpty(curView.DisplayName))
                    return curView.DisplayNameOrdered();
                return curView.Name;
            }
        }
        public Guid ViewId { get { return curView.Id; } }
        internal ManagementPackView View { get { return curView; } }
        /// <summary>
        /// Starts true. GetCriteriaTypeItem sets it false for a multi-target view when the portal
        /// setting DisableGroupingOnCombinedViews is on.
        /// </summary>
        public bool Groupable { get; private set; } = true;

        public List<ColumnInfo> Columns { get { return columns; } }
        public bool IsSideView { get; private set; }
        public bool IsMultiTarget { get; private set; }
        /// <summary>
        /// Set in the constructor when the view carries the run-under-app-pool category. When true,
        /// the class and type-projection reads skip RunImpersonated and pass the criteria through
        /// ReplaceTokens first. When false, they run impersonated with the criteria as parsed.
        /// </summary>
        public bool runUnderAppPool = false;


        public string WebViewUrl { get; private set; }

        public const string _loogerName = "SCSMViewParser";
        /// <summary>
        /// View language
        /// </summary>
        public string LanguageCode { get; private set; }

        /// <summary>
        /// Type projections of a multi-target view, filled lazily by UpdateAndGetAllTypeProjections
        /// from the TypeProjectionIdsList parameter. It stays null when that parameter is missing,
        /// so each later call repeats the lookup and gets null again.
        /// </summary>
        public List<ManagementPackTypeProjection> AllTypeProjections { get; private set; }
        public DateTime LastModified
        {
            get { return curView.LastModified; }
        }

        /// <summary>
        /// Loads the view by id on every call, even when a cached parser is reused. The other
        /// overload needs the view's current LastModified and connection language to decide whether
        /// the cached parser is still current.
        /// </summary>
        public static SCSMViewParser CreateCached(Guid viewId, ISdkService sdkService, ITypedMemoryCache<SCSMViewParser> viewCache, bool isSideView = false)
        {
            using (Tracer tracer = new Tracer())
            {
                ManagementPackView tempView = sdkService.MG.Presentation.GetView(viewId);
                return CreateCached(tempView, sdkService, viewCache, isSideView);
            }
        }        
        
        /// <summary>
        /// Returns the cached parser for the view unless it is missing, older than the view, or
        /// built under a different connection language; in those cases a fresh parser replaces the
        /// entry. Example: a parser built while the connection language was 'ENU' is rebuilt once
        /// the connection reports 'DEU'. IsSideView is written after the lookup, so the shared
        /// instance carries whichever flag the latest caller passed.
        /// </summary>
        public static SCSMViewParser CreateCached(ManagementPackView view, ISdkService sdkService, ITypedMemoryCache<SCSMViewParser> viewCache, bool isSideView = false)
        {
            using (Tracer tracer = new Tracer())
            {
                // The view id is formatted with 'B', which wraps the GUID in braces. Two calls for
                // the same view therefore build the same key and share one parser.
                string cacheKey = "_ViewDataPraser" + view.Id.ToString("B");

                if (!viewCache.TryGetValue(cacheKey, out SCSMViewParser parser)
                    || parser.LastModified < view.LastModified
                    || parser.LanguageCode != view.ManagementGroup.ConnectionSettings.ThreeLetterWindowsLanguageName)
                {
                    parser = new SCSMViewParser(view, sdkService, viewCache, isSideView);
                    viewCache.Set(cacheKey, parser);
                }
                parser.IsSideView = isSideView;
                return parser;
            }
        }

        private SCSMViewParser(Guid viewId, ISdkService sdkService, ITypedMemoryCache<SCSMViewParser> viewCache, bool isSideView)
            : this(sdkService.MG.Presentation.GetView(viewId), sdkService, viewCache, isSideView)
        {

        }

        /// <summary>
        /// Runs the whole parse inside the constructor. curView, LanguageCode and managementPack
        /// must be set before ReadViewConfiguration: parsing resolves element references against
        /// that pack, and CreateCached later compares LanguageCode. CustomViewType starts as the
        /// view type name and changes only for an overview view that hosts a web browser.
        /// </summary>
        private SCSMViewParser(ManagementPackView view, ISdkService sdkService, ITypedMemoryCache<SCSMViewParser> viewCache, bool isSideView)
            : base(sdkService)
        {
            using (Tracer tracer = new Tracer())
            {
                this.sdkService = sdkService;
                IsSideView = isSideView;
                LanguageCode = view.ManagementGroup.ConnectionSettings.ThreeLetterWindowsLanguageName;
                curView = view;
                tracer.WriteTrace(LogTraceLevel.Info, "Parse view '{0}' ({1}) ({2})", curView.Name, curView.DisplayName, view.Id);
                CustomViewType = ViewTypeName = curView.TypeID.GetElement().Name;
                tracer.WriteTrace(LogTraceLevel.Info, "ViewTypeName: {0}", ViewTypeName);

                managementPack = curView.GetManagementPack();
                // Compares each category's value id with the portal's run-under-app-pool
                // enumeration constant; any match sets the flag.
                runUnderAppPool = curView.GetCategories().Any(c => c.Value.Id == obsaLin.ITSMPortal.Shared.Helpers.Constants.Enum_obsaLin_ITSMPortal_Analyst_RunUnderAppPoolView);
                ReadViewConfiguration();
            }
        }

        /// <summary>
        /// Loads a folder and its subfolders sorted by display name. The same lambda serves both
        /// kinds of session; for anonymous sessions it runs through RunImpersonated.
        /// </summary>
        public static FolderModel GetFolderModel(ISdkService sdkService, Guid parentFolderId)
        {
            using (Tracer tracer = new Tracer())
            {
                Func<FolderModel> viewFunc = () =>
                {
                    ManagementPackElementCollection<ManagementPackFolder> subFolders = null;
                    ManagementPackFolder folder = null;

                    folder = sdkService.MG.Presentation.GetFolder(parentFolderId);
                    subFolders = folder.GetSubFolders();
                    return new FolderModel() { Folder = folder, SubFolders = subFolders.OrderBy(f => f.DisplayName).ToList() };
                };

                if (sdkService.IsAnonymous)
                    return sdkService.RunImpersonated(viewFunc);
                return viewFunc();
            }
        }

        /// <summary>
        /// Wraps the configuration fragment in a &lt;Configuration&gt; root, so several top-level
        /// elements still form one document and every XPath in this class can start at
        /// /Configuration. Malformed XML makes XmlDocument.Load throw, which aborts the
        /// constructor.
        /// </summary>
        private XPathNavigator GenerateNavigatorFromViewConfig(string viewConfig)
        {
            XmlDocument configDocument = new XmlDocument();
            configDocument.Load(new StringReader(string.Format(CultureInfo.InvariantCulture, "<Configuration>{0}</Configuration>", viewConfig)));
            XPathNavigator configurationNavigator = configDocument.CreateNavigator();
            return configurationNavigator;
        }

        /// <summary>
        /// Maps the prefixes used in this class's XPath expressions to fixed namespace URIs. XPath
        /// matches on the URI, so the stored configuration may use other prefixes than ns0, mux,
        /// ave and xaml as long as the URIs agree.
        /// </summary>
        private XmlNamespaceManager GenerateResolverFromConfig(XPathNavigator configurationNavigator)
        {
            XmlNamespaceManager resolver = new XmlNamespaceManager(configurationNavigator.NameTable);
            resolver.AddNamespace("ns0", "clr-namespace:Microsoft.EnterpriseManagement.UI.ViewFramework;assembly=Microsoft.EnterpriseManagement.UI.ViewFramework");
            resolver.AddNamespace("mux", "http://schemas.microsoft.com/SystemCenter/Common/UI/Views/GridView");
            resolver.AddNamespace("ave", "clr-namespace:obsaLin.SCSM.AdvancedViewEditor.ViewFramework;assembly=obsaLin.SCSM.AdvancedViewEditor");
            resolver.AddNamespace("xaml", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
            return resolver;
        }

        /// <summary>
        /// Reads the configuration once, from the constructor. Overview views with a web browser
        /// only record the URL. The work item calendar view only resolves its target. Grid and
        /// Kanban views parse adapters, items-source attributes, query parameters, target,
        /// criteria, additional properties, columns and view strings, in that order. Other view
        /// types, and overview views without a web browser, leave the parsed state empty.
        /// </summary>
        private void ReadViewConfiguration()
        {
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, "Web view config:\r\n{0}", Configuration);

                XPathNavigator configurationNavigator = GenerateNavigatorFromViewConfig(Configuration);

                if (configurationNavigator != null)
                {
                    XmlNamespaceManager resolver = GenerateResolverFromConfig(configurationNavigator);

                    #region Web view
                    // An overview view counts as a web view only when its content is a WebBrowser
                    // element. CustomViewType changes as soon as that element is found, so a
                    // WebBrowser without Source still reports the web view type, with WebViewUrl
                    // left null.
                    if (ViewTypeName == "OverviewType")
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Parse view as WPF view");
                        XPathNavigator webBrowserNavigator = configurationNavigator.SelectSingleNode("/Configuration/Presentation/Content/xaml:WebBrowser", resolver);
                        if (webBrowserNavigator != null)
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Parse view as web view");
                            //Same as web-view from http-source, but unable to detect from View Type Name
                            CustomViewType = "WebViewType";
                            // The empty namespace URI selects the unqualified Source attribute.
                            if (webBrowserNavigator.MoveToAttribute("Source", ""))
                            {
                                WebViewUrl = webBrowserNavigator.Value;
                                tracer.WriteTrace(LogTraceLevel.Debug, "Web view URL: {0}", WebViewUrl);
                                return;
                            }
                        }
                    }
                    #endregion
                    #region Work item calendar view
                    else if (ViewTypeName == "obsalin.WorkItemCalendarViewType")
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Parse view as work item calendar view");
                        // No adapters or query parameters are read for this type, so
                        // GetCriteriaTypeItem finds nothing and falls back to the view's Target.
                        // GetViewEMObject routes this view by its custom type name instead of by
                        // adapter.
                        GetCriteriaTypeItem();
                    }
                    #endregion
                    #region Grid view
                    else if (ViewTypeName == "GridViewType" || ViewTypeName == "Sylera.KanbanViewType")
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Parse view as grid view");
                        //get the adapter for the grid
                        XPathNavigator adaptersNavigator = configurationNavigator.SelectSingleNode("/Configuration/Data/Adapters", resolver);
                        //navigate to adapter children and get all configurations for grid loader action
                        foreach (XPathNavigator adapterNavigator in adaptersNavigator.SelectChildren(XPathNodeType.Element))
                        {
                            // Only the first attribute of each adapter element is read, whatever
                            // its name, so the adapter name must be written first. The Adapters
                            // node is expected to exist for grid and Kanban views.
                            adapterNavigator.MoveToFirstAttribute();
                            tracer.WriteTrace(LogTraceLevel.Debug, "Adapter attribute: '{0}'", adapterNavigator.Value);
                            adapters.Add(adapterNavigator.Value);
                        }

                        //get the support class with the itemsource attributes
                        XPathNavigator itemsSourceNavigator = configurationNavigator.SelectSingleNode("/Configuration/Data/ItemsSource/ns0:AdvancedListSupportClass", resolver); ;

                        // The support class is looked up in four places, in this order: the
                        // advanced class under ItemsSource, the custom advanced class under
                        // ItemsSource, the plain class directly under Data, and the plain class
                        // under ItemsSource. The first match wins.
                        if (itemsSourceNavigator == null)
                        {
                            itemsSourceNavigator = configurationNavigator.SelectSingleNode("/Configuration/Data/ItemsSource/ave:AdvancedListSupportClassCustom", resolver);
                        }
                        if (itemsSourceNavigator == null)
                        {
                            itemsSourceNavigator = configurationNavigator.SelectSingleNode("/Configuration/Data/ns0:ListSupportClass", resolver);
                        }
                        if (itemsSourceNavigator == null)
                        {
                            itemsSourceNavigator = configurationNavigator.SelectSingleNode("/Configuration/Data/ItemsSource/ns0:ListSupportClass", resolver);
                        }
                        if (itemsSourceNavigator != null)
                        {
                            //advanced list support class found, get all attributes
                            itemsSourceNavigator.MoveToFirstAttribute();
                            // Copies every attribute of the support class, including the
                            // FullUpdateAdapter entry that GetCriteriaTypeItem checks.
                            do
                            {
                                itemsSourceAttributes.Add(itemsSourceNavigator.Name, itemsSourceNavigator.Value);
                            }
                            while (itemsSourceNavigator.MoveToNextAttribute());

                            //go back to element name to get child elements
                            itemsSourceNavigator.MoveToParent();
                            // After the attribute loop, MoveToParent returns to the support class
                            // element, and MoveToChild steps into its first child element. The
                            // element children of that child are the parameter entries read below.
                            itemsSourceNavigator.MoveToChild(XPathNodeType.Element);
                            // Each entry gives its key in the first attribute and its value in the
                            // second, in document order. Example: attribute values
                            // 'TypeProjectionId' and "$MPElement[Name='X']$" give
                            // queryParameters["TypeProjectionId"] = "$MPElement[Name='X']$". Only
                            // the key goes through ProcessElementReferences here; the value keeps
                            // its reference text and is resolved where it is used.
                            foreach (XPathNavigator queryNavigator in itemsSourceNavigator.SelectChildren(XPathNodeType.Element))
                            {
                                queryNavigator.MoveToFirstAttribute();
                                string parameterKey = queryNavigator.Value;
                                queryNavigator.MoveToNextAttribute();
                                //process the MP element reference to TypeProjectionId
                                tracer.WriteTrace(LogTraceLevel.Debug, "Process reference '{0}'", parameterKey);
                                parameterKey = sdkService.ProcessElementReferences(parameterKey, managementPack);
                                tracer.WriteTrace(LogTraceLevel.Debug, "Processed reference '{0}'", parameterKey);
                                queryParameters.Add(parameterKey, queryNavigator.Value);
                            }
                        }

                        // The target is resolved after the items-source parsing, because
                        // GetCriteriaTypeItem reads itemsSourceAttributes and queryParameters. It
                        // is resolved before column parsing, because UpdateColumnProperty needs
                        // it.
                        GetCriteriaTypeItem();

                        // Unlike the other lookups, this XPath has no prefixes, so Criteria and
                        // its parent nodes must be in no namespace.
                        XPathNavigator criteriaNavigator = configurationNavigator.SelectSingleNode("/Configuration/Data/Criteria");
                        if (criteriaNavigator != null)
                        {
                            criteriaNavigator.MoveToChild(XPathNodeType.Element);
                            // A QueryCriteria wrapper in the criteria schema namespace holds the
                            // usable criteria in Criteria/FreeformCriteria/Freeform, and only that
                            // element's inner XML is kept. For any other first child, that child's
                            // inner XML becomes the criteria.
                            if (criteriaNavigator.Name == "QueryCriteria")
                            {
                                XmlNamespaceManager nsmgr = new XmlNamespaceManager(criteriaNavigator.NameTable);
                                nsmgr.AddNamespace("cr", "http://tempuri.org/Criteria.xsd");
                                XPathNavigator freeformNav = criteriaNavigator.SelectSingleNode("cr:Criteria/cr:FreeformCriteria/cr:Freeform", nsmgr);
                                queryCriteria = freeformNav.InnerXml;
                            }
                            else
                                queryCriteria = criteriaNavigator.InnerXml;

                            tracer.WriteTrace(LogTraceLevel.Debug, "raw queryCriteria:\r\n{0}", queryCriteria);
                            if (!string.IsNullOrEmpty(queryCriteria))
                            {
                                // Each $MPElement[...]$ reference is replaced by the GUID of the
                                // element it resolves to, so the criteria no longer depends on
                                // management pack aliases. The pattern is lazy, so two
                                // references on one line are matched separately.
                                queryCriteria = Regex.Replace(queryCriteria, "\\$MPElement\\[Name=['\"].+?[\"']\\]\\$", (m) =>
                                {
                                    // Each match is parsed against the view's management pack and
                                    // management group. Seed.Id.ToString() writes the GUID in the
                                    // hyphenated 'D' form.
                                    string r = m.ToString();
                                    Microsoft.EnterpriseManagement.Common.SeedPathElement seed = null;
                                    Microsoft.EnterpriseManagement.Common.SeedPathElement.TryParse(r, managementPack, sdkService.MG, out seed);
                                    return seed.Seed.Id.ToString();
                                });
                                tracer.WriteTrace(LogTraceLevel.Debug, "processed queryCriteria:\r\n{0}", queryCriteria);
                            }
                        }

                        // The XPath must match the node name exactly as AdditonalProperties. The
                        // node's outer XML is turned into a list of property names by
                        // AdditonalProperties.Serialize.
                        XPathNavigator additionalPropertiesNav = configurationNavigator.SelectSingleNode("/Configuration/Presentation/AdditonalProperties");
                        if (additionalPropertiesNav != null)
                        {
                            additionalProperies = AdditonalProperties.Serialize(additionalPropertiesNav.OuterXml);
                        }

                        // Columns are parsed before view strings because ParseViewStringFromXML
                        // replaces each parsed column's DisplayName, which at this point still
                        // holds a view-string id.
                        ParseColumnsFromXML(resolver, configurationNavigator);
                        ParseViewStringFromXML(configurationNavigator);
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// Chooses viewCriteriaTarget. If FullUpdateAdapter names one of the two multi-projection
        /// adapters, the view becomes multi-target and takes the first type projection from
        /// TypeProjectionIdsList. Otherwise the first query parameter that names a projection id,
        /// projection name, class id or class name (compared case-insensitively) decides. If
        /// nothing resolves, the view's own Target is used.
        /// </summary>
        private void GetCriteriaTypeItem()
        {
            using (Tracer tracer = new Tracer())
            {
                if (itemsSourceAttributes.ContainsKey("FullUpdateAdapter")
                    && (itemsSourceAttributes["FullUpdateAdapter"] == "dataportal:EnterpriseManagementObjectMultiProjectionAdapter" || itemsSourceAttributes["FullUpdateAdapter"] == "dataportal:SupportGroupAssigmentMultiProjectionAdapter"))
                {
                    tracer.WriteTrace(LogTraceLevel.Info, "Proceed as multi-target view");
                    IsMultiTarget = true;
                    viewCriteriaTarget = UpdateAndGetAllTypeProjections().FirstOrDefault();
                    Groupable = !sdkService.PortalSettings.DisableGroupingOnCombinedViews;
                }
                else
                {
                    tracer.WriteTrace(LogTraceLevel.Info, "Proceed as regular view");
                    // The loop stops at the first of the four recognised keys, so a view carrying
                    // both TypeProjectionId and TargetClass uses whichever the enumeration reaches
                    // first.
                    foreach (KeyValuePair<string, string> queryPair in queryParameters)
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "{0}: {1}", queryPair.Key, queryPair.Value);
                        if (string.Compare(queryPair.Key, "TypeProjectionId", true, CultureInfo.InvariantCulture) == 0)
                        {
                            Microsoft.EnterpriseManagement.Common.SeedPathElement seed = null;
                            Microsoft.EnterpriseManagement.Common.SeedPathElement.TryParse(queryPair.Value, managementPack, sdkService.MG, out seed);
                            viewCriteriaTarget = sdkService.MG.EntityTypes.GetTypeProjection(seed.Seed.Id);
                            break;
                        }
                        else if (string.Compare(queryPair.Key, "TypeProjectionName", true, CultureInfo.InvariantCulture) == 0)
                        {
                            // Name-based lookups build a criteria string of the form Name =
                            // '<value>' and take the first match. When nothing matches they give
                            // null, and the fallback below applies.
                            ManagementPackTypeProjectionCriteria criteria = new ManagementPackTypeProjectionCriteria(string.Format("Name = '{0}'", queryPair.Value));
                            viewCriteriaTarget = sdkService.MG.EntityTypes.GetTypeProjections(criteria).FirstOrDefault();
                            break;
                        }
                        else if (string.Compare(queryPair.Key, "ManagementPackClassId", true, CultureInfo.InvariantCulture) == 0)
                        {
                            Microsoft.EnterpriseManagement.Common.SeedPathElement seed = null;
                            Microsoft.EnterpriseManagement.Common.SeedPathElement.TryParse(queryPair.Value, managementPack, sdkService.MG, out seed);
                            viewCriteriaTarget = seed.Seed.GetElement();
                            break;
                        }
                        else if (string.Compare(queryPair.Key, "TargetClass", true, CultureInfo.InvariantCulture) == 0)
                        {
                            ManagementPackClassCriteria criteria = new ManagementPackClassCriteria(string.Format("Name = '{0}'", queryPair.Value));
                            viewCriteriaTarget = sdkService.MG.EntityTypes.GetClasses(criteria).FirstOrDefault();
                            break;
                        }
                    }
                }
                if (viewCriteriaTarget == null)
                    viewCriteriaTarget = curView.Target.GetElement();

                tracer.WriteTrace(LogTraceLevel.Info, "viewCriteriaTarget: {0}", viewCriteriaTarget?.Name);
            }
        }

        /// <summary>
        /// Builds one ColumnInfo per child of the ColumnCollection. Each attribute is converted
        /// with ValueAs and copied, by reflection, to the public ColumnInfo property of the same
        /// name. Child elements are copied as inner XML to the property named after
        /// 'prefix:Column.'. Attributes and elements without a matching property are logged and
        /// ignored. A failed conversion leaves that property at its default, and the column is
        /// still added.
        /// </summary>
        private void ParseColumnsFromXML(XmlNamespaceManager resolver, XPathNavigator configurationNavigator)
        {
            using (Tracer tracer = new Tracer())
            {
                XPathNavigator columnCollection = configurationNavigator.SelectSingleNode("/Configuration/Presentation/Columns/mux:ColumnCollection", resolver);
                if (columnCollection == null)
                    return;

                // The resolver starts from the four fixed prefixes and adds the prefixes declared
                // on the ColumnCollection element itself (Local scope). Prefixes declared only on
                // ancestors are not added, so values using them are not rewritten below.
                XmlNamespaceManager nsmgr = GenerateResolverFromConfig(columnCollection);

                var codeClassNamespaces = columnCollection.GetNamespacesInScope(XmlNamespaceScope.Local);
                foreach (var ns in codeClassNamespaces.Keys)
                {
                    nsmgr.AddNamespace(ns, codeClassNamespaces[ns]);
                }

                foreach (XPathNavigator columnNavigator in columnCollection.SelectChildren(XPathNodeType.Element))
                {
                    ColumnInfo column = new ColumnInfo();
                    columnNavigator.MoveToFirstAttribute();
                    do
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Processing ColumnInfo's property '{0}'", columnNavigator.Name);
                        PropertyInfo colPropertyInfo = typeof(ColumnInfo).GetProperty(columnNavigator.Name);
                        if (colPropertyInfo != null)
                        {
                            try
                            {
                                Object val = columnNavigator.ValueAs(colPropertyInfo.PropertyType, nsmgr);
                                tracer.WriteTrace(LogTraceLevel.Info, "Raw ColumnInfo's property '{0}': {1}", columnNavigator.Name, val);
                                // Rewrites prefixed values whose prefix is declared. Example: with
                                // xmlns:s bound to 'clr-namespace:System;assembly=mscorlib', the
                                // value 's:String' becomes 'System.String'; with a prefix bound to
                                // a non-clr URI it becomes just 'String'. A value whose text
                                // before the first colon is not a known prefix, or that starts
                                // with a colon, stays as it is.
                                if (val is string strVal && strVal.IndexOf(":") > 0)
                                {
                                    var prefix = strVal.Substring(0, strVal.IndexOf(":"));
                                    var ns = nsmgr.LookupNamespace(prefix);

                                    if (!string.IsNullOrEmpty(ns))
                                    {
                                        val = strVal.Substring(strVal.IndexOf(":") + 1);
                                        var codeC = clrClassRegex.Match(ns);
                                        if (codeC.Success)
                                            val = strVal.Replace(prefix + ":", codeC.Groups[1].Value + ".");
                                    }
                                }
                                tracer.WriteTrace(LogTraceLevel.Info, "Processed ColumnInfo's property '{0}': {1}", columnNavigator.Name, val);
                                colPropertyInfo.SetValue(column, val);
                            }
                            catch (Exception ex)
                            {
                                tracer.WriteExceptionTrace(ex, "Unable to get value for column {0}", columnNavigator.Name);
                            }
                        }
                        else
                            tracer.WriteTrace(LogTraceLevel.Info, "ColumnInfo's property '{0}' not defined in the model", columnNavigator.Name);
                    } while (columnNavigator.MoveToNextAttribute());

                    //parse sub-elements (CustomConfiguration)
                    if (columnNavigator.MoveToParent() && columnNavigator.MoveToChild(XPathNodeType.Element))
                    {
                        // After the attribute loop the navigator sat on the last attribute, so it
                        // moved back to the column element before stepping into the element
                        // children. An element named 'x:Column.CustomConfiguration' maps to the
                        // CustomConfiguration property and receives its inner XML as a string. An
                        // unprefixed element name is looked up unchanged.
                        do
                        {
                            tracer.WriteTrace(LogTraceLevel.Debug, "Inner column property {0}", columnNavigator.Name);
                            string innerColumnPropName = columnNavigator.Name;
                            if (!string.IsNullOrEmpty(columnNavigator.Prefix))
                                innerColumnPropName = innerColumnPropName.Replace(columnNavigator.Prefix + ":Column.", "");
                            PropertyInfo colPropertyInfo = typeof(ColumnInfo).GetProperty(innerColumnPropName);
                            if (colPropertyInfo != null)
                            {
                                Object val = columnNavigator.InnerXml;
                                colPropertyInfo.SetValue(column, val);
                            }
                        } while (columnNavigator.MoveToNext());
                    }

                    //if main target defined (for non multi-target view) fill missing params
                    if (viewCriteriaTarget != null && !string.IsNullOrEmpty(column.Property))
                    {
                        // Resolution happens at parse time, so every column that has a Property
                        // carries its resolved type and enum data before any read runs.
                        UpdateColumnProperty(column, viewCriteriaTarget);
                    }

                    tracer.WriteTrace(LogTraceLevel.Debug, "Adding column {0}", column.Name);
                    columns.Add(column);
                }
            }
        }

        /// <summary>
        /// Resolves column.Property against a class or type projection and fills ScsmProperty,
        /// PropertyType, EnumTypeId, EnumProperty and DataType. It returns true only when a
        /// property was found. For a multi-binding column it first resolves each inner column,
        /// trying every projection of a multi-target view until one resolves, and then rewrites the
        /// outer column's Property into a pipe-joined list.
        /// </summary>
        private bool UpdateColumnProperty(ColumnInfo column, ManagementPackElement curViewCriteriaTarget)
        {
            using (Tracer tracer = new Tracer())
            {
                column.ScsmProperty = GetPropertyByGridField(column.Property, curViewCriteriaTarget, out string realProperty);

                bool isValidCol = column.ScsmProperty != null;

                if (column.ScsmProperty == null)
                {
                    // this could be a 'generic' property. Indicate this by stripping the '$' signs if any.
                    string genericProperty = realProperty.Trim('$');
                    tracer.WriteTrace(LogTraceLevel.Info, "Property not found, try to proceed as generic with property name '{0}'", genericProperty);
                    if (genericProperty == "Class")
                    {
                        column.PropertyType = ManagementPackEntityPropertyTypes.@string;
                        column.AllowFilter = false;
                    }
                    else
                        tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find generic property '{0}' from string '{1}'", genericProperty, column.Property);

                }
                else if (column.ScsmProperty.IsGeneric)
                {
                    column.PropertyType = ColumnInfo.GetColumnType(column.ScsmProperty.Generic.SystemType);
                }
                else
                {
                    // In a multi-target view, an enum property addressed without a '.' keeps the
                    // PropertyType it already had. 'Status' would keep it, while
                    // 'Status.DisplayName' takes the enum type.
                    if (!IsMultiTarget || column.ScsmProperty.Regular.Type != ManagementPackEntityPropertyTypes.@enum || column.Property.LastIndexOf(".") >= 0)
                        column.PropertyType = column.ScsmProperty.Regular.Type;

                    // For enums, EnumProperty becomes the path before the last dot, so
                    // 'Status.DisplayName' gives 'Status'. Multi-binding columns skip EnumTypeId.
                    // A column that is an enum only by its XML setting, addressed without a dot
                    // and resolving to a non-enum property, is turned back into a string column
                    // with no EnumProperty.
                    if (column.PropertyType == ManagementPackEntityPropertyTypes.@enum)
                    {
                        if (!(column.CustomConfiguration is MultiBindingCustomColumnConfiguration))
                            column.EnumTypeId = column.ScsmProperty.Regular.EnumType.Id;
                        if (column.Property.LastIndexOf(".") >= 0)
                            column.EnumProperty = column.Property.Substring(0, column.Property.LastIndexOf("."));
                        else if (column.ScsmProperty == null || (column.ScsmProperty != null && column.ScsmProperty.Regular.Type != ManagementPackEntityPropertyTypes.@enum))
                        {
                            column.EnumProperty = "";
                            column.PropertyType = ManagementPackEntityPropertyTypes.@string;
                        }
                    }
                }

                if (column.PropertyType == ManagementPackEntityPropertyTypes.@bool)
                {
                    column.DataType = typeof(Boolean).FullName;
                }

                // Example: inner columns 'AssignedTo/DisplayName' and an enum 'Status.DisplayName'
                // (EnumProperty 'Status') give SortingProperty 'AssignedTo|Status' and Property
                // 'AssignedTo|Status.Value'. The outer column becomes an enum with Guid data only
                // when every inner column resolved to an enum.
                if (column.CustomConfiguration is MultiBindingCustomColumnConfiguration customConfig)
                {
                    var allProjections = IsMultiTarget ? UpdateAndGetAllTypeProjections() : new List<ManagementPackTypeProjection>();
                    foreach (ColumnInfo col in customConfig.Properties)
                    {
                        if (IsMultiTarget)
                        {
                            foreach (ManagementPackTypeProjection tp in allProjections)
                            {
                                ScsmPropertyAbsract propDescription = GetPropertyByGridField(col.Property, tp, out _);
                                if (UpdateColumnProperty(col, tp))
                                    break;
                            }
                        }
                        else
                            UpdateColumnProperty(col, viewCriteriaTarget);
                    }
                    column.SortingProperty = column.Property = string.Join("|", customConfig.Properties.Select(pr => (string.IsNullOrEmpty(pr.EnumProperty) ? pr.Property : pr.EnumProperty).Replace("/Value", "").Replace("/DisplayName", "")).ToArray());
                    column.Property += ".Value";

                    if (customConfig.Properties.All(p => p.PropertyType == ManagementPackEntityPropertyTypes.@enum))
                    {
                        column.PropertyType = ManagementPackEntityPropertyTypes.@enum;
                        column.DataType = typeof(Guid).FullName;
                    }
                }

                return isValidCol;

            }
        }

        /// <summary>
        /// Replaces each column's DisplayName, which holds a ViewString ID, with the localized text
        /// of the string resource that ViewString references. It also looks for a companion
        /// resource named '&lt;element id&gt;_PortalHTMLTemplate' and puts its Description into the
        /// column's HtmlTemplate. Columns without a matching ViewString keep their DisplayName.
        /// </summary>
        private void ParseViewStringFromXML(XPathNavigator configurationNavigator)
        {
            using (Tracer tracer = new Tracer())
            {
                XPathNavigator viewStringsNavigator = configurationNavigator.SelectSingleNode("/Configuration/Presentation/ViewStrings");
                if (viewStringsNavigator != null)
                {
                    foreach (ColumnInfo column in columns)
                    {
                        if (!string.IsNullOrEmpty(column.DisplayName))
                        {
                            XPathNavigator curViewStringNavigator = viewStringsNavigator.SelectSingleNode(String.Format("ViewString[@ID='{0}']", column.DisplayName));
                            if (curViewStringNavigator != null)
                            {
                                try
                                {
                                    // A null result leaves the ID in DisplayName, while an
                                    // exception from the lookup blanks it.
                                    ManagementPackDisplayString res = GetManagementPackDisplayString(curViewStringNavigator.Value);
                                    if (res != null) column.DisplayName = res.Name;
                                }
                                catch (Exception ex)
                                {
                                    column.DisplayName = "";
                                    tracer.WriteExceptionTrace(ex, "DisplayString not found: " + curViewStringNavigator.Value);
                                }
                                // Example: "$MPElement[Name='Lib!ColTitle']$" becomes
                                // "$MPElement[Name=\"ColTitle_PortalHTMLTemplate\"]$", dropping
                                // the alias. The template lookup runs even when the display-name
                                // lookup failed. When the reference does not parse, HtmlTemplate
                                // stays unset.
                                string HTMLTemplateMpElementValue = mpRefRegex.Replace(curViewStringNavigator.Value, "$MPElement[Name=\"${id}_PortalHTMLTemplate\"]$");
                                ManagementPackDisplayString htmlTemplateDisplayString = GetManagementPackDisplayString(HTMLTemplateMpElementValue);
                                if (htmlTemplateDisplayString != null)
                                    column.HtmlTemplate = htmlTemplateDisplayString.Description;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves an element reference to a string resource and returns its display string.
        /// Languages are tried in order: the user's UI language from sdkService, then the
        /// management pack's default language, then each language pack other than the default and
        /// active ones. It returns null when the reference does not parse or the resource cannot be
        /// loaded. When every language fails, the exception from the default-language attempt is
        /// rethrown.
        /// </summary>
        private ManagementPackDisplayString GetManagementPackDisplayString(string mpElementRefString)
        {
            Microsoft.EnterpriseManagement.Common.SeedPathElement seed = null;
            if (Microsoft.EnterpriseManagement.Common.SeedPathElement.TryParse(mpElementRefString, managementPack, sdkService.MG, out seed))
            {
                ManagementPackStringResource res;
                try
                {
                    res = sdkService.MG.Presentation.GetStringResource(seed.Seed.Id);
                }
                catch
                {
                    return null;
                }

                try
                {
                    return res.GetDisplayString(sdkService.UserUICulture.ThreeLetterWindowsLanguageName);
                }
                catch
                {
                    var mp = res.GetManagementPack();
                    try
                    {
                        return res.GetDisplayString(mp.DefaultLanguageCode);
                    }
                    catch (Exception)
                    {

                        foreach (ManagementPackLanguagePack pack in mp.GetLanguagePacks())
                        {
                            if (pack.Name != mp.DefaultLanguageCode && pack.Name != mp.ActiveLanguageCode)
                            {
                                try
                                {
                                    return res.GetDisplayString(pack.Name);
                                }
                                catch
                                {
                                    continue;
                                }
                            }
                        }
                        throw;
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Resolves 'alias!id' through the view pack's reference with that alias, or a bare 'id' in
        /// the view's own pack, to a string resource name. The culture chain matches
        /// GetManagementPackDisplayString, except that it starts from the thread's
        /// CultureInfo.CurrentUICulture. If all languages fail, it throws ObjectNotFoundException
        /// wrapping the default-language error. Only the part after the first '!' is the id, so
        /// 'a!b!c' looks up 'b'.
        /// </summary>
        private string GetViewStringValue(string Identifier)
        {
            string[] identifierArr = Identifier.Split('!');
            string id = "";
            ManagementPack curMp = managementPack;
            if (identifierArr.Length > 1)
            {
                ManagementPackReference curReference = managementPack.References[identifierArr[0]];
                curMp = sdkService.MG.ManagementPacks.GetManagementPack(curReference.Id);
                id = identifierArr[1];
            }
            else
            {
                id = identifierArr[0];
            }
            ManagementPackStringResource curStringResource = curMp.GetStringResource(id);
            try
            {
                return curStringResource.GetDisplayString(CultureInfo.CurrentUICulture).Name;
            }
            catch
            {
                try
                {
                    return curStringResource.GetDisplayString(curMp.DefaultLanguageCode).Name;
                }
                catch (Exception ex)
                {
                    string sValue = null;
                    foreach (ManagementPackLanguagePack pack in curMp.GetLanguagePacks())
                    {
                        if (pack.Name != curMp.DefaultLanguageCode && pack.Name != curMp.ActiveLanguageCode)
                        {
                            try
                            {
                                sValue = curStringResource.GetDisplayString(pack.Name).Name;
                                break;
                            }
                            catch
                            {
                                continue;
                            }
                        }
                    }
                    if (sValue == null)
                        throw new ObjectNotFoundException("DisplayString not found: " + Identifier + " in " + curMp.Name, ex);
                    else
                        return sValue;
                }
            }
        }

        /// <summary>
        /// Reads one page of objects for GetViewEMObject(int, int). Multi-target views return an
        /// empty list with a total of 0. The readers are locals that start null, so each call
        /// builds the query options and criteria again. Both branches may rewrite column.Property
        /// and EnumProperty in place. count is clamped to the rows left: index 40, count 20 and 50
        /// matching objects give count 10.
        /// </summary>
        [Obsolete("Please use GetViewEMObject method instead")]
        private List<EMObject> GetDataFromSDK(int index, ref int count, out int totalCount)
        {
            using (Tracer tracer = new Tracer())
            {
                if (IsMultiTarget)
                {
                    totalCount = 0;
                    return new List<EMObject>();
                }

                IObjectProjectionReader<EnterpriseManagementObject> objectProjectionReader = null;
                IObjectReader<EnterpriseManagementObject> objectReader = null;
                EMOWraperPortal emoWrapper = new EMOWraperPortal(sdkService, true);

                if (!IsMultiTarget && viewCriteriaTarget == null)
                    throw new ArgumentNullException("viewCriteriaTarget");

                if (viewCriteriaTarget is ManagementPackTypeProjection)
                {
                    if (index == 0 || objectProjectionReader == null)
                    {
                        ManagementPackTypeProjection tpCurrent = (ManagementPackTypeProjection)viewCriteriaTarget;
                        ObjectQueryOptions queryOpt = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                        queryOpt.ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered;

                        // Properties are looked up on the projection's TargetConstraint when it
                        // has one, otherwise on its TargetType.
                        ManagementPackClass clTarget = (tpCurrent.TargetConstraint != null) ? tpCurrent.TargetConstraint : (ManagementPackClass)tpCurrent.TargetType;
                        foreach (ColumnInfo column in columns)
                        {
                            if (String.IsNullOrWhiteSpace(column.DisplayMemberBinding) || !String.IsNullOrWhiteSpace(column.CellTemplate))
                            {
                                column.Property = "";
                                tracer.WriteTrace(LogTraceLevel.Info, "Skip column {0} because DisplayMemberBinding is empty or CellTemplate is not empty.", column.Name);
                                continue;
                            }
                            // In the class branch column.Property is emptied only for skipped
                            // columns, so the generic check and the split there see the bound
                            // property.
                            if (Regex.Match(column.Property, "^\\$.+\\$$").Success)
                            {
                                tracer.WriteTrace(LogTraceLevel.Info, "Skip column {0} because is looks like Generic: {1} ", column.Name, column.Property);
                                continue;
                            }
                            // Splits on both '.' and '/': 'FirstScheduledRun/Value' gives
                            // ['FirstScheduledRun', 'Value'], and 'Status.DisplayName' gives
                            // ['Status', 'DisplayName']. A path containing the generic '$Class$'
                            // segment adds nothing to the options.
                            string[] propertyParts = column.Property.Split(new string[] { ".", "/" }, StringSplitOptions.RemoveEmptyEntries);
                            if (propertyParts.Contains("$Class$"))
                                continue;

                            // A null result means the first part is not a property of the class. A
                            // single-part path is then an error, while a longer path is tried as
                            // projection components.
                            ManagementPackProperty prop = clTarget.AddPropertyToRetriev(propertyParts[0], queryOpt);
                            if (prop != null)
                            {
                                // Valid property retrieved.
                                if (propertyParts.Length > 1)
                                {
                                    // Overwrites the values UpdateColumnProperty set at parse
                                    // time: 'Status.DisplayName' now leaves Property 'Status' and
                                    // EnumProperty 'DisplayName' on the cached column.
                                    column.Property = propertyParts[0];
                                    column.EnumProperty = propertyParts[1];
                                }
                            }
                            else
                            {
                                if (propertyParts.Length == 1)
                                {
                                    // No valid property found and there is only ONE (1) property in the original string.
                                    tracer.WriteTrace(LogTraceLevel.Error, "Can't find property '{0}' in class '{1}'. Based property value: '{2}'", propertyParts[0], clTarget.Name, column.Property);
                                    throw new Microsoft.EnterpriseManagement.Common.ObjectNotFoundException(typeof(ManagementPackProperty), propertyParts[0]);
                                }
                                else
                                {
                                    // No valid property found but there are MORE properties in the original string, 
                                    // e.g. FirstScheduledRun/Value, which is valid for a type projection because there is a projection component with that name
                                    // For this situation we need to retrieve at least the base property (e.g. FirstScheduledRun) that has a projection component
                                    ITypeProjectionComponent projComp = null;
                                    // Every part except the last is looked up as a component
                                    // directly on the projection, not on a nested component. Each
                                    // component found is added once to the components to retrieve.
                                    for (int i = 0; i < propertyParts.Length - 1; i++)
                                    {
                                        projComp = tpCurrent[propertyParts[i]];

                                        if (projComp != null && !queryOpt.ProjectionComponentsToRetrieve.Contains(projComp))
                                        {
                                            queryOpt.AddComponentsToRetrieve(projComp);
                                        }
                                    }
                                }
                            }
                        }

                        ObjectProjectionCriteria criteria;

                        // Without view criteria the reader returns every object of the projection.
                        // Otherwise the criteria XML is parsed against the view's management pack.
                        if (string.IsNullOrEmpty(queryCriteria))
                            criteria = new ObjectProjectionCriteria((ManagementPackTypeProjection)tpCurrent);
                        else
                            criteria = new ObjectProjectionCriteria(queryCriteria, tpCurrent, managementPack, sdkService.MG);

                        objectProjectionReader = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(criteria, queryOpt);
                    }
                    totalCount = objectProjectionReader.Count;
                    if (index + count > totalCount)
                        count = totalCount - index;
                    return new List<EMObject>((IEnumerable<EMObject>)emoWrapper.WrapEmopReader(objectProjectionReader.GetRange(index, count), (ManagementPackTypeProjection)viewCriteriaTarget));
                }

                else if (viewCriteriaTarget is ManagementPackClass)
                {
                    if (index == 0 || objectReader == null)
                    {
                        ObjectQueryOptions queryOpt = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                        ManagementPackClass clTarget = (ManagementPackClass)viewCriteriaTarget;

                        foreach (ColumnInfo column in columns)
                        {
                            // Property is cleared only for skipped columns, so bound columns
                            // keep their property for the split below.
                            if (String.IsNullOrWhiteSpace(column.DisplayMemberBinding) || !String.IsNullOrWhiteSpace(column.CellTemplate))
                            {
                                column.Valid = false;
                                column.Property = "";
                                tracer.WriteTrace(LogTraceLevel.Info, "Skip column {0} because DisplayMemberBinding is empty or CellTemplate is not empty.", column.Name);
                                continue;
                            }
                            if (Regex.Match(column.Property, "^\\$.+\\$$").Success)
                            {
                                tracer.WriteTrace(LogTraceLevel.Info, "Skip column {0} because is looks like Generic: {1} ", column.Name, column.Property);
                                continue;
                            }

                            // Only '.' separates parts here, so a '/' path stays one name. A bound
                            // column whose Property is empty or only dots throws
                            // ArgumentOutOfRangeException, and a first part unknown to the class
                            // throws ObjectNotFoundException, so one such column fails the whole
                            // page.
                            string[] propParts = column.Property.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                            if (propParts.Length == 0)
                                throw new ArgumentOutOfRangeException("propParts", string.Format("Unable to find property for column '{0}', binding: '{1}'", column.DisplayName, column.DisplayMemberBinding));
                            ManagementPackProperty prop = clTarget.AddPropertyToRetriev(propParts[0], queryOpt);
                            if (prop != null)
                            {
                                if (propParts.Length > 1)
                                {
                                    column.Property = propParts[0];
                                    column.EnumProperty = propParts[1];
                                }
                            }
                            else
                            {
                                tracer.WriteTrace(LogTraceLevel.Error, "Can't find property '{0}' in class '{1}'. Based property value: '{2}'", propParts[0], clTarget.Name, column.Property);
                                throw new Microsoft.EnterpriseManagement.Common.ObjectNotFoundException(typeof(ManagementPackProperty), propParts[0]);
                            }
                        }

                        // The return value is not checked for additional properties, unlike column
                        // properties, so a name the class lacks does not stop the read here.
                        if (additionalProperies != null)
                            foreach (var propName in additionalProperies)
                            {
                                clTarget.AddPropertyToRetriev(propName, queryOpt);
                            }

                        if (string.IsNullOrEmpty(queryCriteria))
                            objectReader = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>((ManagementPackClass)viewCriteriaTarget, queryOpt);
                        else
                        {
                            EnterpriseManagementObjectCriteria criteria = new EnterpriseManagementObjectCriteria(queryCriteria, (ManagementPackClass)viewCriteriaTarget, managementPack, sdkService.MG);
                            objectReader = sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(criteria, queryOpt);
                        }
                    }
                    totalCount = objectReader.Count;

                    if (index + count > totalCount)
                        count = totalCount - index;
                    return new List<EMObject>((IEnumerable<EMObject>)emoWrapper.WrapEmoReader(objectReader.GetRange(index, count)));
                }
                else
                    throw new Exception(string.Format("Unsupported viewCriteriaTarget type: {0}", viewCriteriaTarget.GetType().FullName));
            }
        }

        /// <summary>
        /// Maps a grid path to a property description. For a class only the first segment counts.
        /// For a type projection it walks the path through projection components until a segment is
        /// not a component, then looks that segment up on the component's class. Enum rules apply
        /// there: 'Status/DisplayName' on an enum returns the property, bare 'Status' returns null,
        /// and 'Title/DisplayName' on a non-enum returns null. A path made only of components also
        /// returns null.
        /// </summary>
        private ScsmPropertyAbsract GetPropertyByGridField(string gridField, ManagementPackElement curViewCriteriaTarget, out string realProperty)
        {
            using (Tracer tracer = new Tracer())
            {
                if (curViewCriteriaTarget == null)
                    throw new ArgumentNullException("viewCriteriaTarget");

                tracer.WriteTrace(LogTraceLevel.Info, "Try to get property from field '{0}' for target type '{1}' ({2})", gridField, curViewCriteriaTarget.Name, curViewCriteriaTarget.GetType().FullName);

                if (curViewCriteriaTarget is ManagementPackClass targetClass)
                {
                    string[] fieldParts = gridField.Split(new char[] { '.', '/' });
                    realProperty = fieldParts[0];
                    tracer.WriteTrace(LogTraceLevel.Info, "realProperty: '{0}'", fieldParts[0]);

                    return GetPropertyFromClass(fieldParts[0], targetClass);
                }
                else if (curViewCriteriaTarget is ManagementPackTypeProjection targetTypeProj)
                {
                    string[] fieldParts = gridField.Split(new char[] { '.', '/' });
                    ITypeProjectionComponent currentComponent = targetTypeProj;
                    realProperty = null;
                    for (int i = 0; i < fieldParts.Length; i++)
                    {
                        realProperty = fieldParts[i];
                        // Example: for 'AssignedUser/DisplayName', 'AssignedUser' matches a
                        // component, so the walk moves into it and 'DisplayName' is then looked up
                        // on that component's class.
                        ITypeProjectionComponent child = currentComponent[fieldParts[i]];
                        if (child != null)
                        {
                            currentComponent = child;
                        }
                        else
                        {
                            // A component's TargetConstraint takes precedence over its TargetType.
                            ManagementPackClass typeInner = currentComponent.TargetConstraint != null
                                ? currentComponent.TargetConstraint as ManagementPackClass
                                : currentComponent.TargetType as ManagementPackClass;

                            tracer.WriteTrace(LogTraceLevel.Info, "realProperty: '{0}'", realProperty);
                            ScsmPropertyAbsract prop = GetPropertyFromClass(fieldParts[i], typeInner);

                            if (prop == null)
                            {
                                tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find property by path '" + gridField + "' in '" + curViewCriteriaTarget.Name + "'");
                                return null;
                            }

                            // Generic properties such as '$Id$' return at once, without the enum
                            // checks.
                            if (prop.IsGeneric)
                                return prop;

                            ManagementPackEntityPropertyTypes ptype = prop.Regular.Type;

                            if (ptype == ManagementPackEntityPropertyTypes.@enum)
                            {
                                // enums only display columns if there is a /DislayName or /Ordinal
                                if ((fieldParts.Length <= i + 1) || ((fieldParts[i + 1] != "DisplayName") && (fieldParts[i + 1] != "Ordinal")))
                                {
                                    tracer.WriteTrace(LogTraceLevel.Info, "The property for '" + gridField + "' found, but not a enum expected,  so skipped");
                                    return null;
                                }
                            }
                            else
                            {
                                if (fieldParts.Length > i + 1
                                    && (fieldParts[i + 1] == "DisplayName" || fieldParts[i + 1] == "Ordinal"))
                                {
                                    tracer.WriteTrace(LogTraceLevel.Info, "The property for '" + gridField + "' found, but it looks like enum, so skipped");
                                    return null;
                                }
                            }
                            return prop;
                        }
                    }
                    if (realProperty == null)
                        throw new Exception("Unable to find property for field '" + gridField + "' in type projection " + curViewCriteriaTarget.Name);
                    return null;
                }
                else
                    throw new Exception("Unsupported viewCriteriaTarget type: " + curViewCriteriaTarget.GetType().FullName);
            }
        }

        /// <summary>
        /// Names wrapped in '$' are generic properties parsed by
        /// ScsmPropertyAbsract.TryParseGeneric. Other names are looked up on the class with
        /// PropertyExtensionMode.IncludeDerived. Returns null, with a warning, when neither finds
        /// the name.
        /// </summary>
        private ScsmPropertyAbsract GetPropertyFromClass(string property, ManagementPackClass targetClass)
        {
            using (Tracer tracer = new Tracer(property))
            {
                if (property.StartsWith("$") && property.EndsWith("$"))
                {
                    if (!ScsmPropertyAbsract.TryParseGeneric(property, out ScsmPropertyAbsract propGeneric))
                    {
                        tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find generic property '{0}'", property);
                        return null;
                    }
                    return propGeneric;
                }
                else if (targetClass.TryGetProperty(property, PropertyExtensionMode.IncludeDerived, out ManagementPackProperty targetProp))
                {
                    return new ScsmPropertyAbsract(targetProp);
                }
                tracer.WriteTrace(LogTraceLevel.Warn, "Unable to find property by name '{0}' in class '{1}'", property, targetClass.Name);
                return null;
            }
        }

        /// <summary>
        /// Packs one page under the keys ObjectList, ObjectTotalCount, ObjectIndex, ObjectCount,
        /// ColumnList and TargetClassId. GetDataFromSDK runs first, so ObjectCount is the clamped
        /// count and ColumnList reflects any column changes that read made.
        /// </summary>
        public EMObject GetViewEMObject(int index, int count)
        {
            EMObject viewObject = new EMObject();

            int totalCount;
            viewObject.Add("ObjectList", GetDataFromSDK(index, ref count, out totalCount));
            viewObject.Add("ObjectTotalCount", totalCount);
            viewObject.Add("ObjectIndex", index);
            viewObject.Add("ObjectCount", count);
            viewObject.Add("ColumnList", ColumnInfo.ToEMObjectList(columns));
            viewObject.Add("TargetClassId", TargetClassId);
            return viewObject;
        }

        /// <summary>
        /// Paging state. CountToRead takes the smaller of Count and Top, trims it so that Skip plus
        /// the result does not pass Count, and never goes below zero. Example: Count 100, Top 25
        /// and Skip 90 give 10; Skip 120 gives 0.
        /// </summary>
        internal class PagingData
        {
            public int Top { get; set; }
            public int Skip { get; set; }
            public int Index { get; set; }
            public int Count { get; set; }
            public int CountToRead
            {
                get
                {
                    int res = Count > Top ? Top : Count;
                    res = res + Skip > Count ? Count - Skip : res;
                    if (res < 0) return 0;
                    return res;
                }
            }
            public IObjectProjectionReader<EnterpriseManagementObject> ReaderEMOP { get; set; }
            public ManagementPackTypeProjection TP { get; set; }
        }

        /// <summary>
        /// Serves single-target views, with '__LastModified__/Value desc' as the default order. A
        /// type projection target uses a projection reader with options from GetEmopOptions; a
        /// class target uses an object reader. Under the app-pool category the criteria pass
        /// through ReplaceTokens and the call is made directly; otherwise the raw criteria are used
        /// inside RunImpersonated. For a class target under the app pool, null options are passed
        /// instead of GetEmoOptions.
        /// </summary>
        private ejDataModel<EMObject> GetViewEMObjectForEnterpriseManagementObjectAdapter(ODataQueryParams queryParams)
        {
            // sort by TimeOfModification if request column does not existed in this view
            if (string.IsNullOrEmpty(queryParams.OrderBy))
                queryParams.OrderBy = "__LastModified__/Value desc";
            if (viewCriteriaTarget is ManagementPackTypeProjection tpCurrent)
            {
                IObjectProjectionReader<EnterpriseManagementObject> readerEMOP = null;
                if (runUnderAppPool)
                {
                    string crit = ReplaceTokens(queryCriteria);
                    readerEMOP = GetEMOPReader(tpCurrent, managementPack, queryParams, crit, GetEmopOptions(tpCurrent), false, false);
                }
                else
                {
                    sdkService.RunImpersonated(() =>
                    {
                        readerEMOP = GetEMOPReader(tpCurrent, managementPack, queryParams, queryCriteria, GetEmopOptions(tpCurrent), false, false);
                    });
                }
                return GetODataObjectFromReader(queryParams, readerEMOP, tpCurrent);
            }
            else if (viewCriteriaTarget is ManagementPackClass)
            {
                IObjectReader<EnterpriseManagementObject> readerEMO = null;
                if (runUnderAppPool)
                {
                    string crit = ReplaceTokens(queryCriteria);
                    readerEMO = GetEMOReader((ManagementPackClass)viewCriteriaTarget, managementPack, queryParams, crit, null);
                }
                else 
                {
                    sdkService.RunImpersonated(() =>
                    {
                        readerEMO = GetEMOReader((ManagementPackClass)viewCriteriaTarget, managementPack, queryParams, queryCriteria, GetEmoOptions((ManagementPackClass)viewCriteriaTarget));
                    });
                }
                return GetODataObjectFromReader(queryParams, readerEMO);
            }
            else
                throw new Exception(string.Format("Unsupported viewCriteriaTarget type: {0}", viewCriteriaTarget.GetType().FullName));
        }

        /// <summary>
        /// Serves multi-target views; a view that is not multi-target throws. Each multi-binding
        /// column gets the distinct Field names of its inner columns. After the read, every item
        /// receives a value under that column's name, copied from the first listed field it
        /// contains, or a placeholder with an empty display name and null value. Example: column
        /// 'Assignee' with fields ['AssignedTo', 'AssignedUser'], on an item holding only
        /// AssignedUser, gets item['Assignee'] = item['AssignedUser'].
        /// </summary>
        private ejDataModel<EMObject> GetViewEMObjectForEnterpriseManagementMultiTargetObjectAdapter(ODataQueryParams queryParams)
        {
            // sort by TimeOfModification if request column does not existed in this view
            if (string.IsNullOrEmpty(queryParams.OrderBy))
                queryParams.OrderBy = "__LastModified__/Value desc";

            if (!IsMultiTarget && viewCriteriaTarget == null)
                throw new ArgumentNullException("viewCriteriaTarget");

            if (!IsMultiTarget)
            {
                throw new Exception("Wrong configuration of the view, the MultiTarget expected");
            }
 
            //Mapping for properteis available only in custom configurations (i.e. we need to combine values from all columns to single one)
            Dictionary<string, List<string>> mappingColumns = new Dictionary<string, List<string>>();
            var columnConfigurations =  Columns.Where(c => c.CustomConfiguration is MultiBindingCustomColumnConfiguration);            
            if (columnConfigurations.Count() > 0)
            {
                foreach (ColumnInfo singleColumn in columnConfigurations)
                {
                    MultiBindingCustomColumnConfiguration customConfig = singleColumn.CustomConfiguration as MultiBindingCustomColumnConfiguration;
                    var columnsToMap = customConfig.Properties.Select(c => c.Field).Distinct().ToList();
                    // Two multi-binding columns with the same Name make Dictionary.Add throw.
                    mappingColumns.Add(singleColumn.Name, columnsToMap);
                }
            }


            ejDataModel<EMObject> dm = null;
            // A positive Top uses the paging variant, which receives runUnderAppPool as an
            // argument and is not wrapped in RunImpersonated here. Without Top, the full read runs
            // directly under the app pool, or through RunImpersonated otherwise.
            if(queryParams.Top > 0)
            {
                dm = GetMultiTargetViewObjectsWithPaging(queryParams, managementPack, mappingColumns, this.runUnderAppPool, true);
            }
            else if(this.runUnderAppPool == true)
            {
                dm = GetMultiTargetViewObjects(queryParams, managementPack, mappingColumns, this.runUnderAppPool, true);
            }
            else
            {
                dm = sdkService.RunImpersonated(() => GetMultiTargetViewObjects(queryParams, managementPack, mappingColumns, false, true));
            }

            if (columnConfigurations.Count() > 0)
            {
                foreach (EMObject item in dm.Items)
                {
                    foreach (KeyValuePair<string, List<string>> singleConfig in mappingColumns)
                    {
                        foreach (string propName in singleConfig.Value)
                        {
                            // Stops at the first field found, so when an item has several of the
                            // fields, the order of the column's inner columns decides which value
                            // is copied.
                            if (item.ContainsKey(propName))                            
                            { 
                                item.Add(singleConfig.Key, item[propName]);
                                break;
                            }
                        }
                        if (!item.ContainsKey(singleConfig.Key))
                        {
                            item.Add(singleConfig.Key,
                                 new EMObjectData()
                                 { DisplayName = "", Value = null, Name = null, EnumId = null, Type = typeof(string).Name, AccessRights = null });
                        }
                    }
                }
            }

            return dm;
        }

        /// <summary>
        /// Lists object templates. The TemplateCriteria parameter, with one fixed element reference
        /// replaced by a fixed id, is the base criteria. OData substringof filters become 'like'
        /// clauses: "substringof('O''Brien',DisplayName/Value)" yields "DisplayName like
        /// '%O''Brien%'". Several clauses are joined with ' or ' and added to the base criteria
        /// with ' and (...)'. Skip and Top page the sorted list, and the total is the count before
        /// paging.
        /// </summary>
        private ejDataModel<EMObject> GetViewEMObjectForManagementPackObjectTemplateAdapter(ODataQueryParams queryParams)
        {
            string queryCriteria = queryParameters.ContainsKey("TemplateCriteria") ?
                queryParameters["TemplateCriteria"]
                .Replace("$MPElement[Name='Notification!System.Notification.Template.SMTP']$", "0814d9a7-8332-a5df-2ec8-34d07f3d40db")
                : null;
            if (!string.IsNullOrEmpty(queryParams.Filter))
            {
                List<string> filterParams = new List<string>();
                Regex rx = new Regex("substringof\\('(.+?)',(\\w+)\\/\\w+\\)", RegexOptions.Compiled);
                MatchCollection mcFilter = rx.Matches(queryParams.Filter);
                foreach (Match item in mcFilter)
                {
                    string filterValue = item.Groups[1].Value.Replace("''", "'").Replace("'", "''");
                    filterParams.Add(item.Groups[2].Value + " like '%" + filterValue + "%'");
                }
                if (filterParams.Count > 0)
                {
                    string queryAppend = string.Join(" or ", filterParams);
                    queryCriteria = queryCriteria == null ? queryAppend : queryCriteria + " and (" + queryAppend + ")";
                }
            }

            IList<ManagementPackObjectTemplate> allResults = string.IsNullOrEmpty(queryCriteria) ?
                sdkService.MG.Templates.GetObjectTemplates() :
                sdkService.MG.Templates.GetObjectTemplates(new ManagementPackObjectTemplateCriteria(queryCriteria));
            IEnumerable<ManagementPackObjectTemplate> results = allResults;

            if (!string.IsNullOrEmpty(queryParams.OrderBy))
            {
                bool sortingAsc = !queryParams.OrderBy.EndsWith(" desc");
                // 'DisplayName/Value desc' gives property DisplayName, sorted descending. A name
                // the template type lacks sorts by LastModified in the requested direction.
                string propName = queryParams.OrderBy.Replace(" desc", "").Replace(" asc", "").Replace("/Value", "");
                PropertyInfo prop = typeof(ManagementPackObjectTemplate).GetProperty(propName);
                if (prop == null)
                    prop = typeof(ManagementPackObjectTemplate).GetProperty("LastModified");
                results = sortingAsc ? results.OrderBy(r => prop.GetValue(r)) : results.OrderByDescending(r => prop.GetValue(r));
            }
            else
                results = results.OrderByDescending(r => r.LastModified);


            // A Top of 0 or less takes every remaining template.
            results = results.Skip(queryParams.Skip).Take(queryParams.Top > 0 ? queryParams.Top : allResults.Count);
            List<EMObject> emoList = results.Select(t => t.ToEMObjectFroView()).ToList();

            return new ejDataModel<EMObject>(emoList, allResults.Count);
        }

        /// <summary>
        /// Entry point for OData view data. Anonymous sessions must first be able to load the view
        /// while impersonated, and any failure there becomes UnauthorizedAccessException. Dispatch
        /// order: the single-object or projection adapter, or the calendar custom type; then the
        /// multi-projection adapter, with Kanban grouping for that custom type; then the template
        /// adapter. Anything else throws NotSupportedException naming the first 'dataportal:'
        /// adapter.
        /// </summary>
        public ejDataModel<EMObject> GetViewEMObject(ODataQueryParams queryParams)
        {
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Info, String.Format("IsAnonymous: {0}", sdkService.IsAnonymous));
                tracer.WriteTrace(LogTraceLevel.Info, String.Format("runUnderAppPool: {0}", runUnderAppPool));
                if (sdkService.IsAnonymous)
                {
                    // check view access for anonymous
                    sdkService.RunImpersonated(() =>
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "Check access to view {0}", curView?.Name);
                        try
                        {
                            sdkService.MG.Presentation.GetView(ViewId);
                        }
                        catch (Exception ex)
                        {
                            tracer.WriteTrace(LogTraceLevel.Info, "Check access to view {0} result: {1}", curView?.Name, ex.Message);
                            throw new UnauthorizedAccessException("You don't have access to this view");
                        }
                    });
                }

                if (adapters.Contains("dataportal:EnterpriseManagementObjectAdapter")
                    || adapters.Contains("dataportal:EnterpriseManagementObjectProjectionAdapter")
                    || CustomViewType == "obsalin.WorkItemCalendarViewType")
                {
                    return GetViewEMObjectForEnterpriseManagementObjectAdapter(queryParams);
                }
                else if (adapters.Contains("dataportal:EnterpriseManagementObjectMultiProjectionAdapter"))
                {
                    // Kanban results are grouped by the $Id$ value of each item's AssignedTo
                    // object. Items whose AssignedTo is not an EMObject, or has no EMObjectData
                    // under '$Id$', fall into one group with a null key. groupCache keeps the
                    // first AssignedTo object seen per id so it can head its group. Each row holds
                    // GroupItem and Items, rows are ordered by the group's DisplayName value, and
                    // the returned total is 0.
                    if (CustomViewType == "Sylera.KanbanViewType")
                    {
                        var viewResult = GetViewEMObjectForEnterpriseManagementMultiTargetObjectAdapter(queryParams);
                        var groupCache = new Dictionary<Guid, EMObject>();                        
                        var groupedItems = viewResult.Items.GroupBy(emo =>
                        {
                            var emoData = emo["AssignedTo"] as EMObject;
                            if (emoData != null)
                            {
                                var idData = emoData["$Id$"] as EMObjectData;
                                if (idData != null)
                                {
                                    if (!groupCache.ContainsKey((Guid)idData.Value))
                                    {
                                        groupCache.Add((Guid)idData.Value, emoData);
                                    }
                                    return idData.Value;
                                }
                            }
                            return null;
                        });

                        List<EMObject> resData = new List<EMObject>();

                        foreach (var groupItem in groupedItems)
                        {
                            resData.Add(new EMObject()
                            {
                                ["GroupItem"] = groupItem.Key == null ? null : groupCache[(Guid)groupItem.Key],
                                ["Items"] = groupItem.ToList()
                            });
                        }

                        return new ejDataModel<EMObject>(resData.OrderBy(t => ((t["GroupItem"] as EMObject)?["DisplayName"] as EMObjectData)?.Value).ToList(),0);
                    }
                    else
                     return GetViewEMObjectForEnterpriseManagementMultiTargetObjectAdapter(queryParams);                    
                }
                else if (adapters.Contains("dataportal:ManagementPackObjectTemplateAdapter"))
                {
                    return GetViewEMObjectForManagementPackObjectTemplateAdapter(queryParams);
                }
                throw new NotSupportedException("This view is not supported by the portal, dataportal adapter: " + adapters.FirstOrDefault(a => a.StartsWith("dataportal:")));
            }
        }

        /// <summary>
        /// Builds projection read options from the columns. Unbound or templated columns still
        /// contribute their PropertyToRetrieve when it is set. Multi-binding columns add each inner
        /// column's Property, other columns add their own Property, and the additional properties
        /// are added last. Unlike GetEmoOptions, this method does not change column state; each
        /// path goes to the base AddEMOPPropertyToOptions.
        /// </summary>
        protected override ObjectQueryOptions GetEmopOptions(ManagementPackTypeProjection tpCurrent)
        {
            using (Tracer tracer = new Tracer())
            {
                ObjectQueryOptions queryOpt = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                queryOpt.ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered;

                ManagementPackClass clTarget = (tpCurrent.TargetConstraint != null) ? tpCurrent.TargetConstraint : (ManagementPackClass)tpCurrent.TargetType;
                foreach (ColumnInfo column in columns)
                {
                    if (String.IsNullOrWhiteSpace(column.DisplayMemberBinding) || !String.IsNullOrWhiteSpace(column.CellTemplate))
                    {
                        if (!string.IsNullOrEmpty(column.PropertyToRetrieve))
                        {
                            AddEMOPPropertyToOptions(column.PropertyToRetrieve, tpCurrent, queryOpt, out ManagementPackProperty prop);
                        }
                        else
                            tracer.WriteTrace(LogTraceLevel.Info, "Skip column {0} because DisplayMemberBinding is empty or CellTemplate is not empty.", column.Name);

                        continue;
                    }
                    if (column.CustomConfiguration != null && column.CustomConfiguration is MultiBindingCustomColumnConfiguration)
                    {
                        foreach (var col in (column.CustomConfiguration as MultiBindingCustomColumnConfiguration).Properties)
                        {
                            AddPropertyToOptions(col, tpCurrent, queryOpt);
                        }
                    }
                    else
                    {
                        AddPropertyToOptions(column, tpCurrent, queryOpt);
                    }
                }

                if (additionalProperies != null)
                    foreach (var propName in additionalProperies)
                    {
                        AddEMOPPropertyToOptions(propName, tpCurrent, queryOpt, out ManagementPackProperty prop);
                    }

                return queryOpt;
            }
        }

        private void AddPropertyToOptions(ColumnInfo columnInfo, ManagementPackTypeProjection tpCurrent, ObjectQueryOptions queryOpt)
        {
            AddEMOPPropertyToOptions(columnInfo.Property, tpCurrent, queryOpt, out ManagementPackProperty prop);
        }

        /// <summary>
        /// Builds class read options and checks the columns. Skipped columns are marked invalid and
        /// lose their Property on the cached ColumnInfo, which later callers and the ColumnList
        /// see. Generic '$...$' columns are passed over. Only the part before the first '.' is
        /// requested, and an empty path or a name the class lacks throws, stopping the whole read.
        /// </summary>
        private ObjectQueryOptions GetEmoOptions(ManagementPackClass clTarget)
        {
            using (Tracer tracer = new Tracer())
            {
                ObjectQueryOptions queryOpt = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                queryOpt.ObjectRetrievalMode = ObjectRetrievalOptions.NonBuffered;

                foreach (ColumnInfo column in columns)
                {
                    // Property is cleared only for skipped columns, so bound columns keep
                    // their property for the split below.
                    if (String.IsNullOrWhiteSpace(column.DisplayMemberBinding) || !String.IsNullOrWhiteSpace(column.CellTemplate))
                    {
                        column.Valid = false;
                        column.Property = "";
                        tracer.WriteTrace(LogTraceLevel.Info, "Skip column {0} because DisplayMemberBinding is empty or CellTemplate is not empty.", column.Name);
                        continue;
                    }
                    if (Regex.Match(column.Property, "^\\$.+\\$$").Success)
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "Skip column {0} because is looks like Generic: {1} ", column.Name, column.Property);
                        continue;
                    }

                    string[] propertyParts = column.Property.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    if (propertyParts.Length == 0)
                        throw new ArgumentOutOfRangeException("propParts", string.Format("Unable to find property for column '{0}', binding: '{1}'", column.DisplayName, column.DisplayMemberBinding));
                    ManagementPackProperty prop = clTarget.AddPropertyToRetriev(propertyParts[0], queryOpt);
                    if (prop == null)
                    {
                        tracer.WriteTrace(LogTraceLevel.Error, "Can't find property '{0}' in class '{1}'. Based property value: '{2}'", propertyParts[0], clTarget.Name, column.Property);
                        throw new Microsoft.EnterpriseManagement.Common.ObjectNotFoundException(typeof(ManagementPackProperty), propertyParts[0]);
                    }
                }

                if (additionalProperies != null)
                    foreach (var propName in additionalProperies)
                    {
                        clTarget.AddPropertyToRetriev(propName, queryOpt);
                    }
                return queryOpt;
            }
        }

        /// <summary>
        /// Produces one (projection, criteria) pair per projection of the view. The base criteria
        /// is queryCriteria, or the TypeProjectionCriteria parameter when that is empty, and a
        /// '&lt;projection id in D format&gt;.Criteria' parameter overrides it per projection.
        /// Non-empty criteria pass through InjectSupportGroupCriteria. Criteria that start with
        /// '&lt;QueryCriteria ' are reduced to the inner XML of their Freeform element. Empty
        /// criteria are passed on as they are.
        /// </summary>
        protected override List<Pair<ManagementPackTypeProjection, String>> GetProjectionCriteria()
        {
            using (Tracer tracer = new Tracer())
            {
                List<Pair<ManagementPackTypeProjection, String>> criteriaForProjection = new List<Pair<ManagementPackTypeProjection, String>>();
                String strBaseCriteria = queryCriteria;
                if (string.IsNullOrEmpty(strBaseCriteria) && queryParameters.ContainsKey("TypeProjectionCriteria"))
                    strBaseCriteria = queryParameters["TypeProjectionCriteria"];

                tracer.WriteTrace(LogTraceLevel.Debug, strBaseCriteria);
                List<ManagementPackTypeProjection> allTypeProjections = UpdateAndGetAllTypeProjections();
                foreach (ManagementPackTypeProjection tpCurrent in allTypeProjections)
                {
                    String strRealXMLCriteria = strBaseCriteria;
                    string strCriteriaParam = tpCurrent.Id.ToString("D") + ".Criteria";
                    tracer.WriteTrace(LogTraceLevel.Debug, "strCriteriaParam: '{0}'", strCriteriaParam);
                    if (queryParameters.ContainsKey(strCriteriaParam))
                    {
                        strRealXMLCriteria = queryParameters[strCriteriaParam];
                    }
                    tracer.WriteTrace(LogTraceLevel.Info, "strRealXMLCriteria: '{0}'", strRealXMLCriteria);
                    if (!String.IsNullOrEmpty(strRealXMLCriteria))
                    {
                        strRealXMLCriteria = XmlHelper.InjectSupportGroupCriteria(strRealXMLCriteria, sdkService);

                        ManagementPack mpCurrent = curView.GetManagementPack();
                        if (strRealXMLCriteria.StartsWith("<QueryCriteria "))
                        {
                            // extract the freeform criteria from the XML
                            XmlDocument xdmCriteria = new XmlDocument();
                            xdmCriteria.Load(new StringReader(strRealXMLCriteria));
                            // Exactly one Freeform element is accepted; none or several raise
                            // ArgumentException naming that projection.
                            XmlNodeList freeFormCriteriaNodes = xdmCriteria.GetElementsByTagName("Freeform");
                            if (freeFormCriteriaNodes != null && freeFormCriteriaNodes.Count == 1 && freeFormCriteriaNodes[0] is XmlElement)
                            {
                                strRealXMLCriteria = freeFormCriteriaNodes[0].InnerXml;
                            }
                            else
                            {
                                throw new ArgumentException("Wrong criteria for " + tpCurrent.Name, "Criteria");
                            }
                        }
                    }
                    criteriaForProjection.Add(new Pair<ManagementPackTypeProjection, String>(tpCurrent, strRealXMLCriteria));
                }
                return criteriaForProjection;
            }
        }

        /// <summary>
        /// Fills AllTypeProjections once, from the semicolon-separated TypeProjectionIdsList
        /// parameter. An entry starting with '$MPElement' is resolved against the view's management
        /// pack and must be a type projection, otherwise NotSupportedException is thrown. Any other
        /// entry is parsed as a GUID and looked up in the type projection cache. Example:
        /// "$MPElement[Name='A']$;&lt;guid&gt;" yields two projections, in list order. An empty
        /// entry, such as one left by a trailing ';', fails in the Guid constructor.
        /// </summary>
        private List<ManagementPackTypeProjection> UpdateAndGetAllTypeProjections()
        {
            using (Tracer tracer = new Tracer())
            {
                if (AllTypeProjections != null)
                    return AllTypeProjections;

                const string TPIdsListKeyName = "TypeProjectionIdsList";
                if (queryParameters.ContainsKey(TPIdsListKeyName))
                {
                    string strTPIdList = queryParameters[TPIdsListKeyName];
                    tracer.WriteTrace(LogTraceLevel.Debug, "List of TP: " + strTPIdList);

                    string[] arrTPIds = strTPIdList.Split(';');
                    ManagementPack mp = curView.GetManagementPack();

                    AllTypeProjections = new List<ManagementPackTypeProjection>();

                    foreach (string tpStrIdOrMpElement in arrTPIds)
                    {
                        if (tpStrIdOrMpElement.StartsWith("$MPElement"))
                        {
                            // it is a management pack reference element
                            ManagementPackElement el = mp.ProcessElementReference<ManagementPackElement>(tpStrIdOrMpElement).GetElement();
                            if (el is ManagementPackTypeProjection)
                                AllTypeProjections.Add((ManagementPackTypeProjection)el);
                            else
                                throw new NotSupportedException(string.Format("Unable to add element by path '{0}' because it's not a type projection (type: {1})", tpStrIdOrMpElement, el.GetType().Name));
                        }
                        else
                        {
                            // it should be a string representation of a Guid
                            AllTypeProjections.Add(sdkService.EmgCache.MPCache.TypeProjectionCache[new Guid(tpStrIdOrMpElement)]);
                        }
                    }

                    if (AllTypeProjections.Count == 0)
                        AllTypeProjections = null;
                }
                return AllTypeProjections;
            }
        }

        public WorkItemCalendarConfiguration GetWICalendarConfig()
        {
            return new WorkItemCalendarConfiguration(this);
        }

        /// <summary>
        /// Builds an OData filter for work items that overlap the requested window and reads them
        /// through GetViewEMObject. The four cases are: starts before the window and ends after it;
        /// starts before and ends inside; starts inside and ends after; lies entirely inside. Dates
        /// are written in round-trip 'O' format, and Expand requests title, display name,
        /// description and both date properties.
        /// </summary>
        public ejDataModel<EMObject> GetWICalendarViewEMObject(IQueryCollection queryStringCollection, ODataQueryParams queryParams)
        {
            var config = GetWICalendarConfig();

            DateTime currDate = GetWICalendarCurrentDate(queryStringCollection["CurrentDate"]);
            DateTime StartDate = GetWICalendarCurrentDate(queryStringCollection["StartDate"]);
            DateTime EndDate = GetWICalendarCurrentDate(queryStringCollection["EndDate"]);

            string queryFilter1 = String.Format("({0}/Value lt datetime'{1:O}' and {2}/Value gt datetime'{3:O}')", config.StarDateProperty, StartDate, config.EndDateProperty, EndDate);
            string queryFilter2 = String.Format("({0}/Value lt datetime'{1:O}' and {2}/Value le datetime'{3:O}' and {4}/Value gt datetime'{5:O}')", config.StarDateProperty, StartDate, config.EndDateProperty, EndDate, config.EndDateProperty, StartDate);
            string queryFilter3 = String.Format("({0}/Value ge datetime'{1:O}' and {2}/Value lt datetime'{3:O}' and {4}/Value gt datetime'{5:O}')", config.StarDateProperty, StartDate, config.StarDateProperty, EndDate, config.EndDateProperty, EndDate);
            string queryFilter4 = String.Format("({0}/Value ge datetime'{1:O}' and {2}/Value le datetime'{3:O}')", config.StarDateProperty, StartDate, config.EndDateProperty, EndDate);
            string queryFilter5 = "(" + config.StarDateProperty + "/Value ne null and " + config.EndDateProperty + "/Value ne null)";

            queryParams.Filter = queryFilter1 + " or " + queryFilter2 + " or " + queryFilter3 + " or " + queryFilter4 + " and " + queryFilter5;
            queryParams.Expand = new string[] { "Title", "DisplayName", "Description", config.StarDateProperty, config.EndDateProperty };

            return GetViewEMObject(queryParams);
        }

        public TreeViewConfiguration GetTreeViewConfig()
        {
            return new TreeViewConfiguration(this);
        }

        /// <summary>
        /// Builds one tree node. When PropertiesToShow is not empty, the display name is
        /// PropertiesStringFormat filled with their values: enum values appear by their DisplayName
        /// and missing properties as null, so format '{0} ({1})' with 'Server1' and an enum shown
        /// as 'Active' gives 'Server1 (Active)'. _NodeData carries the object id and the child node
        /// configurations for the next request. A recursive node configuration adds itself, so the
        /// same level repeats below.
        /// </summary>
        private EMObject BuildTreeViewNodeObject(EnterpriseManagementObject emo, TreeViewNodeConfigurationBase config)
        {
            ISdkEMOWrapper emoWrapper = new EMOWraperPortal(sdkService, true);
            string displayName = emo.DisplayName;
            List<dynamic> values = new List<dynamic>();

            foreach (string propName in config.PropertiesToShow)
            {
                if (emo.ContainsProperty(null, propName))
                    values.Add((emo[null, propName].Value as ManagementPackEnumeration)?.DisplayName ?? emo[null, propName].Value);
                else
                    values.Add(null);
            }

            if (values.Count > 0)
                displayName = string.Format(config.PropertiesStringFormat, values.ToArray());

            TreeViewChildRequestModel newChildNodes = new TreeViewChildRequestModel()
            {
                Id = emo.Id,
                ChildNodes = new List<TreeViewNodeConfiguration>(config.TreeNodes)
            };

            if (config is TreeViewNodeConfiguration rootAsNode && rootAsNode.IsRecursive)
                newChildNodes.ChildNodes.Add(rootAsNode);

            return new EMObject() { { "DisplayName", displayName }, { "Object", emoWrapper.WrapObject(emo) }, { "_NodeData", newChildNodes } };
        }

        /// <summary>
        /// Reads the root level of a tree view without paging and returns every object, with a
        /// count equal to the list length. Projection targets sort through an expression built by
        /// ODataTPExpressionHelper from SortingProperty, or from DisplayName by default. Class
        /// targets sort by the named property when the class has it, else by the generic
        /// DisplayName. PropertiesToShow are added for retrieval, and targets of any other kind
        /// give an empty result.
        /// </summary>
        public ejDataModel<EMObject> GetTreeViewEMObject(IQueryCollection queryStringCollection, ODataQueryParams queryParams)
        {
            try
            {
                TreeViewConfiguration config = GetTreeViewConfig();

                var options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                if (config.TargetItem is ManagementPackTypeProjection mpTypeProjection)
                {   
                    //Update expression in case of queuy on another attribute
                    var updatedPropName = new ODataTPExpressionHelper(mpTypeProjection)
                        .BuildSortExpression((string.IsNullOrEmpty(config.SortingProperty) ? "DisplayName" : config.SortingProperty) + "/Value " + (config.SortingDirection == SortDirectionEnum.Descending ? "desc" : "asc"));

                    options.AddSortProperty(updatedPropName, mpTypeProjection, sdkService.MG);
                    foreach (var propName in config.PropertiesToShow)
                    {
                        mpTypeProjection.TargetType.AddPropertyToRetriev(propName, options);
                    }

                    var viewReader =
                        sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(
                            new ObjectProjectionCriteria(config.Criteria, mpTypeProjection, managementPack, sdkService.MG), options);
                    
                    var results = new List<EMObject>(viewReader.Count);
                    foreach (var obj in viewReader)
                    {
                        results.Add(BuildTreeViewNodeObject(obj.Object, config));
                    }
                    return new ejDataModel<EMObject>(results, results.Count);
                }
                else if (config.TargetItem is ManagementPackClass mpClass)
                {
                    if (!string.IsNullOrEmpty(config.SortingProperty) && mpClass.TryGetProperty(config.SortingProperty, out var prop)) 
                        options.AddSortProperty(prop, config.SortingDirection == SortDirectionEnum.Descending ? SortingOrder.Descending : SortingOrder.Ascending);
                    else
                        options.AddSortProperty(new EnterpriseManagementObjectGenericProperty(EnterpriseManagementObjectGenericPropertyName.DisplayName), config.SortingDirection == SortDirectionEnum.Descending ? SortingOrder.Descending : SortingOrder.Ascending);

                    foreach (var propName in config.PropertiesToShow)
                    {
                        mpClass.AddPropertyToRetriev(propName, options);
                    }
                    var viewReader =
                            sdkService.MG.EntityObjects.GetObjectReader<EnterpriseManagementObject>(
                            new EnterpriseManagementObjectCriteria(config.Criteria, mpClass, managementPack, sdkService.MG), options);

                    var results = new List<EMObject>(viewReader.Count);

                    foreach (var obj in viewReader)
                    {
                        results.Add(BuildTreeViewNodeObject(obj, config));
                    }
                    return new ejDataModel<EMObject>(results, results.Count);
                }
                else
                    return new ejDataModel<EMObject>(new List<EMObject>(), 0);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Loads the next tree level for the object in model.Id. For each child node configuration
        /// it follows the relationship recursively, taking the source objects when ByTarget is set
        /// and the target objects otherwise. It can keep only instances of the constraint class and
        /// can sort in memory by a property value, using an enum's DisplayName. Results from all
        /// child configurations are appended, in configuration order, into one list.
        /// </summary>
        public ejDataModel<EMObject> GetTreeViewChildEMObject(TreeViewChildRequestModel model)
        {
            List<EMObject> viewEMObjectResult = new List<EMObject>();
            foreach (TreeViewNodeConfiguration childNode in model.ChildNodes)
            {
                ManagementPackRelationship childNodeRelationship = sdkService.EmgCache.MPCache.RelationshipCache[childNode.RelationshipId];
                var targets = childNode.ByTarget ? sdkService.MG.EntityObjects.GetRelationshipObjectsWhereTarget<EnterpriseManagementObject>(model.Id, childNodeRelationship, DerivedClassTraversalDepth.Recursive, TraversalDepth.Recursive, ObjectQueryOptions.Default)
                                    : sdkService.MG.EntityObjects.GetRelationshipObjectsWhereSource<EnterpriseManagementObject>(model.Id, childNodeRelationship, DerivedClassTraversalDepth.Recursive, TraversalDepth.Recursive, ObjectQueryOptions.Default);

                IEnumerable<EnterpriseManagementObject> childs = targets.Select(d => childNode.ByTarget ? d.SourceObject : d.TargetObject);

                if (childNode.RelationshipClassConstraintId != Guid.Empty)
                    childs = childs.Where(d => d.IsInstanceOf(sdkService.EmgCache.MPCache.ClassCache[childNode.RelationshipClassConstraintId]));

                if (!string.IsNullOrEmpty(childNode.SortingProperty))
                {
                    if (childNode.SortingDirection == SortDirectionEnum.Ascending)
                        childs = childs.OrderBy(d => (d[null, childNode.SortingProperty].Value as ManagementPackEnumeration) == null ? d[null, childNode.SortingProperty].Value : (d[null, childNode.SortingProperty].Value as ManagementPackEnumeration).DisplayName);
                    else
                        childs = childs.OrderByDescending(d => (d[null, childNode.SortingProperty].Value as ManagementPackEnumeration) == null ? d[null, childNode.SortingProperty].Value : (d[null, childNode.SortingProperty].Value as ManagementPackEnumeration).DisplayName);
                }

                foreach (EnterpriseManagementObject emo in childs)
                {
                    viewEMObjectResult.Add(BuildTreeViewNodeObject(emo, childNode));
                }
            }
            return new ejDataModel<EMObject>(viewEMObjectResult, viewEMObjectResult.Count);
        }

        /// <summary>
        /// Parses a date sent by the client. Empty input gives DateTime.Now. A value ending in 'Z'
        /// is parsed as UTC and, since AdjustToUniversal is not set, comes back in local time.
        /// Otherwise the first four words are parsed with 'ddd MMM dd yyyy': 'Sat Nov 02 2019 ...'
        /// parses directly. A one-digit day, as in 'Sat Nov 2 2019', fails first, is padded to '02'
        /// and parsed again without AssumeUniversal, which leaves an unspecified kind.
        /// </summary>
        private DateTime GetWICalendarCurrentDate(string CurrentDate)
        {
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Info, "Try to parse date for work item calendar " + CurrentDate);
                DateTime res = DateTime.MinValue;
                if (string.IsNullOrEmpty(CurrentDate)) return DateTime.Now;
                if (CurrentDate.EndsWith("Z") && DateTime.TryParse(CurrentDate, null, DateTimeStyles.AssumeUniversal, out res))
                {
                    return res;
                }
                else
                {
                    string currentDate = Regex.Match(CurrentDate.ToString(), @"^(\w+\b.*?){4}").ToString();
                    string format = "ddd MMM dd yyyy";
                    try
                    {
                        res = DateTime.ParseExact(currentDate, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                    }
                    // resolves EX: Sat Nov 2 2019 22:05:28 GMT+0900 (Korean Standard Time)
                    catch (FormatException)
                    {
                        var dateArray = CurrentDate.Split(' ');
                        if (dateArray[2].Length == 1)
                            dateArray[2] = "0" + dateArray[2];
                        currentDate = dateArray[0] + ' ' + dateArray[1] + ' ' + dateArray[2] + ' ' + dateArray[3];
                        res = DateTime.ParseExact(currentDate, format, CultureInfo.InvariantCulture);
                    }
                    return res;
                }
            }
        }
    }
}
