/*
 * Backs a request offering authoring wizard. It keeps a parallel list of ExtendedQuestion objects
 * that add portal settings to the base wizard's questions: page breaks, repeating tables,
 * conditions and custom relationship targets. It also keeps multi-mappings, which fill a template
 * property from a token string. RetrieveValues loads the base offering and then reads the portal
 * extension object's Configuration, Questions and MultiMappings XML together with the presentation
 * mapping template; AssignValues writes that state back after base.AssignValues, and AcceptChanges
 * commits the offering and then the extension object. Between load and save,
 * Questions_CollectionChanged mirrors adds, moves and removals on the base Questions into
 * ExtendedQuestions, and extQuestion_PropertyChanged renumbers pages and re-spans repeating
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ServiceManager.Applications;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.Core.SdkUtilities;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataAdapters;
using Microsoft.EnterpriseManagement.UI.WpfControls;
using Microsoft.EnterpriseManagement.UI.Core.Connection;
using System.IO;
using Microsoft.EnterpriseManagement.ServiceManager.UI.Authoring.RequestOffering.Questions;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using System.Text;
using System.Security;
using Microsoft.EnterpriseManagement.Core.SdkUtilities.DataAdapters.EntityModelAdapters;
using Jaldania.ITSMPortal.Shared.RO;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog;
using Microsoft.EnterpriseManagement.Core.SdkUtilities.Common;
using Microsoft.EnterpriseManagement.ServiceManager.Application.Common;
using Microsoft.EnterpriseManagement.ServiceManager.Application.Common.Global;
using Jaldania.Tracing;
using QuestionModeEnum = obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.QuestionModeEnum;
using ConditionModeEnum = obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.ConditionModeEnum;
using DependOperators = obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.DependOperators;
using Pair = Microsoft.EnterpriseManagement.UI.DataModel.Pair<Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering.ObjectTemplate, Microsoft.EnterpriseManagement.Configuration.ManagementPackRelationship>;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    /// <summary>
    /// Wraps the base request offering wizard data. It adds the portal extension object's state and
    /// keeps ExtendedQuestions aligned with the base Questions collection for as long as the wizard
    /// is open.
    /// </summary>
    public class ROWizardData : RequestOfferingWizardData
    {
        /// <summary>
        /// One ExtendedQuestion per base Question, held at the same index. RetrieveValues fills it
        /// in SequenceId order and Questions_CollectionChanged mirrors later edits by index, so
        /// index-based code in this class assumes both lists line up.
        /// </summary>
        private ObservableCollection<ExtendedQuestion> extendedQuestions = new ObservableCollection<ExtendedQuestion>();
        [Obsolete("Please use currentPortalExtension instead due performance ")]
        private ManagementPackPortalElement elem;
        /// <summary>
        /// Portal extension object of the offering, read and written through its Configuration,
        /// Questions and MultiMappings string properties. RetrieveValues clears it first.
        /// AssignValues fetches or creates it when it is still null, and AcceptChanges saves it
        /// after the base commit succeeds.
        /// </summary>
        private IDataItem currentPortalExtension;
        /// <summary>
        /// Shared adapter query object, used both by RemoveDataItems and by the user-template
        /// cleanup in AcceptChanges.
        /// </summary>
        private DataAccessQuery dataAccessQuery = new DataAccessQuery();
        /// <summary>
        /// Parsed Questions XML from the extension object. It stays null for a new offering or one
        /// without an extension object, and every ExtendedQuestion built in this class receives it,
        /// including the ones created for newly added questions.
        /// </summary>
        private XDocument xQuestionsExtensionDoc;
        /// <summary>
        /// Parsed PresentationMappingTemplate of an existing offering, after custom list targets
        /// have been stripped. It is null for a new offering, and RetrieveValues then skips reading
        /// instance picker custom targets.
        /// </summary>
        private XDocument xQuestionsBaseDoc;
        /// <summary>
        /// Set by question moves and removals and by Verify's comparison with initQuestions, and
        /// never cleared in this class. Verify throws while it is set, and AcceptChanges deletes
        /// the offering's user templates when it is set.
        /// </summary>
        private bool resetTemplateRequired = false;
        /// <summary>
        /// Snapshot of the questions taken right after base.RetrieveValues on an existing offering.
        /// Verify compares it index by index with the current questions.
        /// </summary>
        private List<QuestionSimple> initQuestions;
        private ExtendedQuestion selectedQuestion;
        private ObjectTemplate selectedObjectTemplate;
        private bool isOpenRODirectly;
        private bool isUseSummary;
        private bool isRedirectRO;
        private bool isRedirectToNewTab;
        private string redirectROUrl;
        private IDataItem externalValidationScript;
        private string externalValidationMessage;
        /// <summary>
        /// Cache behind RootTemplateObjectCollectionFlatted. It is null until first read and reset
        /// to null whenever RootTemplateObjectCollection changes.
        /// </summary>
        private ObservableCollection<ObjectTemplate> rootTemplateObjectCollectionFlatted;
        private ObservableCollection<IDataItem> relatedSOs = new ObservableCollection<IDataItem>();
        /// <summary>
        /// Maps a target template property to a token string such as "{2} - {5}". Entries with an
        /// empty value are kept here but skipped when saving.
        /// </summary>
        private Dictionary<PropertyTemplate, string> multiMappingList = new Dictionary<PropertyTemplate, string>();
        /// <summary>
        /// Counts retries of AcceptChanges after the management pack error handled there. It is
        /// never reset, so one instance retries at most once.
        /// </summary>
        private int retryCount;

        /// <summary>
        /// The same instance for the whole lifetime of the object. Bindings can subscribe once, and
        /// the collection is changed in place rather than replaced.
        /// </summary>
        public ObservableCollection<ExtendedQuestion> ExtendedQuestions
        {
            get { return this.extendedQuestions; }
        }

        public ExtendedQuestion SelectedQuestion
        {
            get { return this.selectedQuestion; }
            set
            {
                if (this.selectedQuestion != value)
                {
                    this.selectedQuestion = value;
                    this.OnPropertyChanged("SelectedQuestion");
                }
            }
        }

        public ObjectTemplate SelectedObjectTemplate
        { 
            get
            {
                return this.selectedObjectTemplate;
            }
            set
            {
                if (this.selectedObjectTemplate != value)
                {
                    this.selectedObjectTemplate = value;
                    this.OnPropertyChanged("SelectedObjectTemplate");
                }
            }
        }
 
        public bool IsOpenRODirectly
        {
            get
            {
                return this.isOpenRODirectly;
            }
            set
            {
                if (this.isOpenRODirectly != value)
                {
                    this.isOpenRODirectly = value;
                    this.OnPropertyChanged("IsOpenRODirectly");
                }
            }
        }

        public bool IsUseSummary
        {
            get
            {
                return this.isUseSummary;
            }
            set
            {
                if (this.isUseSummary != value)
                {
                    this.isUseSummary = value;
                    this.OnPropertyChanged("IsUseSummary");
                }
            }
        }

        /// <summary>
        /// Besides storing the flag, a change here also swaps the offering's object template. That
        /// makes it a side-effect setter rather than a plain flag, and the order of assignment
        /// during load matters for it.
        /// </summary>
        public bool IsRedirectRO
        {
            get
            {
                return this.isRedirectRO;
            }
            set
            {
                if (this.isRedirectRO != value)
                {
                    this.isRedirectRO = value;
                    this.OnPropertyChanged("IsRedirectRO");
                    // Turning redirect on assigns a fixed object template looked up by Id, and
                    // turning it off clears the template. Both go through SetTemplate, so
                    // RootTemplateObjectCollection and its flattened cache are refreshed by the
                    // property change handler.
                    if (this.isRedirectRO)
                    {
                        IDataItem templateObject = ConsoleContextHelper.Instance.GetObjectTemplate(new Guid("03bc9162-041f-c987-8ce4-a5547cd9ca04"));
                        this.SetTemplate(templateObject);
                    }
                    else
                    {
                        this.SetTemplate(null);
                    }
                }
            }
        }

        public bool IsRedirectToNewTab
        {
            get
            {
                return this.isRedirectToNewTab;
            }
            set
            {
                if (this.isRedirectToNewTab != value)
                {
                    this.isRedirectToNewTab = value;
                    this.OnPropertyChanged("IsRedirectToNewTab");
                }
            }
        }

        public string RedirectROUrl
        {
            get
            {
                return this.redirectROUrl;
            }
            set
            {
                if (this.redirectROUrl != value)
                {
                    this.redirectROUrl = value;
                    this.OnPropertyChanged("RedirectROUrl");
                }
            }
        }

        public IDataItem ExternalValidationScript
        {
            get
            {
                return this.externalValidationScript;
            }
            set
            {
                if (this.externalValidationScript != value)
                {
                    this.externalValidationScript = value;
                    this.OnPropertyChanged("ExternalValidationScript");
                }
            }
        }

        public string ExternalValidationMessage
        {
            get
            {
                return this.externalValidationMessage;
            }
            set
            {
                if (this.externalValidationMessage != value)
                {
                    this.externalValidationMessage = value;
                    this.OnPropertyChanged("ExternalValidationMessage");
                }
            }
        }

        /// <summary>
        /// Exposes the private collection, which nothing else in this class fills; service
        /// offerings are edited on Offering["ServiceOfferings"] through AddSO and RemoveSO instead.
        /// </summary>
        public ObservableCollection<IDataItem> RelatedServiceOfferings
        {
            get { return this.relatedSOs; }
        }

        /// <summary>
        /// Returns the questions whose SequenceId is lower than that of the given question, in
        /// ExtendedQuestions order. For example, with SequenceIds 0 to 4 and a current question at
        /// 3, the result is 0, 1 and 2. A null argument yields an empty list, never null.
        /// </summary>
        public List<ExtendedQuestion> GetQuestionsBefore(ExtendedQuestion currentQuestion)
        {
            var retVal = new List<ExtendedQuestion>();

            if (currentQuestion != null)
            {
                retVal.AddRange(this.ExtendedQuestions
                    .Where(q => q.BaseQuestion.SequenceId < currentQuestion.BaseQuestion.SequenceId));
            }

            return retVal;
        }

        /// <summary>
        /// Exposes the live dictionary. Callers should change entries through AddMultiMapping so
        /// that token links and change notification are kept.
        /// </summary>
        public Dictionary<PropertyTemplate, string> MultiMappingList 
        {
            get { return this.multiMappingList; }
        }

        /// <summary>
        /// Built on first read by flattening the base RootTemplateObjectCollection tree through
        /// InstancePickerConfigControl.Flatten, then reused. BaseWizardData_PropertyChanged drops
        /// the cache when the root collection changes, so the next read rebuilds it.
        /// </summary>
        public ObservableCollection<ObjectTemplate> RootTemplateObjectCollectionFlatted
        {
            get
            {
                if (rootTemplateObjectCollectionFlatted == null)
                {
                    this.rootTemplateObjectCollectionFlatted = new ObservableCollection<ObjectTemplate>();
                    Console.UI.ROWizard.AdvancedConfig.InstancePickerConfigControl.Flatten(rootTemplateObjectCollectionFlatted, base.RootTemplateObjectCollection);
                }
                return rootTemplateObjectCollectionFlatted;
            }
        }

        /// <summary>
        /// Subscribes to the base Questions and to this object's own PropertyChanged before
        /// anything else runs, so every later change to questions or template is mirrored.
        /// </summary>
        public ROWizardData(IDataItem instance)
            : base(instance)
        {
            using (TraceHelper trace = new TraceHelper(true))
            {
                this.Questions.CollectionChanged += new NotifyCollectionChangedEventHandler(Questions_CollectionChanged);
                this.PropertyChanged += new PropertyChangedEventHandler(BaseWizardData_PropertyChanged);

                // Forces extension registration for the current management group before any
                // extension data is read. In verbose tracing, the returned registrations are
                // logged one by one when the result is a list of ExtensionRegistration.
                object obj = GetExtensionsForced();
                if (trace.ShouldTrace(TraceEventLevel.Verbose))
                {
                    if (obj is IList<ExtensionRegistration>)
                    {
                        foreach (var ex in (IList<ExtensionRegistration>)obj)
                        {
                            trace.WriteVerbose("Extension data:");
                            trace.WriteVerbose("\tTypeIdentifier: {0}", ex.TypeIdentifier);
                            trace.WriteVerbose("\tAssemblyQualifiedName: {0}", ex.AssemblyQualifiedName);
                            trace.WriteVerbose("\tExtensionType: {0}", ex.ExtensionType);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the management group from the framework service container's
        /// IManagementGroupSession and hands it to ExtensionRegistrator; its result is returned as
        /// an untyped object.
        /// </summary>
        private object GetExtensionsForced()
        {
            return Shared.RO.ExtensionRegistrator.GetExtensionsForced(((IManagementGroupSession)((IServiceContainer)FrameworkServices.GetService(typeof(IServiceContainer))).GetService(typeof(IManagementGroupSession))).ManagementGroup);
        }

        /// <summary>
        /// Chains notifications. A Template change raises RootTemplateObjectCollection, which
        /// re-enters this handler, drops the flattened cache and raises
        /// RootTemplateObjectCollectionFlatted. One template change therefore refreshes both
        /// collections.
        /// </summary>
        private void BaseWizardData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Template")
            {
                this.OnPropertyChanged("RootTemplateObjectCollection");
            }
            else if (e.PropertyName == "RootTemplateObjectCollection")
            {
                this.rootTemplateObjectCollectionFlatted = null;
                this.OnPropertyChanged("RootTemplateObjectCollectionFlatted");
            }
        }

        /// <summary>
        /// Invokes the non-public Template setter through reflection on the runtime type. The
        /// change then goes through the base class's own setter logic instead of touching a field
        /// directly.
        /// </summary>
        public void SetTemplate(IDataItem template)
        {
            this.GetType().GetMethod("set_Template", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty).Invoke(this, new object[] { template });
        }

        /// <summary>
        /// Loads the wizard state in this order: strip custom list targets, run
        /// base.RetrieveValues, merge the preview form sub-projection, then for existing offerings
        /// read the extension configuration, build ExtendedQuestions, link repeating tables, read
        /// conditions and load multi-mappings. Any failure is traced and rethrown.
        /// </summary>
        protected override void RetrieveValues()
        {
            using (TraceHelper trace = new TraceHelper(true))
            {
                try
                {
                    // Cleared so that a second load cannot reuse the extension object of an
                    // earlier load.
                    currentPortalExtension = null;

                    IManagementGroupSession mgSession =
                        (IManagementGroupSession)
                            ((IServiceContainer) FrameworkServices.GetService(typeof (IServiceContainer)))
                                .GetService(typeof (IManagementGroupSession));

                    // New offerings have no stored mapping template, so the stripping step only
                    // runs for existing ones.
                    if (!(bool)this.Offering["$IsNew$"])
                    {
                        string presMappingTemplate = (string)this.Offering["PresentationMappingTemplate"];

                        xQuestionsBaseDoc = XDocument.Parse(presMappingTemplate);
                        // Selects targets with Criteria Custom under List control sources.
                        // AssignValues writes these from MultiMappingList, so they are removed
                        // before base.RetrieveValues reads the template and are rebuilt on the
                        // next save.
                        IEnumerable<XElement> multimappingElems = xQuestionsBaseDoc
                            .XPathSelectElements("//Sources/Source[@ControlType='System.SupportingItem.PortalControl.List']/Targets/Target[Criteria='Custom']");

                        if (multimappingElems.Count() > 0)
                        {
                            foreach (XElement multimappingElem in multimappingElems)
                            {
                                multimappingElem.Remove();
                            }

                            // Written back only when something was removed. Otherwise the offering
                            // property keeps its original string.
                            this.Offering["PresentationMappingTemplate"] = xQuestionsBaseDoc.ToString();
                        }
                    }

                    try
                    {
                        // Must run after the stripping above so that the base wizard never sees
                        // the custom list targets; any failure is wrapped with context.
                        base.RetrieveValues();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Unable to retrieve values from base Request Offering", ex);
                    }

                    ConsoleContextHelper.Instance.FetchAndMergeSubProjection(this.Offering, Constants.TP_Jaldania_ITSMPortalSupporting_RequestOffering_PreviewForm_ProjectionType);

                    // A new offering stops here. ExtendedQuestions stays empty and initQuestions
                    // stays null, so Verify skips its comparison.
                    if ((bool)this.Offering["$IsNew$"])
                    {
                        return;
                    }

                    //Save initial questions to resolve multimapping problem    
                    this.initQuestions = this.Questions.Select(item => new QuestionSimple(item)).ToList();

                    // Looked up from the offering itself. When no extension object exists,
                    // xQuestionsExtensionDoc stays null and the configuration flags keep their
                    // defaults.
                    currentPortalExtension = ROExtensionsHelper.GetExtensionObject(this.Offering);

                    if (currentPortalExtension != null)
                    {
                        RequestOfferingConfiguration iConfig = new RequestOfferingConfiguration((string)currentPortalExtension["Configuration"]);
                        this.IsOpenRODirectly = iConfig.IsOpenRODirectly;
                        this.IsUseSummary = iConfig.IsUseSummary;

                        // Setting IsRedirectRO to true also replaces the object template, so a
                        // redirect offering loads with that fixed template.
                        this.IsRedirectRO = iConfig.IsRedirectRO;
                        this.IsRedirectToNewTab = iConfig.IsRedirectToNewTab;
                        this.RedirectROUrl = iConfig.RedirectROUrl;

                        // The message is only read when a script Id is present. Without a script,
                        // ExternalValidationMessage keeps its current value.
                        if (iConfig.ExternalValidationScriptId.HasValue)
                        {
                            this.ExternalValidationScript = ConsoleContextHelper.Instance.GetInstance(iConfig.ExternalValidationScriptId.Value);
                            this.ExternalValidationMessage = iConfig.ExternalValidationMessage;
                        }

                        xQuestionsExtensionDoc = XDocument.Parse((string)currentPortalExtension["Questions"]);
                    }

                    // Page numbers count page breaks in SequenceId order, and only break questions
                    // get a number here. For example, breaks on the second and fifth questions get
                    // 1 and 2. extQuestion_PropertyChanged later numbers every question whenever a
                    // break changes.
                    int curPageNmbr = 0;
                    // Ordering by SequenceId makes each ExtendedQuestions index match the
                    // question's position in the sequence, which the index-based handlers rely on.
                    foreach (Question curQuestion in this.Questions.OrderBy<Question, int>(q => q.SequenceId))
                    {
                        ExtendedQuestion eQuestion = new ExtendedQuestion(curQuestion, xQuestionsExtensionDoc);
                        if (eQuestion.IsPageBreak)
                        {
                           eQuestion.PageNmbr = ++curPageNmbr;
                        }

                        eQuestion.PropertyChanged += new PropertyChangedEventHandler(extQuestion_PropertyChanged);

                        if (xQuestionsBaseDoc != null)
                        {
                            // The mapping source for this question is the child of Sources whose
                            // Ordinal attribute equals the question's SequenceId as text.
                            XElement sourceTempEl = xQuestionsBaseDoc.Root.Element("Data").Element("PresentationMappingTemplate").Element("Sources").Elements()
                                .Where(el => el.Attribute(XName.Get("Ordinal")) != null && el.Attribute(XName.Get("Ordinal")).Value == curQuestion.SequenceId.ToString())
                                .FirstOrDefault();

                            // Only instance pickers carry custom relationship targets. The
                            // question's query configuration is deserialized from its control XML
                            // to find which targets the base configuration already produces.
                            if (QuestionExtension.GetPortalEnumValue(curQuestion) == PortalControlsEnum.InstancePicker)
                            {
                                bool isAddAsAffectedItem = false;

                                //Check if there was a custom mapping for the Instance Picker - add it as field

                                QueryConfiguration queryConfig = Library.FromXml(ControlObjectSerializers.QueryConfigurationSerializer, curQuestion.ControlObject.ControlConfiguration.Configuration.OuterXml) as QueryConfiguration;
                                if (queryConfig != null && queryConfig.RelationshipConfiguration != null
                                    && queryConfig.RelationshipConfiguration.AddSelectedItemsAsAffectedConfigItems)
                                {
                                    isAddAsAffectedItem = true;
                                }

                                // Holds the relationship implied by the base configuration: the
                                // affected item relationship when the picker adds its items as
                                // affected items, otherwise the configured RelationshipId parsed
                                // as a Guid. A RelationshipId that does not parse raises an
                                // exception naming it.
                                Guid relatedItemRelGuid = Guid.Empty;

                                if (isAddAsAffectedItem)
                                {
                                    relatedItemRelGuid = Constants.Rel_System_WorkItemAboutConfigItem;
                                }
                                else if (queryConfig.RelationshipConfiguration != null && !string.IsNullOrEmpty(queryConfig.RelationshipConfiguration.RelationshipId))
                                {
                                    try
                                    {
                                        relatedItemRelGuid = new Guid(queryConfig.RelationshipConfiguration.RelationshipId);
                                    }
                                    catch
                                    {
                                        throw new Exception("Unable to parse relationship ID for configuration from value " + queryConfig.RelationshipConfiguration.RelationshipId);
                                    }
                                }

                                // Every target of the source is checked. Those the base
                                // configuration already creates are skipped, and the rest become
                                // custom targets on the question.
                                IEnumerable<XElement> mappingTartgetEls = sourceTempEl.Element("Targets").Elements();

                                foreach (XElement mappingTartgetEl in mappingTartgetEls)
                                {
                                    string pathFromTemplate = mappingTartgetEl.Attribute(XName.Get("Path")).Value;

                                    string relIdString = mappingTartgetEl.Attribute(XName.Get("RelationshipId")).Value;
                                    Guid customRelId;

                                    try
                                    {
                                        customRelId = new Guid(relIdString);
                                    }
                                    catch
                                    {
                                        throw new Exception("Unable to parse relationship ID from value " + relIdString);
                                    }

                                    // A target of the affected item relationship on the configured
                                    // affected item path is produced by the base configuration, so
                                    // it is not treated as custom.
                                    if (isAddAsAffectedItem && Constants.Rel_System_WorkItemAboutConfigItem == customRelId
                                        && queryConfig.RelationshipConfiguration.AffectedItemRelationshipPath == pathFromTemplate)
                                    {
                                        continue;
                                    }

                                    // The same holds for a related item target that uses the
                                    // related item relationship on the configured related item
                                    // path.
                                    if (queryConfig.RelationshipConfiguration != null && queryConfig.RelationshipConfiguration.AddSelectedItemsAsRelatedItems
                                        && !string.IsNullOrEmpty(queryConfig.RelationshipConfiguration.RelationshipId)
                                        && customRelId == Constants.Rel_System_WorkItemRelatesToConfigItem
                                        && queryConfig.RelationshipConfiguration.RelatedItemRelationshipPath == pathFromTemplate)
                                    {
                                        continue;
                                    }

                                    // A remaining target becomes a custom pair only when its Path
                                    // matches the FullPath of some flattened template object.
                                    // Unmatched paths are dropped silently.
                                    ObjectTemplate queryOutputTemplate = this.RootTemplateObjectCollectionFlatted.Where(ot => ot.FullPath == pathFromTemplate).FirstOrDefault();

                                    if (queryOutputTemplate != null)
                                    {
                                        // The pair holds the template object and the relationship
                                        // class resolved from the management group, which
                                        // AssignValues later writes back as a Target element.
                                        Pair curCustomPair = new Pair(queryOutputTemplate, mgSession.ManagementGroup.EntityTypes.GetRelationshipClass(customRelId));

                                        eQuestion.CustomRelationshipsTargets.Add(curCustomPair);
                                    }
                                }
                            }
                        }

                        this.extendedQuestions.Add(eQuestion);
                    }

                    // Fill temporary properties for repeating tables table
                    int lastQuestionInTempNmbr = this.extendedQuestions.Count;
                    for (int i = 0; i < this.extendedQuestions.Count; i++)
                    {
                        if (this.extendedQuestions[i].IsRepeatingTable)
                        {
                            lastQuestionInTempNmbr = this.extendedQuestions[i].RepeatingTableLastQuestionInt;
                            this.extendedQuestions[i].RepeatingTableLastQuestion = this.extendedQuestions.First(q => q.BaseQuestion.SequenceId == lastQuestionInTempNmbr);
                        }
                    }

                    if (this.xQuestionsExtensionDoc != null)
                    {
                        // Only questions that have a Depends element are visited. Their Ordinal
                        // attribute selects the ExtendedQuestion with the same SequenceId.
                        foreach (XElement xQuestion in this.xQuestionsExtensionDoc.Root.Element("Data").Element("Questions").Elements()
                            .Where(el => el.Element("Depends") != null))
                        {
                            // Only the first child of Depends is read. A condition whose Mode is
                            // NoCondition, or has no Mode, leaves the question unconditional.
                            XElement dependElem = xQuestion.Element("Depends").Elements().FirstOrDefault();
                            // The Mode value is parsed with Enum.Parse, which throws when the text
                            // does not name a ConditionModeEnum member.
                            if (dependElem != null && dependElem.Attribute(XName.Get("Mode")) != null && (ConditionModeEnum)Enum.Parse(typeof(ConditionModeEnum), dependElem.Attribute(XName.Get("Mode")).Value) != ConditionModeEnum.NoCondition)
                            {
                                ExtendedQuestion curQuestion = this.ExtendedQuestions.Where(
                                    q => q.BaseQuestion.SequenceId == Int32.Parse(xQuestion.Attribute(XName.Get("Ordinal")).Value))
                                    .FirstOrDefault();

                                curQuestion.ConditionMode = (ConditionModeEnum)Enum.Parse(typeof(ConditionModeEnum), dependElem.Attribute(XName.Get("Mode")).Value);

                                // Only a DependFromValue condition with a DependFrom attribute
                                // links to another question. Other condition shapes keep just the
                                // mode and the UseForPage flag.
                                if (dependElem.Name.LocalName == "DependFromValue" && dependElem.Attribute(XName.Get("DependFrom")) != null)
                                {
                                    curQuestion.DependedQuestion = this.ExtendedQuestions.Where(
                                        q => q.BaseQuestion.SequenceId == Int32.Parse(dependElem.Attribute(XName.Get("DependFrom")).Value))
                                        .FirstOrDefault();

                                    if (dependElem.Attribute(XName.Get("QueryResultColumn")) != null)
                                    {
                                        curQuestion.DependQueryResultColumn = dependElem.Attribute(XName.Get("QueryResultColumn")).Value;
                                    }

                                    if (dependElem.Attribute(XName.Get("Operator")) != null)
                                    {
                                        curQuestion.DependOperator = (DependOperators)Enum.Parse(typeof(DependOperators), dependElem.Attribute(XName.Get("Operator")).Value);
                                    }

                                    // When the operator is ExternalScript, the ExternalScriptId
                                    // attribute must hold a Guid of an existing instance. Any
                                    // failure is rethrown with the question's display name.
                                    try
                                    {
                                        if (curQuestion.DependOperator == DependOperators.ExternalScript)
                                        {
                                            Guid externalScriptId = new Guid(dependElem.Attribute(XName.Get("ExternalScriptId")).Value);
                                            curQuestion.ConditionExternalScript = ConsoleContextHelper.Instance.GetInstance(externalScriptId);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new Exception(string.Format("Unable to parse ExternalScriptId for question {0}", curQuestion.BaseQuestion.DisplayName), ex);
                                    }

                                    // The Value text is first stored as a string and then
                                    // converted according to the control class of the question it
                                    // depends on, so that it matches the value type that control
                                    // produces.
                                    if (dependElem.Attribute(XName.Get("Value")) != null)
                                    {
                                        curQuestion.DependedValue = dependElem.Attribute(XName.Get("Value")).Value;

                                        // For a List control, a non-empty Value is an enumeration
                                        // Id and is replaced by the enumeration item. A bad Id
                                        // throws with the whole extension XML in the message.
                                        if ((Guid)curQuestion.DependedQuestion.BaseQuestion.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_List
                                            && !string.IsNullOrEmpty(dependElem.Attribute(XName.Get("Value")).Value))
                                        {
                                            try
                                            {
                                                curQuestion.DependedValue = ConsoleContextHelper.Instance.GetEnumeration(new Guid(dependElem.Attribute(XName.Get("Value")).Value));
                                            }
                                            catch (Exception ex)
                                            {
                                                throw new Exception(String.Format("Unable to parse Value {0} for question {1}, expected control Type: List"
                                                    + "\r\nPlease check extension template, possible reason is import\\export extensions between environment"
                                                    + "\r\n{2}", dependElem.Attribute(XName.Get("Value")).Value, curQuestion.BaseQuestion.DisplayName, xQuestionsExtensionDoc.Root.ToString()), ex);
                                            }
                                        }

                                        // A Boolean control's text becomes a bool only when
                                        // bool.TryParse accepts it, for example "True"; otherwise
                                        // the string is kept.
                                        if ((Guid)curQuestion.DependedQuestion.BaseQuestion.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_Boolean
                                            && !string.IsNullOrEmpty((string)curQuestion.DependedValue))
                                        {
                                            bool result = false;
                                            if (bool.TryParse((string)curQuestion.DependedValue, out result))
                                            {
                                                curQuestion.DependedValue = result;
                                            }
                                        }
                                        else if ((Guid)curQuestion.DependedQuestion.BaseQuestion.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_DateTime
                                            && !string.IsNullOrEmpty((string)curQuestion.DependedValue))
                                        {
                                            DateTime result = DateTime.Now;
                                            if (DateTime.TryParse((string)curQuestion.DependedValue, out result))
                                            {
                                                curQuestion.DependedValue = result;
                                            }
                                        }
                                        else if ((Guid)curQuestion.DependedQuestion.BaseQuestion.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_InstancePicker
                                            && !string.IsNullOrEmpty(dependElem.Attribute(XName.Get("Value")).Value))
                                        {
                                            AddressableOutputsAddressableOutput queryOutput = curQuestion.DependedQuestion.BaseQuestion.ControlObject.AddressableOutputs
                                                .Where(o => o.OutputName == curQuestion.DependQueryResultColumn)
                                                .FirstOrDefault();

                                            if (queryOutput != null && queryOutput.OutputType == "enum")
                                            {
                                                try
                                                {
                                                    curQuestion.DependedValue = ConsoleContextHelper.Instance.GetEnumeration(new Guid(dependElem.Attribute(XName.Get("Value")).Value));
                                                }
                                                catch (Exception ex)
                                                {
                                                    throw new Exception(String.Format("Unable to parse Value {0} for question {1}, expected control Type: InstancePicker"
                                                        + "\r\nPlease check extension template, possible reason is import\\export extensions between environment"
                                                        + "\r\n{2}", dependElem.Attribute(XName.Get("Value")).Value, curQuestion.BaseQuestion.DisplayName, xQuestionsExtensionDoc.Root.ToString()), ex);
                                                }
                                            }
                                        }
                                    }
                                }

                                bool usedForPage = false;
                                // UseForPage is applied only when the attribute exists and parses
                                // as a bool. Otherwise the question keeps its current value.
                                if (dependElem.Attribute(XName.Get("UseForPage")) != null && bool.TryParse(dependElem.Attribute(XName.Get("UseForPage")).Value, out usedForPage))
                                {
                                    curQuestion.DependIsUseForPage = usedForPage;
                                }
                            }
                        }
                    }

                    // Multi-mappings load only from a non-empty MultiMappings property of the
                    // extension object.
                    if (currentPortalExtension != null && !String.IsNullOrEmpty((string)currentPortalExtension["MultiMappings"]))
                    {
                        XDocument xMultiMappingDocument = XDocument.Parse((string)currentPortalExtension["MultiMappings"]);
                        // Flattens the first root template object and all of its descendants depth
                        // first, then indexes their properties by FullPath. When two properties
                        // share a path, the first one found wins.
                        ObjectTemplate templateRoot = this.RootTemplateObjectCollection.FirstOrDefault();
                        List<ObjectTemplate> flattedObjectTemplate = new List<ObjectTemplate>();
                        flattedObjectTemplate.Add(templateRoot);
                        AddChildItems(flattedObjectTemplate, templateRoot);

                        Dictionary<string, PropertyTemplate> propList = new Dictionary<string, PropertyTemplate>();

                        foreach (var item in flattedObjectTemplate)
                        {
                            foreach (var prop in item.Properties)
                            {
                                if (!propList.ContainsKey(prop.FullPath))
                                {
                                    propList.Add(prop.FullPath, prop);
                                }
                            }
                        }

                        foreach (XElement xMapping in xMultiMappingDocument.Root.Element("Data").Element("MultiMappings").Elements())
                        {
                            PropertyTemplate outputProperty = null;
                            string path = xMapping.Attribute(XName.Get("Path")).Value;
                            // A mapping whose path is missing from the template throws when it has
                            // a template string. If its template string is empty, it is skipped
                            // without error.
                            if (!propList.ContainsKey(path))
                            {
                                string templateName = xMapping.Element("Template").Value;
                                if (!string.IsNullOrEmpty(templateName))
                                {
                                    throw new Exception(string.Format("Path '{0}' for template '{1}' not found in target template. "
                                        + "Please check the template and\\or remove this multimapping manually in XML.", path, templateName));
                                }
                            }
                            else
                            {
                                outputProperty = propList[path];

                                if (outputProperty != null)
                                {
                                    // Passing true only records the mapping. Token-to-question
                                    // links are left as the base wizard loaded them.
                                    AddMultiMapping(outputProperty, xMapping.Element("Template").Value, true);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    trace.WriteError(ex);
                    throw ex;
                }

                // Raised after the try block, so only a load that did not throw notifies bindings.
                this.OnPropertyChanged("ExtendedQuestions");
            }
        }

        /// <summary>
        /// Appends every descendant of the given object to the list in depth-first pre-order: a
        /// child, then that child's children, then its next sibling.
        /// </summary>
        private void AddChildItems(List<ObjectTemplate> list, ObjectTemplate templateObject)
        {
            foreach (var child in templateObject.Children)
            {
                list.Add(child);
                AddChildItems(list, child);
            }
        }

        /// <summary>
        /// Builds an extension identifier for the name in the target management pack and returns
        /// its text. Returns an empty string when no target management pack is set.
        /// </summary>
        private string CreateExtensionInstanceId(string name, string extensionId)
        {
            string result = "";
            if (this.TargetMP != null)
            {
                result = ManagementPackDataType.GetExtensionIdentifier(this.TargetMP, name, extensionId).ToString();
            }

            return result;
        }

        /// <summary>
        /// Runs base.AssignValues first so that Offering holds the current presentation mapping. It
        /// then adds custom instance picker targets, ensures an ID and an extension object, and
        /// serializes configuration, questions and multi-mappings into the extension object.
        /// Finally it writes the modified mapping template back to the offering.
        /// </summary>
        protected override void AssignValues()
        {
            using (TraceHelper trace = new TraceHelper(true))
            {
                try
                {
                    try
                    {
                        base.AssignValues();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Unable to assign property for base Request Offering", ex);
                    }

                    // This document is edited in memory by both the custom target step and the
                    // multi-mapping step. It is only stored back on Offering at the end of the
                    // method.
                    XDocument xPresMappingDocument = XDocument.Parse((string)this.Offering["PresentationMappingTemplate"]);
                    XElement sourcesEl = xPresMappingDocument.Root.Element("Data").Element("PresentationMappingTemplate").Element("Sources");

                    //Add mappings for multimappings
                    IEnumerable<ExtendedQuestion> questionsWithCustomRel
                        = this.ExtendedQuestions.Where(q => q.CustomRelationshipsTargets != null && q.CustomRelationshipsTargets.Count > 0);

                    // For each instance picker with custom targets, the pair is written as a
                    // Target element unless one with the same Path and RelationshipId already
                    // exists. For example, a pair whose path is already mapped with that
                    // relationship adds nothing.
                    if (questionsWithCustomRel.Count() > 0)
                    {
                        foreach (ExtendedQuestion questionWithCustomRel in questionsWithCustomRel)
                        {
                            XElement sourceTempEl = sourcesEl.Elements().Where(el => el.Attribute(XName.Get("Ordinal")) != null && el.Attribute(XName.Get("Ordinal")).Value == questionWithCustomRel.BaseQuestion.SequenceId.ToString()).FirstOrDefault();
                            if (sourceTempEl != null)
                            {
                                XElement targetsEl = sourceTempEl.Element("Targets");

                                foreach (Pair customTarget in questionWithCustomRel.CustomRelationshipsTargets)
                                {
                                    //check if there was such custom mapping
                                    if (targetsEl.Elements().Where(el => el.Attribute(XName.Get("Path")) != null && el.Attribute(XName.Get("Path")).Value == customTarget.Key.FullPath
                                        && el.Attribute(XName.Get("RelationshipId")) != null && el.Attribute(XName.Get("RelationshipId")).Value == ((ManagementPackItem)customTarget.Value).Id.ToString()).Count() == 0)
                                    {
                                        XElement mappingEl = new XElement(XName.Get("Target"));
                                        mappingEl.Add(new XAttribute(XName.Get("Path"), customTarget.Key.FullPath));
                                        // OutputName "$InstanceValue$" maps the selected instance
                                        // itself to the target. RetrieveValues reads such targets
                                        // back through their Path and RelationshipId.
                                        mappingEl.Add(new XAttribute(XName.Get("OutputName"), "$InstanceValue$"));
                                        mappingEl.Add(new XAttribute(XName.Get("RelationshipId"), ((ManagementPackItem)customTarget.Value).Id));

                                        targetsEl.Add(mappingEl);
                                    }
                                }
                            }
                        }
                    }

                    // An offering without an ID gets one built from "Offering" plus a new Guid in
                    // "N" form (32 hex digits), passed through CreateExtensionInstanceId. With no
                    // target management pack, that returns an empty string.
                    if (string.IsNullOrEmpty((string)this.Offering["ID"]))
                    {
                        this.Offering["ID"] = this.CreateExtensionInstanceId(string.Format(CultureInfo.InvariantCulture, "Offering{0}", Guid.NewGuid().ToString("N")), base.ExtensionTypeName);
                    }

                    // The extension object from load is reused. When there is none, an existing
                    // one is looked up for the offering and only then created.
                    if (currentPortalExtension == null)
                    {
                        currentPortalExtension = ROExtensionsHelper.GetExtensionObject(this.Offering) ?? ROExtensionsHelper.CreateExtensionObject(this.Offering);
                    }

                    // The configuration is rebuilt from the current property values on every save.
                    // Free text fields are XML-escaped, and the script Id is left empty when no
                    // script is chosen.
                    currentPortalExtension["Configuration"] = string.Format("<Config><IsOpenRODirectly>{0}</IsOpenRODirectly><IsUseSummary>{1}</IsUseSummary><ExternalValidationScriptId>{2}</ExternalValidationScriptId><ExternalValidationMessage>{3}</ExternalValidationMessage><IsRedirectRO>{4}</IsRedirectRO><RedirectROUrl>{5}</RedirectROUrl><IsRedirectToNewTab>{6}</IsRedirectToNewTab></Config>"
                        , this.IsOpenRODirectly
                        , this.IsUseSummary
                        , this.ExternalValidationScript != null ? this.ExternalValidationScript["$Id$"] : ""
                        , SecurityElement.Escape(this.ExternalValidationMessage)
                        , this.IsRedirectRO
                        , SecurityElement.Escape(this.RedirectROUrl)
                        , this.IsRedirectToNewTab);

                    // Each save gives the Questions object a new ID, made from a prefix and a new
                    // Guid and turned into an extension identifier when a target management pack
                    // is set.
                    string idGuid = string.Format(CultureInfo.InvariantCulture, "ITSMQuestions{0}", Guid.NewGuid().ToString("N"));

                    if (this.TargetMP != null)
                    {
                        idGuid = ManagementPackDataType.GetExtensionIdentifier(this.TargetMP, idGuid, "QuestionsType").ToString();
                    }

                    //create extensions property

                    try
                    {
                        StringBuilder sbManual = new StringBuilder();
                        sbManual.AppendFormat("<Object ID=\"{0}\">\r\n", idGuid);
                        sbManual.AppendLine("<References />");
                        sbManual.AppendLine("<Data>");
                        sbManual.AppendLine("<Questions>");
                        // One Question element is written per ExtendedQuestion, in
                        // ExtendedQuestions order and keyed by SequenceId in Ordinal.
                        // RetrieveValues matches questions back by that Ordinal.
                        foreach (ExtendedQuestion question in this.extendedQuestions)
                        {
                            sbManual.AppendFormat("<Question Ordinal=\"{0}\" IsPageBreak=\"{1}\" PageTitle=\"{2}\" IsAutoForward=\"{3}\" IsRepeating=\"{4}\"", question.BaseQuestion.SequenceId, question.IsPageBreak, SecurityElement.Escape(question.PageTitle), question.IsAutoForward, question.IsRepeatingTable);

                            if (question.IsRepeatingTable)
                            {
                                // LastRepeatQuestion is written as a SequenceId, and loading
                                // finds the question by it.
                                sbManual.AppendFormat(" RepeatingTableTitle=\"{0}\" LastRepeatQuestion=\"{1}\" RepeatingTableMaxAppearance=\"{2}\" RepeatingTableMinAppearance=\"{3}\" "
                                    , SecurityElement.Escape(question.RepeatingTableTitle), question.RepeatingTableLastQuestion.BaseQuestion.SequenceId
                                    , question.RepeatingTableMaxAppearance, question.RepeatingTableMinAppearance);
                            }

                            // Members of a repeating table also record whether they are shown in
                            // the summary. Root-only attributes are written only for the table
                            // root.
                            if (question.IsInRepeatingTable)
                            {
                                sbManual.AppendFormat(" RepeatingTableShowInSummary=\"{0}\" ", question.RepeatingTableIsUseInSummary);
                            }

                            sbManual.AppendLine(">");
                            // Only conditional questions get a Depends element, always as a single
                            // DependFromValue with Enabled="true", which is the one element
                            // RetrieveValues reads back.
                            if (question.ConditionMode != ConditionModeEnum.NoCondition)
                            {
                                // Reverses the conversion done at load. List and instance picker
                                // values are stored as their item Id, and DateTime values in
                                // round-trip "O" format; any other value is written through
                                // ToString.
                                object dependedValue = question.DependedValue;

                                if ((Guid)question.DependedQuestion.BaseQuestion.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_List && question.DependedValue is IDataItem)
                                {
                                    dependedValue = (question.DependedValue as IDataItem)["Id"];
                                }
                                else if ((Guid)question.DependedQuestion.BaseQuestion.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_InstancePicker && question.DependedValue is IDataItem)
                                {
                                    dependedValue = (question.DependedValue as IDataItem)["Id"];
                                }
                                else if ((Guid)question.DependedQuestion.BaseQuestion.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_DateTime && question.DependedValue is DateTime)
                                {
                                    dependedValue = ((DateTime)question.DependedValue).ToString("O");
                                }

                                Guid externalScriptId = new Guid();

                                // An ExternalScript condition without a script throws here, which
                                // aborts the whole save with the wrapped error. For other
                                // operators, externalScriptId keeps its default value.
                                if (question.DependOperator == DependOperators.ExternalScript)
                                {
                                    if (question.ConditionExternalScript == null)
                                    {
                                        throw new ArgumentNullException("ConditionExternalScript");
                                    }

                                    externalScriptId = (Guid)question.ConditionExternalScript["$Id$"];
                                }

                                string valueString = dependedValue != null ? dependedValue.ToString() : "";
                                valueString = SecurityElement.Escape(valueString);

                                sbManual.AppendFormat(@"<Depends><DependFromValue DependFrom=""{0}"" Mode=""{1}"" Enabled=""true"" Operator=""{2}"" Value=""{3}"" UseForPage=""{4}"" QueryResultColumn=""{5}"" ExternalScriptId=""{6}"" /></Depends>" + "\r\n", question.DependedQuestion.BaseQuestion.SequenceId, question.ConditionMode, question.DependOperator, valueString, question.DependIsUseForPage, question.DependQueryResultColumn, externalScriptId);
                            }
                            // Each question's own configuration XML is appended inside its
                            // Question element, after the Depends element if there is one.
                            sbManual.AppendLine(question.Configuration.ToXml());
                            sbManual.AppendLine("</Question>");
                        }

                        sbManual.AppendLine("</Questions>");
                        sbManual.AppendLine("</Data>");
                        sbManual.AppendLine("</Object>");

                        currentPortalExtension["Questions"] = sbManual.ToString();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Unable to assign extended questions", ex);
                    }

                    //save multimapping

                    try
                    {
                        StringBuilder sbManual = new StringBuilder();
                        // The MultiMappings object also gets a new ID on every save, built the
                        // same way as the Questions ID.
                        idGuid = string.Format(CultureInfo.InvariantCulture, "ITSMMultiMappings{0}", Guid.NewGuid().ToString("N"));

                        if (this.TargetMP != null)
                        {
                            idGuid = ManagementPackDataType.GetExtensionIdentifier(this.TargetMP, idGuid, "MultiMappingsDataType").ToString();
                        }

                        sbManual.AppendFormat("<Object ID='{0}'>\r\n", idGuid);
                        sbManual.AppendLine("<References />");
                        sbManual.AppendLine("<Data>");
                        sbManual.AppendLine("<MultiMappings>");
                        // Matches tokens such as {3} or {-1} in a mapping template. The captured
                        // number is read as a 1-based question position.
                        Regex TokenRegex_Replace = new Regex(@"{(-?\d+)}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                        foreach (var kvpair in this.MultiMappingList)
                        {
                            if (!String.IsNullOrEmpty(kvpair.Value))
                            {
                                // The template text is wrapped in CDATA, so its braces and other
                                // characters are kept as they are.
                                sbManual.AppendFormat("<MultiMapping Path=\"{0}\"><Template><![CDATA[{1}]]></Template></MultiMapping>\r\n", kvpair.Key.FullPath, kvpair.Value);
                                string tempMapping = kvpair.Value;

                                foreach (Match m in TokenRegex_Replace.Matches(tempMapping))
                                {
                                    int qIndex = int.MaxValue;

                                    if (int.TryParse(m.Groups[1].Value, out qIndex))
                                    {
                                        trace.WriteVerbose("\tmultymapping index: {0}", qIndex);
                                        // Tokens count from one. With six questions, {2} selects
                                        // ExtendedQuestions[1], while {7} becomes 6, which is out
                                        // of range and throws.
                                        qIndex--;

                                        if (qIndex >= this.ExtendedQuestions.Count)
                                        {
                                            throw new ArgumentException(string.Format("The question's index {0} is out of range. Total number questions is {1}", qIndex, this.ExtendedQuestions.Count), "index");
                                        }

                                        ExtendedQuestion curQ = this.ExtendedQuestions[qIndex];

                                        // A List question that has no regular mapping gets a
                                        // Custom target for the property, written only when its
                                        // Targets element is still empty. RetrieveValues strips
                                        // these targets on the next load.
                                        if (QuestionExtension.GetPortalEnumValue(curQ.BaseQuestion) == PortalControlsEnum.List && !curQ.BaseQuestion.Mapped)
                                        {
                                            // Update mapping in the question configuration

                                            XElement sourceTempEl = sourcesEl.Elements().Where(el => el.Attribute(XName.Get("Ordinal")) != null && el.Attribute(XName.Get("Ordinal")).Value == curQ.BaseQuestion.SequenceId.ToString()).FirstOrDefault();

                                            // A List question used in a mapping must have a Source
                                            // with a matching Ordinal, or the save fails with an
                                            // error that names the question.
                                            if (sourceTempEl == null)
                                            {
                                                throw new Exception(string.Format("Unable to find Source element for question {0}.{1}", curQ.BaseQuestion.SequenceId, curQ.BaseQuestion.DisplayName));
                                            }

                                            XElement targetsEl = sourceTempEl.Element("Targets");

                                            if (targetsEl.Elements().Count() == 0)
                                            {
                                                XElement mappingEl = new XElement(XName.Get("Target"));

                                                mappingEl.Add(new XAttribute(XName.Get("Path"), kvpair.Key.FullPath));
                                                mappingEl.Add(new XAttribute(XName.Get("OutputName"), "List Item"));
                                                mappingEl.Add(new XElement(XName.Get("Criteria"), "Custom"));

                                                targetsEl.Add(mappingEl);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        sbManual.AppendLine("</MultiMappings>");
                        sbManual.AppendLine("</Data>");
                        sbManual.AppendLine("</Object>");

                        currentPortalExtension["MultiMappings"] = sbManual.ToString();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Unable to assign multimappings", ex);
                    }

                    //update mapping for list controls
                    this.Offering["PresentationMappingTemplate"] = xPresMappingDocument.ToString();
                }
                catch (Exception ex)
                {
                    trace.WriteError(ex);
                    // Rethrows with the original stack after tracing, so callers see the wrapped
                    // inner errors from each step.
                    throw;
                }
            }
        }

        /// <summary>
        /// Opens a second connection to the server of the current session using fixed account
        /// settings, fetches the target management pack by Id and calls AcceptChanges on it.
        /// </summary>
        private void ReAcceptChanges()
        {
            EnterpriseManagementConnectionSettings emcs = new EnterpriseManagementConnectionSettings(((IManagementGroupSession)((IServiceContainer)FrameworkServices.GetService(typeof(IServiceContainer))).GetService(typeof(IManagementGroupSession))).ManagementGroup.ConnectionSettings.ServerName);
            emcs.UserName = "svc-portal";
            emcs.Domain = "EXAMPLEDOMAIN";
            emcs.Password = new System.Security.SecureString();
            string pass = "<password>";
            foreach (var ch in pass)
            {
                emcs.Password.AppendChar(ch);
            }

            EnterpriseManagementGroup emg = new EnterpriseManagementGroup(emcs);

            ManagementPack mp = emg.ManagementPacks.GetManagementPack((Guid)this.TargetMP["Id"]);

            mp.AcceptChanges();
        }

        /// <summary>
        /// Saves page data through the SDK extension API rather than the extension object. It runs
        /// only when the offering ID parses as an extension identifier.
        /// </summary>
        private void SaveUsingSDK()
        {
            var mgSession =
                (IManagementGroupSession)
                    ((IServiceContainer) FrameworkServices.GetService(typeof (IServiceContainer)))
                        .GetService(typeof (IManagementGroupSession));

            ExtensionIdentifier ei = null;

            ManagementPack mp = mgSession.ManagementGroup.ManagementPacks.GetManagementPack((Guid)this.TargetMP["Id"]);

            if (this.Offering != null && !string.IsNullOrEmpty(this.Offering["ID"] as string) && ExtensionIdentifier.TryParse((string)this.Offering["ID"], out ei) && ei != null)
            {
                // The extension element is named from "ITSMPortal_" and the offering Path. An
                // existing one is retrieved; a failed retrieval counts as missing and a new
                // element is created in the target pack.
                string extensionName = "ITSMPortal_" + (string)this.Offering["Path"];

                ExtensionRegistrator.GetExtensionsForced(mgSession.ManagementGroup);

                ExtensionIdentifier newExtId = ExtensionIdentifier.CreateObjectIdentifier(mp, extensionName);

                ManagementPackPortalElement mppe = null;

                ExtensionChangelist<ManagementPackPortalElement> extensionChangelist = new ExtensionChangelist<ManagementPackPortalElement>();

                try
                {
                    mppe = mgSession.ManagementGroup.Extensions.Retrieve<ManagementPackPortalElement>(newExtId);
                }
                catch
                {
                }

                if (mppe == null)
                {
                    mppe = new ManagementPackPortalElement(mp, extensionName);
                }

                // Only Ordinal, PageTitle and IsPageBreak are written per question here.
                // Conditions, repeating tables and multi-mappings are not part of this element.
                foreach (var q in this.extendedQuestions)
                {
                    mppe.Questions.Add(new ITSMPortalQuestionDataType(mp)
                        {
                            Ordinal = q.BaseQuestion.SequenceId,
                            PageTitle = q.PageTitle,
                            IsPageBreak = q.IsPageBreak,
                        });
                }

                extensionChangelist.Updates.Add(mppe);

                mgSession.ManagementGroup.Extensions.Commit(extensionChangelist);
            }
        }

        /// <summary>
        /// Used as the retry step in AcceptChanges. After forcing extension registration, it
        /// retrieves the first portal element stored in the target management pack and commits it
        /// unchanged. If there is none, an empty change list is committed.
        /// </summary>
        private void ReSaveExtensionUsingSDK()
        {
            var mgSession =
                (IManagementGroupSession)
                    ((IServiceContainer) FrameworkServices.GetService(typeof (IServiceContainer)))
                        .GetService(typeof (IManagementGroupSession));

            ExtensionIdentifier ei = null;

            ManagementPack mp = mgSession.ManagementGroup.ManagementPacks.GetManagementPack((Guid)this.TargetMP["Id"]);

            ExtensionRegistrator.GetExtensionsForced(mgSession.ManagementGroup);

            var mppe = mp.Extensions.Retrieve<ManagementPackPortalElement>().FirstOrDefault();

            ExtensionChangelist<ManagementPackPortalElement> extensionChangelist = new ExtensionChangelist<ManagementPackPortalElement>();
            if (mppe != null)
                extensionChangelist.Updates.Add(mppe);

            mgSession.ManagementGroup.Extensions.Commit(extensionChangelist);
        }

        /// <summary>
        /// Builds a question that belongs to no real prompt: it has an empty Id and SequenceId -1
        /// and belongs to this wizard. It wraps that question in a string token for the portal
        /// user's domain name and adds the token to the base ApplicablePropertyTargets.
        /// </summary>
        private void CreateNewToken()
        {
            IDataItem dataItem = ConsoleContextHelper.Instance.GetClassType(Constants.Class_System_SupportingItem_PortalControl);
            Question newToken = new Question();
            newToken.Id = Guid.Empty;
            newToken.SequenceId = -1;
            newToken.WizardData = this;
            QuestionOutputToken qToken = new QuestionOutputToken();
            qToken.PropertyType = ManagementPackEntityPropertyTypes.@string;
            qToken.TokenIdentifier = "Token: Portal User Domain Name";
            qToken.TokenSource = newToken;
            base.ApplicablePropertyTargets.Add(qToken);
        }
        [Obsolete("Get object using class and criteria works up to 10 times faster (aprox. 15ms vs 170ms)")]
        private void GetExtensionObjectForRO()
        {
        }

        /// <summary>
        /// Removes the service offering from the Offering's list and raises an Offering change so
        /// bindings refresh.
        /// </summary>
        internal void RemoveSO(IDataItem selectedSO)
        {
            (this.Offering["ServiceOfferings"] as IList<IDataItem>).Remove(selectedSO);

                base.OnPropertyChanged("Offering");
            
        }

        /// <summary>
        /// Shows a multi-select picker of service offerings. On OK, it adds each picked instance
        /// not already in the offering's list, so duplicates are skipped. Offering change is raised
        /// even when the dialog is cancelled.
        /// </summary>
        internal void AddSO()
        {
        InstancePickerDialog instancePickerDialog = new InstancePickerDialog()
        {
            ClassId = Constants.Class_System_ServiceOffering,
            ColumnDefinitions = Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.Utilities.GetOfferingPickerColumnDefinitions(),
            SelectionMode = SelectionMode.Multiple
        };

            bool? dialogResult = instancePickerDialog.ShowDialog();

            if (dialogResult.HasValue && dialogResult == true)
            {
                var soList = this.Offering["ServiceOfferings"] as IList<IDataItem>;

                foreach (var so in instancePickerDialog.PickedInstances)
                {
                    if (!soList.Contains(so))
                    {
                        soList.Add(so);
                    }
                }
            }

            base.OnPropertyChanged("Offering");
        }

        /// <summary>
        /// Defines necesssary actions when changing the mode of a question including mode Repeating Table
        /// </summary>
        /// <param name="oldMode">Old mode value</param>
        /// <param name="question">Current question</param>
        internal void ProcessModeChange(QuestionModeEnum oldMode, ExtendedQuestion question)
        {
            if (question == null)
            {
                return;
            }

            if (oldMode == QuestionModeEnum.RegularQuestion || oldMode == QuestionModeEnum.RepeatingTable)
            {
                if (question.QuestionMode == QuestionModeEnum.PageBreaker 
                    || question.QuestionMode == QuestionModeEnum.PageBreakAndRepeatingTable)
                {
                    // When a question at index 2 or later becomes a page break while the first
                    // question is not one, the first question is also made a break. Regular
                    // becomes PageBreaker and RepeatingTable becomes PageBreakAndRepeatingTable,
                    // so the prompts before the new break still form a page.
                    if (this.ExtendedQuestions.IndexOf(question) > 1 && this.ExtendedQuestions[0].QuestionMode != QuestionModeEnum.PageBreaker 
                        && this.ExtendedQuestions[0].QuestionMode != QuestionModeEnum.PageBreakAndRepeatingTable)
                    {
                        this.ExtendedQuestions[0].QuestionMode = this.ExtendedQuestions[0].QuestionMode == QuestionModeEnum.RegularQuestion
                            ? QuestionModeEnum.PageBreaker
                            : QuestionModeEnum.PageBreakAndRepeatingTable;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing for a null or empty list. Otherwise it runs the projection write adapter
        /// twice on the same items, first with DeleteObject and then with OverwriteObject.
        /// </summary>
        internal void RemoveDataItems(IList<IDataItem> inputs)
        {
            if (inputs == null)
            {
                return;
            }
            if (inputs.Count == 0)
            {
                return;
            }
            var firstQuery = new Dictionary<string, object>();
            firstQuery.Add("DeleteObject", null);
            this.dataAccessQuery.QueryAdapter(firstQuery, inputs, typeof(EnterpriseManagementObjectProjectionWriteAdapter), EnterpriseManagementObjectProjectionWriteAdapter.AdapterName);
            // Now Save
            var secondQuery = new Dictionary<string, object>();
            secondQuery.Add("OverwriteObject", null);
            this.dataAccessQuery.QueryAdapter(secondQuery, inputs, typeof(EnterpriseManagementObjectProjectionWriteAdapter), EnterpriseManagementObjectProjectionWriteAdapter.AdapterName);
        }

        /// <summary>
        /// Compares the load-time snapshot with the current questions. Fewer questions than at
        /// load, a changed control type at some index, or an instance picker whose class changed
        /// marks user templates for reset. While the flag is set, this method throws and
        /// base.Verify is not reached.
        /// </summary>
        public override void Verify()
        {
            // With exactly one question at load, or no snapshot (new offering), the comparison is
            // skipped and only an earlier flag can block.
            if (initQuestions != null && initQuestions.Count != 1)
            {
                if (initQuestions.Count > this.Questions.Count)
                {
                    this.resetTemplateRequired = true;
                }
                else
                {
                    // Only indexes present in both lists are compared. For example, three
                    // questions at load and five now compare indexes 0 to 2; the two added ones do
                    // not count.
                    for (int i = 0; i < Questions.Count; i++)
                    {
                        if (i < initQuestions.Count)
                        {
                            if (initQuestions[i].ControlType != QuestionExtension.GetPortalEnumValue(Questions[i]))
                            {
                                resetTemplateRequired = true;
                                break;
                            }

                            if (QuestionExtension.GetPortalEnumValue(Questions[i]) == PortalControlsEnum.InstancePicker)
                            {
                                QueryConfiguration currentQC = Library.FromXml(ControlObjectSerializers.QueryConfigurationSerializer, this.Questions[i].ControlObject.ControlConfiguration.Configuration.OuterXml) as QueryConfiguration;

                                QueryConfiguration oldQC = initQuestions[i].QueryConfig;

                                IDataItem curClass = null;
                                IDataItem oldClass = null;

                                // For a projection, the class compared is the projection's
                                // TargetType. Otherwise it is the class itself, so swapping a
                                // class for a projection of the same class does not trigger a
                                // reset.
                                if (currentQC.ClassOrProjection.IsProjection)
                                {
                                    curClass = ConsoleContextHelper.Instance.GetProjectionType(new Guid(currentQC.ClassOrProjection.Id))["TargetType"] as IDataItem;
                                }
                                else
                                {
                                    curClass = ConsoleContextHelper.Instance.GetClassType(new Guid(currentQC.ClassOrProjection.Id));
                                }

                                if (oldQC.ClassOrProjection.IsProjection)
                                {
                                    oldClass = ConsoleContextHelper.Instance.GetProjectionType(new Guid(oldQC.ClassOrProjection.Id))["TargetType"] as IDataItem;
                                }
                                else
                                {
                                    oldClass = ConsoleContextHelper.Instance.GetClassType(new Guid(oldQC.ClassOrProjection.Id));
                                }

                                if (curClass == null || oldClass == null)
                                {
                                    resetTemplateRequired = true;
                                    break;
                                }

                                if ((Guid)curClass["Id"] != (Guid)oldClass["Id"])
                                {
                                    resetTemplateRequired = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (resetTemplateRequired)
            {
                throw new ArgumentException("There are user-based templates for this request offering. Applying your changes will delete all user-based templates.");
            }

            base.Verify();
        }

        /// <summary>
        /// Commits the base offering and then the extension object. When resetTemplateRequired is
        /// set, it also deletes user templates related to the offering. Every failure is wrapped
        /// with the step it came from, traced and rethrown.
        /// </summary>
        public override void AcceptChanges(WizardMode wizardMode)
        {
            using (TraceHelper trace = new TraceHelper(true))
            {
                try
                {
                    try
                    {
                        base.AcceptChanges(wizardMode);
                    }
                    catch (Exception ex)
                    {
                        if (ex.InnerException != null && ex.InnerException is ManagementPackException)
                        {
                            ManagementPackException mpException = (ManagementPackException)ex.InnerException;

                            // On a management pack exception with this specific code, it
                            // re-commits the pack's portal element once and runs AcceptChanges
                            // again. A second failure of that kind, or any other code, is wrapped
                            // and thrown.
                            if ((int)mpException.ExceptionCode == 437 && retryCount == 0)
                            {
                                try
                                {
                                    retryCount++;
                                    ReSaveExtensionUsingSDK();
                                    this.AcceptChanges(wizardMode);
                                    return;
                                }
                                catch (Exception retryEx)
                                {
                                    throw new Exception("Unable to implement MPInfra workaround. Please check exception details below for details.", retryEx);
                                }
                            }

                            throw new Exception("Management pack error in base Request Offering", mpException);
                        }

                        throw new Exception("Unknown error in base Request Offering", ex);
                    }

                    try
                    {
                        // The extension object is written only when the base commit reports
                        // success, so a failed base save leaves it unsaved.
                        if (base.WizardResult == WizardResult.Success)
                        {
                            ConsoleContextHelper.Instance.UpdateEnterpriseManagementObjectProjectionInstances(new IDataItem[] { currentPortalExtension });
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Unable to save base extension object for Request Offering", ex);
                    }

                    if (resetTemplateRequired)
                    {
                        try
                        {
                            var templateQuery = new Dictionary<string, object>();
                            templateQuery.Add("TypeProjectionId", obsaLin.ITSMPortal.Shared.Helpers.Constants.TP_obsaLin_ITSMPortalSupporting_RequestOfferingTemplate_ProjectionType);
                            // Finds user template projections whose relationship to an offering
                            // points at this offering's Id. Only DisplayName and TemplateId are
                            // loaded.
                            templateQuery.Add("TypeProjectionCriteria", string.Format("<Criteria  xmlns='http://Microsoft.EnterpriseManagement.Core.Criteria/'><Expression><SimpleExpression><ValueExpressionLeft><GenericProperty Path=\"$Context/Path[Relationship='obsaLin.TemplateRelatesToRequetOffering']$\">Id</GenericProperty></ValueExpressionLeft><Operator>Equal</Operator><ValueExpressionRight><Value>{0}</Value></ValueExpressionRight></SimpleExpression></Expression></Criteria>", this.Offering["$Id$"]));
                            templateQuery.Add("PropertyList", new List<string> { "DisplayName", "TemplateId" });
                            templateQuery.Add("StreamingMode", true);

                            IList<IDataItem> userTemplates = this.dataAccessQuery.QueryAdapter(templateQuery, null, typeof(EnterpriseManagementObjectProjectionAdapter), EnterpriseManagementObjectProjectionAdapter.AdapterName);

                            if (userTemplates != null && userTemplates.Count > 0)
                            {
                                var deleteQuery = new Dictionary<string, object>();
                                deleteQuery.Add("DeleteObject", null);

                                // The projection results are turned into plain instances by Id
                                // before the delete write adapter removes them.
                                IList<IDataItem> templateInstances = ConsoleContextHelper.Instance.GetInstances(userTemplates.Select(t => (Guid)t["$Id$"]).ToList());

                                this.dataAccessQuery.QueryAdapter(deleteQuery, templateInstances, typeof(EnterpriseManagementObjectWriteAdapter), EnterpriseManagementObjectWriteAdapter.AdapterName);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Unable to remove user's template for Request Offering", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    trace.WriteError(ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Adds, replaces or removes the template string for a property; an empty string removes an
        /// existing entry but adds a new one. It then collects the distinct token numbers. Unless
        /// skipped, it relinks the property to the questions whose SequenceId equals those numbers
        /// and raises MultiMappingList.
        /// </summary>
        public void AddMultiMapping(PropertyTemplate property, string mappingTemplate, bool isSkipClearing)
        {
            if (this.multiMappingList.ContainsKey(property))
            {
                if (String.IsNullOrEmpty(mappingTemplate))
                {
                    this.multiMappingList.Remove(property);
                }
                else
                {
                    this.multiMappingList[property] = mappingTemplate;
                }
            }
            else
            {
                this.multiMappingList.Add(property, mappingTemplate);
            }

            //process tokens
            MatchCollection matches = Console.UI.Helpers.TokenizingControl<String>.TokenRegex_Replace.Matches(mappingTemplate);

            // Duplicate tokens collapse, so "{3} and {3}" yields one entry, 3. The numbers are
            // SequenceIds here, not positions.
            List<int> matchedQuestionIndexList = new List<int>();
            foreach (Match match in matches)
            {
                int i;
                if (int.TryParse(match.Groups[1].Value, out i) && !matchedQuestionIndexList.Contains(i))
                {
                    matchedQuestionIndexList.Add(i);
                }
            }

            // With skipping on, the dictionary is updated but no token link changes and no
            // property change is raised.
            if (isSkipClearing)
            {
                return;
            }

            // When tokens are rewired, the property is first removed from its current token. It
            // then points to the last matching question that is not of enum type. Enum outputs
            // are never linked.
            property.QuestionOutputToken.Properties.Remove(property);

            foreach (var qIndex in matchedQuestionIndexList)
            {
                // A token links only to a base output whose source question has that SequenceId.
                // Numbers with no matching question are ignored.
                QuestionOutputToken questionOutput = base.ApplicablePropertyTargets.Where(tr => tr.TokenSource is Question && (tr.TokenSource as Question).SequenceId == qIndex).FirstOrDefault();
                if (questionOutput != null)
                {
                    try
                    {
                        if (questionOutput.PropertyType == ManagementPackEntityPropertyTypes.@enum)
                            continue;
                        property.QuestionOutputToken = questionOutput;
                        questionOutput.Properties.Add(property);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(String.Format("Unable to add map for question {0}", questionOutput.DisplayName));
                    }
                }
            }

            this.OnPropertyChanged("MultiMappingList");
        }

        /// <summary>
        /// Returns the stored template string, or an empty string when the property has no entry.
        /// </summary>
        public string GetMultiMapping(PropertyTemplate property)
        {
            if (this.multiMappingList.ContainsKey(property))
            {
                return this.multiMappingList[property];
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Walks backward from the given SequenceId, setting the last question on each question
        /// reached, and stops after reaching the first table root. For example, with a root at 2
        /// and a start at 5, questions 5, 4, 3 and 2 are updated.
        /// </summary>
        private void UpdateRepeatingTableLastQuestion(ExtendedQuestion lastQuestionInRt, int sequnceToStart)
        {
            foreach (var curQuestion in this.ExtendedQuestions.OrderByDescending(q => q.BaseQuestion.SequenceId)
                .Where(q => q.BaseQuestion.SequenceId <= sequnceToStart))
            {
                curQuestion.RepeatingTableLastQuestion = lastQuestionInRt;
                curQuestion.RepeatingTableLastQuestionInt = lastQuestionInRt.BaseQuestion.SequenceId;

                if (curQuestion.IsRepeatingTable)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Mirrors changes of the base Questions collection into ExtendedQuestions at the same
        /// indexes. It repairs page breaks and repeating tables when questions move, and collects
        /// warnings to show in one message box afterwards. Replace and Reset are not supported and
        /// throw.
        /// </summary>
        private void Questions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            int index = 0;

            List<string> messagesList = new List<string>();

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    //add to the current index
                    index = e.NewStartingIndex;

                    // New items are inserted at the base collection's index, or appended when that
                    // index is past the end. Each gets the change handler so page and table logic
                    // follows its edits.
                    foreach (var newItem in e.NewItems)
                    {
                        ExtendedQuestion newQuestion = new ExtendedQuestion((Question)newItem, xQuestionsExtensionDoc);
                        newQuestion.PropertyChanged += new PropertyChangedEventHandler(extQuestion_PropertyChanged);

                        if (index >= this.ExtendedQuestions.Count)
                        {
                            this.ExtendedQuestions.Add(newQuestion);
                        }
                        else
                        {
                            this.ExtendedQuestions.Insert(index, newQuestion);
                        }

                        index++;
                    }

                    break;

                case NotifyCollectionChangedAction.Move:
                    //Do move

                    ExtendedQuestion curQuestion = this.ExtendedQuestions[e.OldStartingIndex];
                    this.resetTemplateRequired = true;

                    bool isMovingUp = e.OldStartingIndex > e.NewStartingIndex;

                    // Moving up, a page break on the moved question passes to the question right
                    // after its old place, with its title. If there is no next question, or that
                    // one is already a break, the break is dropped with a warning.
                    if (isMovingUp)
                    {
                        //process Page Breaks: Move PageBreak to the next question, if the value was checked

                        if (curQuestion.IsPageBreak)
                        {
                            curQuestion.IsPageBreak = false;

                            if (this.ExtendedQuestions.Count > e.OldStartingIndex + 1 && !this.ExtendedQuestions[e.OldStartingIndex + 1].IsPageBreak)
                            {
                                this.ExtendedQuestions[e.OldStartingIndex + 1].IsPageBreak = true;
                                this.ExtendedQuestions[e.OldStartingIndex + 1].PageTitle = curQuestion.PageTitle;

                                messagesList.Add("The prompt '" + curQuestion.BaseQuestion.DisplayName + "' was Page Break, new Page Break prompt now is '" 
                                    + this.ExtendedQuestions[e.OldStartingIndex+1].BaseQuestion.DisplayName + "'");
                            }
                            else
                            {
                                messagesList.Add("The prompt '" + curQuestion.BaseQuestion.DisplayName + "' was the Page Break but turned off because it was last prompt");
                            }
                        }

                        // If the question now at the target index is a break, the moved question
                        // takes over that break and its title, since it will sit where the page
                        // starts.
                        if (this.ExtendedQuestions[e.NewStartingIndex].IsPageBreak)
                        {
                            this.ExtendedQuestions[e.NewStartingIndex].IsPageBreak = false;
                            curQuestion.IsPageBreak = true;
                            curQuestion.PageTitle = this.ExtendedQuestions[e.NewStartingIndex].PageTitle;

                            messagesList.Add("The prompt '" + this.ExtendedQuestions[e.NewStartingIndex].BaseQuestion.DisplayName + "' was Page Break, new Page Break prompt now is '" 
                                + curQuestion.BaseQuestion.DisplayName + "'");
                        }
                    }
                    else
                    {
                        //process Page Breaks
                        if (curQuestion.IsPageBreak)
                        {
                            // Moving down, a break on the moved question goes to the question now
                            // at the target index unless that one is already a break, in which
                            // case the break is dropped with a warning.
                            curQuestion.IsPageBreak = false;

                            if (!this.ExtendedQuestions[e.NewStartingIndex].IsPageBreak)
                            {
                                this.ExtendedQuestions[e.NewStartingIndex].IsPageBreak = true;

                                this.ExtendedQuestions[e.NewStartingIndex].PageTitle = curQuestion.PageTitle;

                                messagesList.Add("The prompt '" + curQuestion.BaseQuestion.DisplayName + "' was Page Break, new Page Break prompt now is '" 
                                    + this.ExtendedQuestions[e.NewStartingIndex].BaseQuestion.DisplayName + "'");
                            }
                            else
                            {
                                messagesList.Add("The prompt '" + curQuestion.BaseQuestion.DisplayName + "' was the Page Break but turned off because it was last prompt");
                            }
                        }
                        else if (this.ExtendedQuestions[e.NewStartingIndex].IsPageBreak)
                        {
                            this.ExtendedQuestions[e.NewStartingIndex].IsPageBreak = false;

                            curQuestion.PageTitle = this.ExtendedQuestions[e.NewStartingIndex].PageTitle;

                            curQuestion.IsPageBreak = true;

                            messagesList.Add("The prompt '" + this.ExtendedQuestions[e.NewStartingIndex].BaseQuestion.DisplayName + "' was Page Break, new Page Break prompt now is '" 
                                + curQuestion.BaseQuestion.DisplayName + "'");
                        }
                    }

                    //process Repeating tables
                    var questionOnPosition = this.ExtendedQuestions[e.NewStartingIndex];

                    this.ExtendedQuestions.Move(e.OldStartingIndex, e.NewStartingIndex);

                    bool isInRepeatingTable = questionOnPosition.IsInRepeatingTable;

                    // A moved table root gives up its role. The settings pass to the question
                    // after its old place when moving up, or to the question that held the target
                    // index when moving down.
                    if (curQuestion.IsRepeatingTable)
                    {
                        curQuestion.IsRepeatingTable = false;

                        if (isInRepeatingTable)
                        {
                            questionOnPosition.IsInRepeatingTable = curQuestion.IsInRepeatingTable = true;
                        }

                        ExtendedQuestion newRootRTQuestion = isMovingUp ? this.ExtendedQuestions[e.OldStartingIndex + 1] : questionOnPosition;

                        newRootRTQuestion.IsRepeatingTable = true;
                        newRootRTQuestion.RepeatingTableIsUseInSummary = true;
                        newRootRTQuestion.RepeatingTableLastQuestion = curQuestion.RepeatingTableLastQuestion;
                        newRootRTQuestion.RepeatingTableLastQuestionInt = curQuestion.RepeatingTableLastQuestionInt;
                        newRootRTQuestion.RepeatingTableMaxAppearance = curQuestion.RepeatingTableMaxAppearance;
                        newRootRTQuestion.RepeatingTableMinAppearance = curQuestion.RepeatingTableMinAppearance;
                        newRootRTQuestion.RepeatingTableTitle = curQuestion.RepeatingTableTitle;

                        messagesList.Add("The prompt '" + curQuestion.BaseQuestion.DisplayName + "' was first in Repeating Table, new Repeating Table prompt now is '" 
                            + newRootRTQuestion.BaseQuestion.DisplayName + "'");
                    }
                    else if (!isMovingUp && questionOnPosition.IsRepeatingTable)
                    {
                        isInRepeatingTable = true;

                        if (curQuestion.IsInRepeatingTable)
                        {
                            this.UpdateRepeatingTableLastQuestion(this.ExtendedQuestions[e.OldStartingIndex - 1], this.ExtendedQuestions[e.OldStartingIndex - 1].BaseQuestion.SequenceId);

                            messagesList.Add("The prompt '" + curQuestion.BaseQuestion.DisplayName + "' was moved between Repeating Tables");
                        }

                        curQuestion.RepeatingTableLastQuestion = questionOnPosition.RepeatingTableLastQuestion;
                        curQuestion.RepeatingTableLastQuestionInt = questionOnPosition.RepeatingTableLastQuestionInt;
                    }
                    else if (questionOnPosition.IsInRepeatingTable && questionOnPosition.BaseQuestion.Id == questionOnPosition.RepeatingTableLastQuestion.BaseQuestion.Id
                        && !isMovingUp)
                    {
                        //first question moved to the last position in Repeating Table

                        this.UpdateRepeatingTableLastQuestion(curQuestion, questionOnPosition.BaseQuestion.SequenceId);
                    }

                    if (curQuestion.IsInRepeatingTable && !isInRepeatingTable)
                    {
                        messagesList.Add("The prompt '" + curQuestion.BaseQuestion.DisplayName + "' was moved out of the Repeating Table"); ;
                    }

                    if (!curQuestion.IsInRepeatingTable && isInRepeatingTable)
                    {
                        messagesList.Add("The prompt '" + curQuestion.BaseQuestion.DisplayName + "' was moved into the Repeating Table");
                    }

                    curQuestion.IsInRepeatingTable = isInRepeatingTable;

                    // Warns for each multi-mapping that contains "{n}" for the SequenceId of
                    // either question involved. For example, with SequenceId 3 that is "{3}", so
                    // the user can review mappings after the reorder.
                    foreach (var mappingPair in this.MultiMappingList.Where(pair => pair.Value?.Contains(String.Format("{{{0}}}", curQuestion.BaseQuestion.SequenceId)) == true))
                    {
                        messagesList.Add("Moved question '" + curQuestion.BaseQuestion.DisplayName + "' was used in the multimapping of the property '" + mappingPair.Key.DisplayName + "', please review the mapping");
                    }

                    foreach (var mappingPair in this.MultiMappingList.Where(pair =>
                        pair.Value?.Contains(String.Format("{{{0}}}", questionOnPosition.BaseQuestion.SequenceId)) == true))
                    {
                        messagesList.Add("Question '" + questionOnPosition.BaseQuestion.DisplayName + "' moved by last operation was used in the multimapping of the property '" + mappingPair.Key.DisplayName + "', please review the mapping");
                    }

                    break;
                case NotifyCollectionChangedAction.Remove:

                    //Remove selected
                    this.resetTemplateRequired = true;
                    // Each removed item is checked for warnings while it is still in
                    // ExtendedQuestions, and then removed at the base collection's index.
                    index = e.OldStartingIndex;

                    foreach (Question oldItem in e.OldItems)
                    {
                        messagesList.AddRange(this.CheckDeletedQuestion(oldItem));
                        this.ExtendedQuestions.RemoveAt(index);
                        index++;
                    }


                    break;

                case NotifyCollectionChangedAction.Replace:
                    throw new NotImplementedException("Replace");

                case NotifyCollectionChangedAction.Reset:
                    throw new NotImplementedException("Reset");
            }

            // Bindings are notified before any warning box is shown.
            this.OnPropertyChanged("ExtendedQuestions");

            if (messagesList.Count > 0)
            {
                MessageBox.Show(string.Join(Environment.NewLine, messagesList.ToArray()), "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns warnings for a question about to be removed: its repeating table, a page break
        /// it carried, questions that depend on it, and multi-mappings whose template contains its
        /// SequenceId as a token. A question not found in ExtendedQuestions yields an empty list.
        /// </summary>
        private List<string> CheckDeletedQuestion(Question question)
        {
            var wizResultSet = new List<string>();

            var extendedQuestion = ExtendedQuestions.FirstOrDefault(q => q.BaseQuestion.Id == question.Id);

            if (extendedQuestion == null)
            {
                return wizResultSet;
            }

            if (extendedQuestion.IsInRepeatingTable)
            {
                // The table root is the closest repeating-table root at or before its SequenceId.
                var rtRoot = this.ExtendedQuestions.LastOrDefault(q => q.IsRepeatingTable && q.BaseQuestion.SequenceId <= extendedQuestion.BaseQuestion.SequenceId);

                wizResultSet.Add("This question was in the repeating table '" + rtRoot.RepeatingTableTitle + "' (prompt '" + rtRoot.BaseQuestion.DisplayName + "'), please check configuration of the repeating table to ensure that sequnce fo questions was not broken");
            }

            if (extendedQuestion.IsPageBreak)
            {
                wizResultSet.Add("This question was used as Page Break, the page was removed");
            }

            foreach (var curQuestion in this.ExtendedQuestions.Where(q => q.BaseQuestion.Id != question.Id))
            {
                if (curQuestion.DependedQuestion?.BaseQuestion.Id == question.Id)
                {
                    wizResultSet.Add(string.Format("The prompt '{0} - {1}' was depended on the deleted question", curQuestion.BaseQuestion.SequenceId, curQuestion.BaseQuestion.DisplayName));
                }
            }

            foreach (var mappingPair in this.MultiMappingList.Where(pair => pair.Value?.Contains(String.Format("{{{0}}}", question.SequenceId)) == true))
            {
                wizResultSet.Add("Deleted question was used in the multimapping of the property '" + mappingPair.Key.DisplayName + "', please change the mapping");
            }

            return wizResultSet;
        }

        /// <summary>
        /// Returns the question itself when it is a table root. Otherwise it scans backward by
        /// index for the nearest root, and throws when the question is not in a table or no root
        /// precedes it.
        /// </summary>
        private ExtendedQuestion FindRTFirstQuestion(ExtendedQuestion curQuestion)
        {
            if (!curQuestion.IsInRepeatingTable)
            {
                throw new ArgumentException(string.Format("Question in repeating table expected, but {0} given", curQuestion), "curQuestion");
            }

            if (curQuestion.IsRepeatingTable)
            {
                return curQuestion;
            }

            for (int i = ExtendedQuestions.IndexOf(curQuestion); i >= 0; i--)
            {
                if (ExtendedQuestions[i].IsRepeatingTable)
                {
                    return ExtendedQuestions[i];
                }
            }

            throw new ArgumentException(string.Format("Unable to find repeating table root for question {0}", curQuestion), "curQuestion");
        }

        private void extQuestion_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ExtendedQuestion curQuestion = (ExtendedQuestion)sender;

            if (curQuestion == null)
            {
                throw new ArgumentNullException("curQuestion", String.Format("Unable to get current question"));
            }

            // Any page break change renumbers every question in SequenceId order. For example,
            // breaks at SequenceIds 0 and 3 give 0 to 2 page 1 and 3 onward page 2, and questions
            // before the first break get 0.
            if (e.PropertyName == "IsPageBreak")
            {
                int curPageNmbr = 0;
                foreach (ExtendedQuestion curEQuestion in this.ExtendedQuestions.OrderBy<ExtendedQuestion, int>(q => q.BaseQuestion.SequenceId))
                {
                    if (curEQuestion.IsPageBreak)
                    {
                        curPageNmbr++;
                    }

                    curEQuestion.PageNmbr = curPageNmbr;
                }
            }

            // When a root's last question changes, questions from the root onward are re-spanned
            // until the next page break or table root. Each one gets the root's last question and
            // is a member only if its SequenceId does not pass that last question.
            if (e.PropertyName == "RepeatingTableLastQuestion" && curQuestion.IsRepeatingTable)
            {
                foreach (ExtendedQuestion eQuestion in this.ExtendedQuestions.Where(q => q.BaseQuestion.SequenceId >= curQuestion.BaseQuestion.SequenceId))
                {
                    if (eQuestion.BaseQuestion.Id != curQuestion.BaseQuestion.Id)
                    {
                        if (eQuestion.IsPageBreak)
                        {
                            break;
                        }
                        if (eQuestion.IsRepeatingTable)
                        {
                            break;
                        }
                    }

                    // A root whose last question became null shows a warning and stops
                    // re-spanning, leaving the table for the user to reconfigure.
                    if (curQuestion.IsRepeatingTable && curQuestion.RepeatingTableLastQuestion == null)
                    {
                        MessageBox.Show("You last change cause the broke of the repeating table starting with prompt '"+ curQuestion.BaseQuestion.DisplayName +"'.\r\nPlease review the repeating table configuration.", "Please review configuration", MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                    }
                    else if (curQuestion.RepeatingTableLastQuestion == null)
                    {
                        throw new ArgumentNullException("RepeatingTableLastQuestion", string.Format("RT Last question for question {0} ({1}) is null", curQuestion.BaseQuestion.DisplayName, curQuestion.BaseQuestion.SequenceId));
                    }

                    eQuestion.IsInRepeatingTable = curQuestion.IsRepeatingTable && !(eQuestion.BaseQuestion.SequenceId > curQuestion.RepeatingTableLastQuestion.BaseQuestion.SequenceId);
                    eQuestion.RepeatingTableLastQuestion = curQuestion.RepeatingTableLastQuestion;
                    eQuestion.RepeatingTableLastQuestionInt = curQuestion.RepeatingTableLastQuestionInt;
                }
                this.OnPropertyChanged("ExtendedQuestions");
            }
        }

        /// <summary>
        /// Raises ExtendedQuestions so bindings re-read the mapping display without any data having
        /// changed.
        /// </summary>
        public void RefreshMapping()
        {
            this.OnPropertyChanged("ExtendedQuestions");
        }
    }
}
