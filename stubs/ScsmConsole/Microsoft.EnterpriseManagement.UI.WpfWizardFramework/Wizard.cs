// Stands in for the SCSM console's wizard framework (Microsoft.EnterpriseManagement.UI.WpfWizardFramework): the data a
// wizard edits, its pages and the story of steps. Running a story (showing its pages in turn, then accepting or
// discarding the data) is the console's work; here a page is told it is loaded or left only by its own code.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace Microsoft.EnterpriseManagement.UI.WpfWizardFramework
{
    public enum WizardMode
    {
        CreateNew,
        EditExisting,
        SingleCreate
    }

    /// <summary>How a wizard ended; a wizard that has not ended has no result (0).</summary>
    public enum WizardResult
    {
        Success = 1,
        CloseSucceeded = 2
    }

    public enum NavigationDirection
    {
        Backward,
        Forward,
        Previous
    }

    public class WizardData
    {
        public WizardResult WizardResult { get; set; }

        /// <summary>Called when the wizard finishes; the data is taken as saved.</summary>
        public virtual void AcceptChanges(WizardMode wizardMode)
        {
            WizardResult = WizardResult.Success;
        }

        /// <summary>Called when the wizard is cancelled; nothing was saved.</summary>
        public virtual void DiscardChanges(WizardMode wizardMode)
        {
        }
    }

    public class LoadPageEventArgs : EventArgs
    {
    }

    public class SavePageEventArgs : EventArgs
    {
        public SavePageEventArgs(NavigationDirection direction)
        {
            Direction = direction;
        }

        public NavigationDirection Direction { get; }

        /// <summary>Set by a page that is not ready to be left; the wizard then stays on it.</summary>
        public bool CancelNavigation { get; set; }
    }

    public class WizardPageBase : UserControl
    {
        public string Title { get; set; }

        public string FinishButtonText { get; set; }

        /// <summary>Called when the wizard shows the page.</summary>
        public virtual void LoadState(LoadPageEventArgs e)
        {
        }

        /// <summary>Called when the wizard leaves the page.</summary>
        public virtual void SaveState(SavePageEventArgs e)
        {
        }
    }

    public class WizardRegularPageBase : WizardPageBase
    {
    }

    /// <summary>One page of a wizard: its title and the page type, built with the wizard's data.</summary>
    public class WizardStep
    {
        public WizardStep(string title, Type pageType, WizardData wizardData)
        {
            Title = title;
            PageType = pageType;
            WizardData = wizardData;
        }

        internal string Title { get; }

        internal Type PageType { get; }

        internal WizardData WizardData { get; }
    }

    /// <summary>The steps of a wizard in order, with its data, title and image.</summary>
    public class WizardStory
    {
        internal LinkedList<WizardStep> Steps { get; } = new LinkedList<WizardStep>();

        public WizardData WizardData { get; set; }

        public string WizardWindowTitle { get; set; }

        public ImageSource StoryImage { get; set; }

        public void AddLast(WizardStep step)
        {
            Steps.AddLast(step);
        }
    }
}
