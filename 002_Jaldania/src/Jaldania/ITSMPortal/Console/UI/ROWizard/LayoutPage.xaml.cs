/*
 * Code-behind for the question layout page, where each button and menu item acts on the
 * ExtendedQuestion it is bound to. Each handler changes that question's QuestionMode and then
 * calls ProcessModeChange on the wizard data with the previous mode, so the data can react to the
 * switch.
 */
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    public partial class LayoutPage
    {
        private ROWizardData data;

        public LayoutPage(Microsoft.EnterpriseManagement.UI.WpfWizardFramework.WizardData data)
        {
            this.InitializeComponent();
            // The questions list binds to the wizard data's ExtendedQuestions.
            this.DataContext = this.data = data as ROWizardData;
        }

        /// <summary>
        /// The context menu is opened from code, so its DataContext is copied from the button
        /// first; its items then see the same question.
        /// </summary>
        private void butShowContextMenu_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            button.ContextMenu.DataContext = button.DataContext;
            button.ContextMenu.IsOpen = true;
        }

        private void changeModeMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;

            if (menuItem.DataContext is ExtendedQuestion)
            {
                // The menu item's Tag must hold a QuestionModeEnum value. The old mode is read
                // before the assignment because ProcessModeChange needs both the old and the new
                // mode.
                QuestionModeEnum oldMode = (menuItem.DataContext as ExtendedQuestion).QuestionMode;
                (menuItem.DataContext as ExtendedQuestion).QuestionMode = (QuestionModeEnum)menuItem.Tag;
                data.ProcessModeChange(oldMode, (menuItem.DataContext as ExtendedQuestion));
            }
        }

        private void butSettings_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            // Tag is expected to reference a Popup; any other Tag makes the click do nothing.
            if (button.Tag is Popup)
            {
                (button.Tag as Popup).IsOpen = true;
            }
        }

        private void butRemoveMode_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            if (button.DataContext is ExtendedQuestion)
            {
                ExtendedQuestion question = button.DataContext as ExtendedQuestion;

                QuestionModeEnum oldMode = question.QuestionMode;

                // Removing a page break or a repeating table always returns the question to a
                // regular question; any other mode is replaced by the QuestionModeEnum held in the
                // button's Tag.
                if (question.QuestionMode == QuestionModeEnum.PageBreaker || question.QuestionMode == QuestionModeEnum.RepeatingTable)
                {
                    question.QuestionMode = QuestionModeEnum.RegularQuestion;
                }
                else
                {
                    question.QuestionMode = (QuestionModeEnum)button.Tag;
                }

                data.ProcessModeChange(oldMode, question);
            }
        }
    }
}
