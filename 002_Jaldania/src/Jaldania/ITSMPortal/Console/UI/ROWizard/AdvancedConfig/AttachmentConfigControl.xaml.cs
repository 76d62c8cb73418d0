/*
 * A WPF user control that edits two settings of one wizard question: the allowed extensions text
 * and the maximum attachment count. InitializeContext finds the question whose SequenceId matches
 * the current question, copies both settings from its Configuration into dependency properties,
 * and passes the context on to the nested externalValidationControl. Save writes both values back
 * and returns the nested control's result, so InitializeContext must run before Save to set the
 * question it writes to.
 */
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using obsaLin.ITSMPortal.Console.UI.ROWizard.AdvancedConfig;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard.AdvancedConfig
{
    /// <summary>
    /// Interaction logic for AttachmentConfigControl.xaml
    /// </summary>
    public partial class AttachmentConfigControl : UserControl, IPortalControlConfigurationForm
    {
        public string AllowedExtensionsList
        {
            get { return (string)GetValue(AllowedExtensionsListProperty); }
            set { SetValue(AllowedExtensionsListProperty, value); }
        }

		public int MaxAttachmentCount
        {
            get { return (int)GetValue(MaxAttachmentCountProperty); }
            set { SetValue(MaxAttachmentCountProperty, value); }
        }


        public AttachmentConfigControl()
        {
            InitializeComponent();
        }

        #region IPortalControlConfigurationForm Members

        /// <summary>
        /// Returning true with no other work is enough because edits live only in the dependency
        /// properties until Save writes them to the configuration.
        /// </summary>
        public bool Cancel()
        {
            // Don't need to do anything here.

            return true;
        }

        /// <summary>
        /// Set by InitializeContext to the first extended question with a matching SequenceId and
        /// used again by Save.
        /// </summary>
        private ExtendedQuestion curExtendedQuestion;
        public void InitializeContext(PortalControlConfigurationFormWindowContext context)
        {
            curExtendedQuestion = (context.RequestOfferingWizardData as ROWizardData).ExtendedQuestions
                .Where<ExtendedQuestion>(q => q.BaseQuestion.SequenceId == context.CurrentQuestion.SequenceId)
                .FirstOrDefault();

            AllowedExtensionsList = curExtendedQuestion.Configuration.GetValue<string>("AllowedExtensionsList");
			MaxAttachmentCount = curExtendedQuestion.Configuration.GetValue<int>("MaxAttachmentCount");

			externalValidationControl.InitializeContext(context);
        }

        public bool Save()
        {
            curExtendedQuestion.Configuration.SetValue("AllowedExtensionsList", AllowedExtensionsList);
			curExtendedQuestion.Configuration.SetValue("MaxAttachmentCount", MaxAttachmentCount);

			// Both values are written before this call, so they stay in the configuration even
			// when the nested control returns false.
			return externalValidationControl.Save();
		}

		#endregion

		/// <summary>
		/// The defaults of an empty string and 0 apply only until InitializeContext assigns the
		/// stored values.
		/// </summary>
		public static readonly DependencyProperty AllowedExtensionsListProperty =
            DependencyProperty.Register("AllowedExtensionsList", typeof(string), typeof(AttachmentConfigControl), new PropertyMetadata(""));

		public static readonly DependencyProperty MaxAttachmentCountProperty =
			DependencyProperty.Register("MaxAttachmentCount", typeof(int), typeof(AttachmentConfigControl), new PropertyMetadata(0));
	}
}
