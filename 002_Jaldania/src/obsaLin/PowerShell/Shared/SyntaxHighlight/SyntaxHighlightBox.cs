using System.Windows.Controls;

namespace obsaLin.PowerShell.Shared.SyntaxHighlight
{
    /// <summary>
    /// Script editing box of the PowerShell script forms: a multi-line text box that takes tabs and returns.
    /// Forms only place it; none sets an <see cref="IHighlighter"/> on it.
    /// </summary>
    public class SyntaxHighlightBox : TextBox
    {
        public SyntaxHighlightBox()
        {
            this.AcceptsReturn = true;
            this.AcceptsTab = true;
        }
    }
}
