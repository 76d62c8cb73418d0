/*
 * Code-behind for a WPF user control that loads its XAML content and adds one read-only property
 * reporting, through FormUtilities, whether the form holding it is in template mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using obsaLin.PowerShell.Shared.SyntaxHighlight;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.EntitySchema;
using Microsoft.EnterpriseManagement.GenericForm;
using Microsoft.EnterpriseManagement.Mom.Internal.UI.Controls;
using Microsoft.EnterpriseManagement.UI.Controls;
using Microsoft.EnterpriseManagement.UI.Foundation;
using Microsoft.EnterpriseManagement.UI.SdkDataAccess.DataContracts;
using Microsoft.EnterpriseManagement.UI.WpfControls;
using Jaldania.ITSMPortal.Shared;
using Jaldania.ITSMPortal.Shared.Helpers;

namespace Jaldania.ITSMPortal.Console.UI
{
    /// <summary>
    /// Interaction logic for ValidationScriptForm.xaml
    /// </summary>
    public partial class ValidationScriptForm : UserControl
    {
        /// <summary>
        /// Re-evaluated on every read rather than stored, so each caller gets whatever
        /// FormUtilities.Instance reports for this control at that moment.
        /// </summary>
        public bool IsTemplateMode
        {
            get
            {
                return FormUtilities.Instance.IsFormInTemplateMode(this);
            }
        }

        /// <summary>
        /// InitializeComponent builds the control's XAML-defined content; anything inside it can be
        /// used only after this call.
        /// </summary>
        public ValidationScriptForm()
        {
            InitializeComponent();
        }
    }
}
