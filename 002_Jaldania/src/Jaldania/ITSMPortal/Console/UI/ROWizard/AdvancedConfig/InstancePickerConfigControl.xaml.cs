/*
 * Edits the settings of an instance-picker question in a request offering wizard.
 * InitializeContext copies the question's query configuration and extended settings into
 * dependency properties, and Save writes them back in the same shape. When the picker model's
 * related-item object template changes, a handler looks up the relationship classes between that
 * template's class chain and the query's target class chain and fills the relationship list. The
 * add button then pairs the chosen template and relationship into SelectedTargets. Dependencies on
 * other questions' output tokens are listed, added and removed; each change updates both the
 * control configuration's dependency array and the control object's token dependency map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Core.SdkUtilities;
using Microsoft.EnterpriseManagement.Core.SdkUtilities.Common;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.ServiceManager.Application.PortalControls.Forms;
using Microsoft.EnterpriseManagement.UI.Core.Connection;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.Common;
using Microsoft.Win32;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks;
using Microsoft.EnterpriseManagement.UI.FormsInfra;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
    /// <summary>
    /// Interaction logic for InstancePickerConfigControl.xaml
    /// </summary>
    public partial class InstancePickerConfigControl : UserControl, IPortalControlConfigurationForm
    {
        /// <summary>
        /// Set by InitializeContext; the property-changed handler and Save both read it, so
        /// InitializeContext must run first.
        /// </summary>
        private PortalControlConfigurationFormWindowContext windowContext;
        /// <summary>
        /// Model behind objectPicker; changes to its RelatedItemObjectTemplate drive the
        /// relationship lookup in instancePickerConfiguration_PropertyChanged.
        /// </summary>
        private InstancePickerConfiguration instancePickerConfiguration;

        /// <summary>
        /// Relationship classes found for the chosen template, refilled on every template change.
        /// </summary>
        public static readonly DependencyProperty AvailibleRelationshipsProperty =
            DependencyProperty.Register("AvailibleRelationships", typeof(ObservableCollection<ManagementPackRelationship>), typeof(InstancePickerConfigControl), new PropertyMetadata());

        public ObservableCollection<ManagementPackRelationship> AvailibleRelationships
        {
            get { return (ObservableCollection<ManagementPackRelationship>)GetValue(AvailibleRelationshipsProperty); }
            set { SetValue(AvailibleRelationshipsProperty, value); }
        }

        /// <summary>
        /// Set to the first found relationship after each lookup, or left unchanged when none are
        /// found.
        /// </summary>
        public static readonly DependencyProperty SelectedRelationshipProperty =
            DependencyProperty.Register("SelectedRelationship", typeof(ManagementPackRelationship), typeof(InstancePickerConfigControl), new PropertyMetadata());

        public ManagementPackRelationship SelectedRelationship
        {
            get { return (ManagementPackRelationship)GetValue(SelectedRelationshipProperty); }
            set { SetValue(SelectedRelationshipProperty, value); }
        }

        public static readonly DependencyProperty IsDoNotPreloadProperty =
            DependencyProperty.Register("IsDoNotPreload", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool IsDoNotPreload
        {
            get { return (bool)GetValue(IsDoNotPreloadProperty); }
            set { SetValue(IsDoNotPreloadProperty, value); }
        }

        public static readonly DependencyProperty IsExpandByDefaultProperty =
            DependencyProperty.Register("IsExpandByDefault", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool IsExpandByDefault
        {
            get { return (bool)GetValue(IsExpandByDefaultProperty); }
            set { SetValue(IsExpandByDefaultProperty, value); }
        }

        public static readonly DependencyProperty IsSetCurrentUserAsDefaultValueProperty =
            DependencyProperty.Register("IsSetCurrentUserAsDefaultValue", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool IsSetCurrentUserAsDefaultValue
        {
            get { return (bool)GetValue(IsSetCurrentUserAsDefaultValueProperty); }
            set { SetValue(IsSetCurrentUserAsDefaultValueProperty, value); }
        }

        public static readonly DependencyProperty AddSelectedItemsAsRelatedItemsProperty =
            DependencyProperty.Register("AddSelectedItemsAsRelatedItems", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool AddSelectedItemsAsRelatedItems
        {
            get { return (bool)GetValue(AddSelectedItemsAsRelatedItemsProperty); }
            set { SetValue(AddSelectedItemsAsRelatedItemsProperty, value); }
        }

        public static readonly DependencyProperty IsAddToUserInputAndRelationshipsProperty =
            DependencyProperty.Register("IsAddToUserInputAndRelationships", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool IsAddToUserInputAndRelationships
        {
            get { return (bool)GetValue(IsAddToUserInputAndRelationshipsProperty); }
            set { SetValue(IsAddToUserInputAndRelationshipsProperty, value); }
        }

        public static readonly DependencyProperty IsQuestionDisplayOnlyProperty =
            DependencyProperty.Register("IsQuestionDisplayOnly", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        /// <summary>
        /// Mirrors the base question's ReadOnly flag; the private setter means only
        /// InitializeContext changes it.
        /// </summary>
        public bool IsQuestionDisplayOnly
        {
            get { return (bool)GetValue(IsQuestionDisplayOnlyProperty); }
            private set { SetValue(IsQuestionDisplayOnlyProperty, value); }
        }


        /// <summary>
        /// Template and relationship pairs added by the user; on save, the first pair can become
        /// the query's relationship when none is configured.
        /// </summary>
        public static readonly DependencyProperty SelectedTargetsProperty =
            DependencyProperty.Register("SelectedTargets", typeof(ObservableCollection<Pair<ObjectTemplate, ManagementPackRelationship>>), typeof(InstancePickerConfigControl), new PropertyMetadata(new ObservableCollection<Pair<ObjectTemplate, ManagementPackRelationship>>()));

        public ObservableCollection<Pair<ObjectTemplate, ManagementPackRelationship>> SelectedTargets
        {
            get { return (ObservableCollection<Pair<ObjectTemplate, ManagementPackRelationship>>)GetValue(SelectedTargetsProperty); }
            set { SetValue(SelectedTargetsProperty, value); }
        }

        /// <summary>
        /// Criteria XML held in indented form for editing; Save writes it back compact.
        /// </summary>
        public static readonly DependencyProperty QueryResultCriteriaProperty =
            DependencyProperty.Register("QueryResultCriteria", typeof(string), typeof(InstancePickerConfigControl), new PropertyMetadata(""));

        public string QueryResultCriteria
        {
            get { return (string)GetValue(QueryResultCriteriaProperty); }
            set { SetValue(QueryResultCriteriaProperty, value); }
        }

        public static readonly DependencyProperty InstancePickerCustomViewProperty =
            DependencyProperty.Register("InstancePickerCustomView", typeof(string), typeof(InstancePickerConfigControl), new PropertyMetadata(""));

        public string InstancePickerCustomView
        {
            get { return (string)GetValue(InstancePickerCustomViewProperty); }
            set { SetValue(InstancePickerCustomViewProperty, value); }
        }

        public static readonly DependencyProperty IsHideSearchBarProperty =
            DependencyProperty.Register("IsHideSearchBar", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool IsHideSearchBar
        {
            get { return (bool)GetValue(IsHideSearchBarProperty); }
            set { SetValue(IsHideSearchBarProperty, value); }
        }

        public static readonly DependencyProperty IsClearAndHideSearchProperty =
            DependencyProperty.Register("IsClearAndHideSearch", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool IsClearAndHideSearch
        {
            get { return (bool)GetValue(IsClearAndHideSearchProperty); }
            set { SetValue(IsClearAndHideSearchProperty, value); }
        }

        public static readonly DependencyProperty UseSimpleViewProperty =
            DependencyProperty.Register("UseSimpleView", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool UseSimpleView
        {
            get { return (bool)GetValue(UseSimpleViewProperty); }
            set { SetValue(UseSimpleViewProperty, value); }
        }

        public static readonly DependencyProperty UsePagingProperty =
            DependencyProperty.Register("UsePaging", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool UsePaging
        {
            get { return (bool)GetValue(UsePagingProperty); }
            set { SetValue(UsePagingProperty, value); }
        }

        public static readonly DependencyProperty IsNoUserInputProperty =
            DependencyProperty.Register("IsNoUserInput", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool IsNoUserInput
        {
            get { return (bool)GetValue(IsNoUserInputProperty); }
            set { SetValue(IsNoUserInputProperty, value); }
        }

        /// <summary>
        /// Defaults to true here and in InitializeContext, so a question without this setting
        /// auto-adds.
        /// </summary>
        public static readonly DependencyProperty AutoAddWithOneInstanceProperty =
            DependencyProperty.Register("AutoAddWithOneInstance", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(true));

        public bool AutoAddWithOneInstance
        {
            get { return (bool)GetValue(AutoAddWithOneInstanceProperty); }
            set { SetValue(AutoAddWithOneInstanceProperty, value); }
        }

        public static readonly DependencyProperty IsRequiredProperty =
            DependencyProperty.Register("IsRequired", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool IsRequired
        {
            get { return (bool)GetValue(IsRequiredProperty); }
            set { SetValue(IsRequiredProperty, value); }
        }

        public static readonly DependencyProperty IsRenderStringsAsHtmlProperty =
            DependencyProperty.Register("IsRenderStringsAsHtml", typeof(bool), typeof(InstancePickerConfigControl), new PropertyMetadata(false));

        public bool IsRenderStringsAsHtml
        {
            get { return (bool)GetValue(IsRenderStringsAsHtmlProperty); }
            set { SetValue(IsRenderStringsAsHtmlProperty, value); }
        }

        public static readonly DependencyProperty ExtendedQuestionProperty =
            DependencyProperty.Register("ExtendedQuestion", typeof(ExtendedQuestion), typeof(InstancePickerConfigControl), new PropertyMetadata());


        public ExtendedQuestion ExtendedQuestion
        {
            get { return (ExtendedQuestion)GetValue(ExtendedQuestionProperty); }
            set { SetValue(ExtendedQuestionProperty, value); }
        }

        public static readonly DependencyProperty AvailableDependenciesProperty =
            DependencyProperty.Register("AvailableDependencies", typeof(ObservableCollection<AvailableDependencyModel>), typeof(InstancePickerConfigControl), new PropertyMetadata());

        public ObservableCollection<AvailableDependencyModel> AvailableDependencies
        {
            get { return (ObservableCollection<AvailableDependencyModel>)GetValue(AvailableDependenciesProperty); }
            set { SetValue(AvailableDependenciesProperty, value); }
        }

        public static readonly DependencyProperty DependenciesProperty =
            DependencyProperty.Register("Dependencies", typeof(ObservableCollection<DependenciesModel>), typeof(InstancePickerConfigControl), new PropertyMetadata());

        public ObservableCollection<DependenciesModel> Dependencies
        {
            get { return (ObservableCollection<DependenciesModel>)GetValue(DependenciesProperty); }
            set { SetValue(DependenciesProperty, value); }
        }

        /// <summary>
        /// The collections are created before InitializeComponent so they already exist when the
        /// control's content is built.
        /// </summary>
        public InstancePickerConfigControl()
        {
            AvailibleRelationships = new ObservableCollection<ManagementPackRelationship>();
            AvailableDependencies = new ObservableCollection<AvailableDependencyModel>();
            Dependencies = new ObservableCollection<DependenciesModel>();
            InitializeComponent();
            instancePickerConfiguration = new InstancePickerConfiguration();
            this.objectPicker.DataContext = instancePickerConfiguration;
            instancePickerConfiguration.PropertyChanged += new PropertyChangedEventHandler(instancePickerConfiguration_PropertyChanged);
        }

        /// <summary>
        /// Reacts only to RelatedItemObjectTemplate; any other property change is ignored.
        /// </summary>
        private void instancePickerConfiguration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RelatedItemObjectTemplate")
            {
                // Cleared first, so an early return below leaves the list empty rather than stale.
                AvailibleRelationships.Clear();
                // The management group session is fetched from the console's service container for
                // the relationship query below.
                IManagementGroupSession group = (IManagementGroupSession)((IServiceContainer)FrameworkServices.GetService(typeof(IServiceContainer))).GetService(typeof(IManagementGroupSession));
                IDataItem dataItem = null;
                IDataItem classDataItem = instancePickerConfiguration.RelatedItemObjectTemplate.DataItem;
                if (this.windowContext.ControlConfiguration == null) return;
                // The query configuration is rebuilt from the control's stored XML each time, so
                // it reflects the last saved state, not unsaved edits.
                var queryConfig = Library.FromXml(ControlObjectSerializers.QueryConfigurationSerializer, this.windowContext.ControlConfiguration.Configuration.OuterXml) as QueryConfiguration;
                if (queryConfig != null)
                {
                    // For a type projection the target class is the projection's TargetType;
                    // otherwise the configured Id is the class itself.
                    if (queryConfig.ClassOrProjection.IsProjection)
                        dataItem = ((IDataItem)ConsoleContextHelper.Instance.GetProjectionType(new Guid(queryConfig.ClassOrProjection.Id))["TargetType"]);
                    else
                        dataItem = ConsoleContextHelper.Instance.GetClassType(new Guid(queryConfig.ClassOrProjection.Id));
                    // Round-tripping through XDocument re-indents the stored criteria for display.
                    if (!String.IsNullOrEmpty(queryConfig.Criteria))
                    {
                        XDocument q = XDocument.Parse(queryConfig.Criteria);
                        QueryResultCriteria = q.ToString();
                    }
                }
                // The class of the template's data item is the source side of the relationships
                // searched for.
                IDataItem sourceClassDataItem = classDataItem["$Class$"] as IDataItem;
                if (dataItem != null && sourceClassDataItem != null)
                {
                    List<string> relationshipsFilter = new List<string>();
                    // Both class chains are walked up through Base until System.Entity, and one
                    // clause is built for every source and target pair. For example, source chain
                    // A then B and target chain X give clauses (A, X) and (B, X). Entity itself is
                    // never paired.
                    while ((Guid)dataItem["Id"] != Constants.Class_System_Entity)
                    {
                        var sourceClass = sourceClassDataItem;
                        while ((Guid)sourceClass["Id"] != Constants.Class_System_Entity)
                        {
                            string filter = String.Format("(SourceType = '{0}' and TargetType = '{1}')",
                                                          sourceClass["Id"], dataItem["Id"]);
                            // A review activity source is replaced by a clause matching only the
                            // review-activity-has-reviewer relationship by Id.
                            if ((Guid)sourceClass["Id"] == Constants.Class_System_WorkItem_Activity_ReviewActivity)
                            {
                                filter = String.Format("(Id = '{0}')", Constants.Rel_System_ReviewActivityHasReviewer);
                            }
                            relationshipsFilter.Add(filter);
                            sourceClass = (IDataItem)sourceClass["Base"];
                        }
                        dataItem = (IDataItem)dataItem["Base"];
                    }
                    // The clauses are joined with "or", so one query returns every relationship
                    // matching any pair.
                    ManagementPackRelationshipCriteria criteria = new ManagementPackRelationshipCriteria(string.Join(" or ", relationshipsFilter.ToArray()));
                    IList<ManagementPackRelationship> result = group.ManagementGroup.EntityTypes.GetRelationshipClasses(criteria);
                    Guid? relCurrent = null;
                    if (!String.IsNullOrEmpty(queryConfig.RelationshipConfiguration.RelationshipId))
                        relCurrent = new Guid(queryConfig.RelationshipConfiguration.RelationshipId);
                    foreach (ManagementPackRelationship rel in result)
                    {
                        AvailibleRelationships.Add(rel);
                    }
                    // The first result is preselected so the picker always shows a choice when
                    // relationships exist.
                    if (AvailibleRelationships.Count > 0)
                        SelectedRelationship = AvailibleRelationships[0];
                }
            }
        }

        #region IPortalControlConfigurationForm Members

        /// <summary>
        /// Nothing is staged outside the question until Save, so cancelling needs no rollback and
        /// always succeeds.
        /// </summary>
        public bool Cancel()
        {
            return true;
        }

        /// <summary>
        /// Loads the question into the form. It returns early when there is no control
        /// configuration, leaving ExtendedQuestion unset and the child controls uninitialized.
        /// </summary>
        public void InitializeContext(PortalControlConfigurationFormWindowContext context)
        {
            this.windowContext = (PortalControlConfigurationFormWindowContext)context;
            this.windowContext.WindowTitle = Constants.LocalizationStrings["ConfigPageTitleQueryResult"];
            if (this.windowContext.ControlConfiguration == null) return;
            ObservableCollection<ObjectTemplate> questionOT_Collection = new ObservableCollection<ObjectTemplate>();
            // The template tree is flattened depth first, so the picker offers every nested
            // template, each parent before its children.
            Flatten(questionOT_Collection, this.windowContext.RequestOfferingWizardData.RootTemplateObjectCollection);
            instancePickerConfiguration.ObjectTemplateCollection = questionOT_Collection;
            // The extended question is matched by sequence id, and the lines below dereference it,
            // so a matching extended question must exist.
            this.ExtendedQuestion = ((ROWizardData)this.windowContext.RequestOfferingWizardData).ExtendedQuestions.FirstOrDefault(q => q.BaseQuestion.SequenceId == this.windowContext.CurrentQuestion.SequenceId);
            // This runs after ExtendedQuestion is set, because it reads that question's
            // dependencies.
            FillAvailableDependencies();

            this.IsRequired = !this.ExtendedQuestion.BaseQuestion.Optional;
            this.IsExpandByDefault = this.ExtendedQuestion.Configuration.GetValue<Boolean>("IsExpandByDefault");
            this.IsDoNotPreload = this.ExtendedQuestion.Configuration.GetValue<Boolean>("IsDoNotPreload");
            this.IsSetCurrentUserAsDefaultValue = this.ExtendedQuestion.Configuration.GetValue<Boolean>("IsSetCurrentUserAsDefaultValue");
            this.IsAddToUserInputAndRelationships = this.ExtendedQuestion.Configuration.GetValue<Boolean>("IsAddToUserInputAndRelationships");
            this.InstancePickerCustomView = this.ExtendedQuestion.Configuration.GetValue<String>("InstancePickerCustomView");
            this.SelectedTargets = this.ExtendedQuestion.CustomRelationshipsTargets;
            this.IsHideSearchBar = this.ExtendedQuestion.Configuration.GetValue<Boolean>("IsHideSearchBar");
            this.IsClearAndHideSearch = this.ExtendedQuestion.Configuration.GetValue<Boolean>("IsClearAndHideSearch");
            // Simple view is not stored separately; it is on when the custom view name equals the
            // simple view marker, compared case-insensitively.
            this.UseSimpleView = InstancePickerCustomView != null && InstancePickerCustomView.Equals("_fieldInstancePickerSimple", StringComparison.CurrentCultureIgnoreCase);
            this.UsePaging = this.ExtendedQuestion.Configuration.GetValue<Boolean>("UsePaging");
            this.AutoAddWithOneInstance = this.ExtendedQuestion.Configuration.GetValue<Boolean>("AutoAddWithOneInstance", true);
            this.IsRenderStringsAsHtml = this.ExtendedQuestion.Configuration.GetValue<Boolean>("IsRenderStringsAsHtml");

            // The related-items flag is derived, not stored: it is on whenever any custom target
            // pairs exist.
            this.AddSelectedItemsAsRelatedItems = SelectedTargets.Count > 0;
            this.IsQuestionDisplayOnly = this.ExtendedQuestion.BaseQuestion.ReadOnly;
            this.IsNoUserInput = this.ExtendedQuestion.Configuration.GetValue<Boolean>("IsNoUserInput");

            // The child settings controls get the same context; Save relies on them being
            // initialized.
            this.commonSettingsControl.InitializeContext(context);
            this.externalValidationControl.InitializeContext(context);
            this.defaultValueScriptControl.InitializeContext(context);
        }

        /// <summary>
        /// Fills AvailableDependencies with one entry per output token of each question the
        /// converter returns. It then loads the configured dependencies, marked Existing so that
        /// removing one asks for confirmation.
        /// </summary>
        private void FillAvailableDependencies()
        {
            ObservableCollection<ExtendedQuestion> exendedQuestions = ((ROWizardData)this.windowContext.RequestOfferingWizardData).ExtendedQuestions;
            foreach (var question in PrevisionQuestionsConverter.GetProvisionQuestions(exendedQuestions, this.ExtendedQuestion))
            {
                foreach (var output in question.BaseQuestion.ControlObject.OutputTokens)
                {
                    AvailableDependencies.Add(new AvailableDependencyModel(question.BaseQuestion, output));
                }
            }
            // load existing dependencies
            foreach (DependenciesDependentOn dep in this.ExtendedQuestion.BaseQuestion.ControlObject.ControlConfiguration.Dependencies)
            {
                Question depQuestion = ((ROWizardData)this.windowContext.RequestOfferingWizardData).DefaultQuestion;
                // A dependency whose ordinal equals the default question's sequence id points at
                // the default question; any other is looked up by sequence id, and First throws if
                // no question has that ordinal.
                if (dep.Ordinal != ((ROWizardData)this.windowContext.RequestOfferingWizardData).DefaultQuestion.SequenceId)
                {
                    depQuestion = exendedQuestions.First(q => q.BaseQuestion.SequenceId == dep.Ordinal).BaseQuestion;
                }
                Dependencies.Add(new DependenciesModel()
                {
                    DependentOn = dep,
                    DependentQuestion = depQuestion,
                    Existing = true
                });
            }
        }

        /// <summary>
        /// Writes the form back. The query configuration and the extended question's settings are
        /// updated before the child controls save, so a child returning false still leaves these
        /// changes applied.
        /// </summary>
        public bool Save()
        {
            QueryConfiguration queryConfig = Library.FromXml(ControlObjectSerializers.QueryConfigurationSerializer, windowContext.ControlConfiguration.Configuration.OuterXml) as QueryConfiguration;

            // The criteria are reparsed and written without an XML declaration or indentation;
            // empty criteria are stored as an empty string.
            if (!String.IsNullOrEmpty(QueryResultCriteria))
            {
                StringBuilder builder = new StringBuilder();
                XElement xml = XElement.Parse(QueryResultCriteria);
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.OmitXmlDeclaration = true;
                settings.Indent = false;
                settings.NewLineOnAttributes = true;
                using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(builder, settings))
                {
                    xml.Save(writer);
                }
                queryConfig.Criteria = builder.ToString();
            }
            else
            {
                queryConfig.Criteria = "";
            }


            // Related items are on but no custom target exists, so the default
            // work-item-relates-to-config-item relationship is used.
            if (queryConfig.RelationshipConfiguration.AddSelectedItemsAsRelatedItems
                && SelectedTargets.Count() == 0)
                queryConfig.RelationshipConfiguration.RelationshipId = Constants.Rel_System_WorkItemRelatesToConfigItem.ToString();
            // When neither related nor affected items are on but targets exist, the first target
            // decides the relationship and its template path. For example, targets [(T1, R1), (T2,
            // R2)] give RelationshipId R1 and path T1.FullPath.
            if (!queryConfig.RelationshipConfiguration.AddSelectedItemsAsRelatedItems
                && !queryConfig.RelationshipConfiguration.AddSelectedItemsAsAffectedConfigItems
                && SelectedTargets.Count > 0)
            {
                // set AddSelectedItemsAsRelatedItems to true
                queryConfig.RelationshipConfiguration.AddSelectedItemsAsRelatedItems = true;
                queryConfig.RelationshipConfiguration.RelationshipId = SelectedTargets[0].Value.Id.ToString();
                queryConfig.RelationshipConfiguration.RelatedItemRelationshipPath = SelectedTargets[0].Key.FullPath;
            }

            String queryConfigXml = Library.ToXml(ControlObjectSerializers.QueryConfigurationSerializer, queryConfig);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(queryConfigXml);
            // Only the first element node of the serialized document is kept as the new
            // configuration, skipping the XML declaration and any other non-element nodes.
            foreach (XmlNode node in xmlDoc.ChildNodes)
            {
                if (node is XmlElement)
                {
                    this.windowContext.ControlConfiguration.Configuration = node as XmlElement;
                    break;
                }
            }

            


            // The simple view checkbox overrides the custom view name. Unticking it clears the
            // marker name, so the next load does not tick it again.
            if (UseSimpleView)
                InstancePickerCustomView = "_fieldInstancePickerSimple";
            else if (InstancePickerCustomView != null && InstancePickerCustomView.Equals("_fieldInstancePickerSimple", StringComparison.CurrentCultureIgnoreCase))
                InstancePickerCustomView = "";

            this.ExtendedQuestion.CustomRelationshipsTargets = SelectedTargets;
            this.ExtendedQuestion.Configuration.SetValue("IsExpandByDefault", this.IsExpandByDefault);
            this.ExtendedQuestion.Configuration.SetValue("IsDoNotPreload", this.IsDoNotPreload);
            this.ExtendedQuestion.Configuration.SetValue("IsSetCurrentUserAsDefaultValue", this.IsSetCurrentUserAsDefaultValue);
            this.ExtendedQuestion.Configuration.SetValue("IsAddToUserInputAndRelationships", this.IsAddToUserInputAndRelationships);
            this.ExtendedQuestion.Configuration.SetValue("InstancePickerCustomView", this.InstancePickerCustomView);
            this.ExtendedQuestion.Configuration.SetValue("IsHideSearchBar", this.IsHideSearchBar);
            this.ExtendedQuestion.Configuration.SetValue("IsClearAndHideSearch", this.IsClearAndHideSearch);
            this.ExtendedQuestion.Configuration.SetValue("UsePaging", this.UsePaging);
            this.ExtendedQuestion.Configuration.SetValue("AutoAddWithOneInstance", this.AutoAddWithOneInstance);
            this.ExtendedQuestion.Configuration.SetValue("IsRenderStringsAsHtml", this.IsRenderStringsAsHtml);
            this.ExtendedQuestion.Configuration.SetValue("IsNoUserInput", this.IsNoUserInput);

            // The && chain stops at the first child control whose Save returns false, so later
            // children are not saved then.
            return commonSettingsControl.Save() && externalValidationControl.Save() && defaultValueScriptControl.Save();
        }

        /// <summary>
        /// Appends each template and then, recursively, its children, in pre-order; a null child
        /// collection ends that branch.
        /// </summary>
        public static void Flatten(ObservableCollection<ObjectTemplate> rootCollection, ObservableCollection<ObjectTemplate> children)
        {
            if (children != null)
                foreach (ObjectTemplate ot in children)
                {
                    rootCollection.Add(ot);
                    Flatten(rootCollection, ot.Children);
                }
        }
        #endregion

        /// <summary>
        /// Adds the chosen template and relationship as a target only when both pickers have a
        /// selection; an identical pair already in the list is not added again.
        /// </summary>
        private void butAddCustomRelatinship_Click(object sender, RoutedEventArgs e)
        {
            if (this.objectPicker.SelectedItem != null && this.relationshipPicker.SelectedItem != null)
            {
                ObjectTemplate selectedObjectTemplate = (ObjectTemplate)this.objectPicker.SelectedItem;
                ManagementPackRelationship selectedRelationship = (ManagementPackRelationship)this.relationshipPicker.SelectedItem;
                if (SelectedTargets.FirstOrDefault(pair => pair.Key == selectedObjectTemplate && pair.Value == selectedRelationship) == null)
                {
                    SelectedTargets.Add(new Pair<ObjectTemplate, ManagementPackRelationship>(selectedObjectTemplate, selectedRelationship));
                }
            }
        }

        private void butRemoveTargetReleationship_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is its row's pair, which is removed from
            // SelectedTargets.
            var row = (Pair<ObjectTemplate, ManagementPackRelationship>)(sender as FrameworkElement).DataContext;
            if (row != null)
            {
                SelectedTargets.Remove(row);
            }
        }

        /// <summary>
        /// Opens the button's context menu from a left click, first giving the menu the button's
        /// DataContext so its items bind to the same data.
        /// </summary>
        private void butOrderByAddColumn_Click(object sender, RoutedEventArgs e)
        {
            Button fieldEditPickButton = sender as Button;

            if (fieldEditPickButton == null)
                return;

            fieldEditPickButton.ContextMenu.DataContext = fieldEditPickButton.DataContext;
            fieldEditPickButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Does nothing without a selected row in the dependency list.
        /// </summary>
        private void butOrderByRemoveColumn_Click(object sender, RoutedEventArgs e)
        {
            if (listDependencies.SelectedItem == null)
                return;
            RemoveDependencies(this.ExtendedQuestion.BaseQuestion.ControlObject, (DependenciesModel)listDependencies.SelectedItem);
        }

        private void addDepenedencies_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's DataContext is the available dependency it shows; any other context
            // is ignored.
            AvailableDependencyModel model = (sender as MenuItem).DataContext as AvailableDependencyModel;
            if (model != null)
                AddDependencies(this.ExtendedQuestion.BaseQuestion.ControlObject, model);
        }

        /// <summary>
        /// Appends the dependency to the configuration's array, links the source question's
        /// matching output token into TokenDependencies, and shows it as a new, non-existing entry.
        /// No duplicate check is made, so adding the same output twice stores it twice.
        /// </summary>
        private void AddDependencies(ControlObject controlObject, AvailableDependencyModel model)
        {
            DependenciesDependentOn dependency = model.ToDependency();
            // The array cannot grow, so it is copied to a list, extended and written back as a new
            // array.
            var controlConfDeps = controlObject.ControlConfiguration.Dependencies.ToList();
            controlConfDeps.Add(dependency);
            controlObject.ControlConfiguration.Dependencies = controlConfDeps.ToArray();

            // Link Answer(ControlObject) -> Output(QuestionOutputToken)
            Question question = controlObject.Question.WizardData.DefaultQuestion;
            // Ordinals are question sequence ids. Apart from the default question, they index
            // Questions from one, so ordinal 3 selects Questions[2].
            if (dependency.Ordinal != controlObject.Question.WizardData.DefaultQuestion.SequenceId)
            {
                question = controlObject.Question.WizardData.Questions[dependency.Ordinal - 1];
            }
            var output = question.ControlObject.OutputTokens
                                 .Where(x => ((Token)x).TokenIdentifier == dependency.OutputName).FirstOrDefault();
            List<QuestionOutputToken> value = null;

            // The first dependency on a question creates that question's token list in the map.
            if (!controlObject.TokenDependencies.TryGetValue(question, out value))
            {
                value = new List<QuestionOutputToken>();
                controlObject.TokenDependencies[question] = value;
            }
            value.Add(output);

            Dependencies.Add(new DependenciesModel() { DependentOn = dependency, DependentQuestion = question });
        }

        /// <summary>
        /// Reverses AddDependencies: it drops the dependency from the configuration array, removes
        /// the linked output token from the question's token list, and removes the row.
        /// </summary>
        private void RemoveDependencies(ControlObject controlObject, DependenciesModel model)
        {
            // Only dependencies loaded from the saved configuration ask for confirmation;
            // declining leaves everything unchanged.
            if (model.Existing)
            {
                if (MessageBox.Show("Please note: you will need to cancel the entire Request Offering to undo this change", "Confirm delete", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                    return;
            }

            DependenciesDependentOn dep = model.DependentOn;
            // Every array entry that is this same dependency object is filtered out, and the array
            // is replaced.
            this.ExtendedQuestion.BaseQuestion.ControlObject.ControlConfiguration.Dependencies = this.ExtendedQuestion.BaseQuestion.ControlObject.ControlConfiguration.Dependencies.Where(t => t != dep).ToArray();

            Question question = controlObject.Question.WizardData.DefaultQuestion;
            if (dep.Ordinal != controlObject.Question.WizardData.DefaultQuestion.SequenceId)
            {
                question = controlObject.Question.WizardData.Questions[dep.Ordinal - 1];
            }
            var output = question.ControlObject.OutputTokens
                                 .Where(x => ((Token)x).TokenIdentifier == dep.OutputName).FirstOrDefault();
            List<QuestionOutputToken> value = null;

            // List.Remove drops only the first matching token, matching one entry added per
            // AddDependencies call.
            if (controlObject.TokenDependencies.TryGetValue(question, out value))
            {
                value.Remove(output);
                controlObject.TokenDependencies[question] = value;
            }

            Dependencies.Remove(model);
        }

        /// <summary>
        /// Pairs a question with one of its output tokens, as offered in the add-dependency menu.
        /// </summary>
        public class AvailableDependencyModel
        {
            public Question Question { get; private set; }
            public QuestionOutputToken Output { get; private set; }

            public AvailableDependencyModel(Question question, QuestionOutputToken output)
            {
                this.Question = question;
                this.Output = output;
            }

            /// <summary>
            /// Builds the stored dependency: the question's sequence id as Ordinal and the token
            /// identifier as OutputName. OrdinalSpecified is set so the serializer writes the
            /// ordinal.
            /// </summary>
            public DependenciesDependentOn ToDependency()
            {
                var depd = new DependenciesDependentOn()
                {
                    Ordinal = this.Question.SequenceId,
                    OrdinalSpecified = true,
                    OutputName = this.Output.TokenIdentifier,
                };
                return depd;
            }
        }

        /// <summary>
        /// A row in the dependency list. Existing is true only for dependencies loaded in
        /// FillAvailableDependencies, which makes removal ask for confirmation.
        /// </summary>
        public class DependenciesModel
        {
            public DependenciesDependentOn DependentOn { get; set; }
            public Question DependentQuestion { get; set; }
            public bool Existing { get; set; }
        }

        /// <summary>
        /// Copies a token reference for the selected dependency, built from its source question's
        /// token source id and output name, with the Token element's angle brackets written as XML
        /// entities.
        /// </summary>
        private void copyTokenValue_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = listDependencies.SelectedItem as DependenciesModel;
            if (selectedItem == null)
                return;
            Clipboard.SetText($"&lt;Token&gt;##TokenSourceId__{((TokenSource)selectedItem.DependentQuestion).Id}#TokenId__{selectedItem.DependentOn.OutputName}##&lt;/Token&gt;");
        }
    }
}
