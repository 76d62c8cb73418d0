/*
 * Holds the configuration form for a management pack list question in the request offering wizard.
 * InitializeContext finds the extended question whose base question has the current question's
 * SequenceId. It loads that question's stored default enumeration and selection mode into
 * dependency properties that the XAML can bind. It then passes the context on to the two child
 * settings controls. Save writes the properties back into the same question's configuration and
 * then saves the child controls, so InitializeContext has to run before Save.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.EnterpriseManagement.ServiceManager.Application.PortalControls.Forms;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using Microsoft.EnterpriseManagement.UI.DataModel;
using Microsoft.EnterpriseManagement.UI.Extensions.Shared;
using Jaldania.ITSMPortal.Shared.RO;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
    /// <summary>
    /// Interaction logic for MPListConfigControl.xaml
    /// </summary>
    public partial class MPListConfigControl : UserControl, IPortalControlConfigurationForm
    {
        /// <summary>
        /// Starts false and is kept apart from DefaultValue, so clearing it makes Save store null
        /// even while an item is still selected.
        /// </summary>
        public static readonly DependencyProperty IsDefaultValueSetProperty = DependencyProperty.Register("IsDefaultValueSet", typeof(bool), typeof(MPListConfigControl), new PropertyMetadata(false));
        public bool IsDefaultValueSet
        {
            get { return (bool)GetValue(IsDefaultValueSetProperty); }
            set { SetValue(IsDefaultValueSetProperty, value); }
        }

        /// <summary>
        /// The enumeration data item chosen as the default; Save reads its "Id" entry as a Guid.
        /// </summary>
        public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register("DefaultValue", typeof(IDataItem), typeof(MPListConfigControl), new PropertyMetadata());
        public IDataItem DefaultValue
        {
            get { return (IDataItem)GetValue(DefaultValueProperty); }
            set { SetValue(DefaultValueProperty, value); }
        }

        public static readonly DependencyProperty ControlObjectProperty = DependencyProperty.Register("ControlObject", typeof(ControlObject), typeof(MPListConfigControl), new PropertyMetadata());
        public ControlObject ControlObject
        {
            get { return (ControlObject)GetValue(ControlObjectProperty); }
            set { SetValue(ControlObjectProperty, value); }
        }

        /// <summary>
        /// Holds the enum's default value until InitializeContext loads the stored mode.
        /// </summary>
        public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register("SelectionMode", typeof(MPListSelectionModeEnum), typeof(MPListConfigControl), new PropertyMetadata(default(MPListSelectionModeEnum)));
        public MPListSelectionModeEnum SelectionMode
        {
            get { return (MPListSelectionModeEnum)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        /// <summary>
        /// Set in InitializeContext and used by Save to read and write the question's
        /// configuration.
        /// </summary>
        private ExtendedQuestion curExtendedQuestion;

        public MPListConfigControl(ControlObject controlObject)
        {
            // The control object is already set when InitializeComponent builds the XAML elements.
            ControlObject = controlObject;
            ControlObject.PropertyChanged += ControlObject_PropertyChanged;
            InitializeComponent();
        }

        private void ControlObject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            
        }

        public bool Cancel()
        {
            return true;
        }

        public void InitializeContext(PortalControlConfigurationFormWindowContext context)
        {
            // Questions are matched on SequenceId, and if several match, the first one is used.
            curExtendedQuestion = (context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions.Where(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId).FirstOrDefault();

            // The stored default is an optional Guid; when it has no value, IsDefaultValueSet
            // becomes false and DefaultValue is left as it was.
            var defaultValue = curExtendedQuestion.Configuration.GetValue<Guid?>("DefaultValue");
            IsDefaultValueSet = defaultValue.HasValue;
            if (IsDefaultValueSet)
            {
                // Turns the stored Guid back into an enumeration data item through the shared
                // console context helper.
                DefaultValue = ConsoleContextHelper.Instance.GetEnumeration(defaultValue.Value);
            }

            SelectionMode = curExtendedQuestion.Configuration.GetValue<MPListSelectionModeEnum>("SelectionMode");

            externalValidationControl.InitializeContext(context);
            commonSettingsControl.InitializeContext(context);
        }

        public bool Save()
        {
            if (IsDefaultValueSet && DefaultValue != null)
            {
                // For example, when the flag is set and the selected item's Id is g, g is stored;
                // every other case stores null.
                curExtendedQuestion.Configuration.SetValue("DefaultValue", (Guid)DefaultValue["Id"]);
            }
            else
            {
                curExtendedQuestion.Configuration.SetValue("DefaultValue", null);
            }
            curExtendedQuestion.Configuration.SetValue("SelectionMode", SelectionMode);

            // The common settings are saved first, and because && short-circuits, the external
            // validation control is not saved if that returns false.
            return commonSettingsControl.Save() && externalValidationControl.Save();
        }
    }
}
