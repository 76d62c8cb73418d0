/*
 * Shared enums and interfaces for request offering questions: question modes, display conditions,
 * comparison operators, control types and list selection modes. It also holds contracts for
 * condition expressions and for registering question types.
 */
using System;
using System.Linq;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// Description attributes hold display text. PageBreakAndRepeatingTable (3) equals PageBreaker
    /// | RepeatingTable numerically, though the enum has no Flags attribute.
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
    /// <summary>
    /// Explicit values 0 to 9. The names are used as spelled, for example GreaterThen, by ToString
    /// and Enum.Parse.
    /// </summary>
    public enum DependOperators
    {
        Equal = 0,
        NotEqual = 1,
        Contains = 2,
        NotContains = 3,
        RegexMatch = 4,
        GreaterThen = 5,
        LessThen = 6,
        GreaterOrEqual = 7,
        LessOrEqual = 8,
        ExternalScript = 9
    }
    public interface IConditionExpression
    {
        bool CanHaveExpressions { get; }
        string ToStringCondition();
    }
    public interface IQuestionTypeRegistrator
    {
        void RegisterQuestionType(Type controlType);

        RequestOfferingQuestion CreateQuestionInstance(System.Xml.Linq.XElement xSource);
    }
    /// <summary>
    /// No explicit values, so StringField is 0 and ExternalQuery, listed last, is 10.
    /// </summary>
    public enum ROControlType
    {
        StringField, DateField, DoubleField, IntField, InnerListField, AttachmentField, InsancePickerField, MPListField, TrueFalseField, Unknown, ExternalQuery
    }
    public enum MPListSelectionModeEnum
    {
        [System.ComponentModel.Description("Any")]
        Any = 0,
        [System.ComponentModel.Description("Only elements without children")]
        ChildOnly = 1
    }
}
