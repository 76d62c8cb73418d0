using System.Windows.Media;

namespace obsaLin.PowerShell.Shared.SyntaxHighlight
{
    /// <summary>
    /// Syntax Highlighter interface
    /// </summary>
    public interface IHighlighter
    {
        /// <summary>
        /// Carry out the highlighting of <paramref name="text"/>.
        /// </summary>        
        /// <param name="text">
        /// Text to be highlighted. This is a FormattedText object that allows
        /// the highlighter to set the formatting of characters within it.
        /// </param>
        /// <param name="previousBlockCode">
        /// The block state (for multi-line constructs) that was in place at the end
        /// of the previously highlighted line, so that highlighting context can be preserved across lines.
        /// </param>
        /// <returns> The block state at the end of the line </returns>
        int Highlight(FormattedText text, int previousBlockCode);
        /// <summary>
        /// Identifies this highlighter; nothing here reads it, so the interface sets no rule on
        /// uniqueness or format beyond being a string exposed read-only to callers.
        /// </summary>
        string Name { get; }
    }
}
