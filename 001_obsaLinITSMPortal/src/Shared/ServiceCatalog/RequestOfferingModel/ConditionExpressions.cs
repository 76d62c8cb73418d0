using System;
using System.ComponentModel;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// Decides whether the condition expression shows or hides a question.
    /// </summary>
    public enum ConditionModeEnum
    {
        /// <summary>
        /// The question is always displayed on the request form
        /// </summary>
        [Description("Show always")]
        NoCondition,
        /// <summary>
        /// The question is shown on the form when the condition expression 
        /// evaluation result is equal to true
        /// </summary>
        [Description("Show if true")]
        ShowIfTrue,
        /// <summary>
        /// The question is hidden on the form when the condition expression
        /// evaluation result is equal to true
        /// </summary>
        [Description("Hide if true")]
        HideIfTrue
    }

    /// <summary>
    /// Comparison operators for question conditions; ExternalScript hands the evaluation to a
    /// script instead of comparing values.
    /// </summary>
    public enum DependOperators
    {
        Equal,
        NotEqual,
        Contains,
        NotContains,
        RegexMatch,
        GreaterThen,
        LessThen,
        GreaterOrEqual,
        LessOrEqual,
        ExternalScript,
    }

    /// <summary>
    /// A condition that can be written out as a string; CanHaveExpressions says whether it may hold
    /// nested expressions.
    /// </summary>
    public interface IConditionExpression
    {
        Boolean CanHaveExpressions { get; }
        String ToStringCondition();
    }
}
