/*
 * Option enums for the portal's question and list settings, each value carrying a Description
 * attribute with display text.
 */
using System.Linq;

namespace Jaldania.ITSMPortal.Shared.RO
{
    /// <summary>
    /// The explicit values 0 to 3 fix each member's integer, so reordering members does not change
    /// stored numbers.
    /// </summary>
    public enum QuestionModeEnum
    {
        [System.ComponentModel.Description("Regular question")]
        RegularQuestion = 0,
        [System.ComponentModel.Description("New page from here")]
        PageBreaker = 1,
        [System.ComponentModel.Description("New repeating table from here")]
        RepeatingTable = 2,
        [System.ComponentModel.Description("New page and repeating table from here")]
        PageBreakAndRepeatingTable = 3
    }

    public enum ConditionModeEnum
    {
        [System.ComponentModel.Description("Show always")]
        NoCondition = 0,
        [System.ComponentModel.Description("Show if true")]
        ShowIfTrue = 1,
        [System.ComponentModel.Description("Hide if true")]
        HideIfTrue = 2
    }

    public enum MPListSelectionModeEnum
    {
        [System.ComponentModel.Description("Any")]
        Any = 0,
        [System.ComponentModel.Description("Only elements without children")]
        ChildOnly = 1
    }

    /// <summary>
    /// Unlike the enums above, these members have no Description text and rely on the default
    /// numbering starting at 0.
    /// </summary>
    public enum DependOperators
    {
        Equal,
        NotEqual,
        Contains,
        NotContains,
        RegexMatch
    }
}
