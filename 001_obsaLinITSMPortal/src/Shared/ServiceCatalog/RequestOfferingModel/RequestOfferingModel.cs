/*
 * Enumerations for request offering questions: control kinds, question modes and list selection
 * modes. IQuestionTypeRegistrator pairs registering a control Type with building a
 * RequestOfferingQuestion from an XElement.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    internal enum RequestOfferingControlTypeEnum
    {
        StringField,
        DateField,
        DoubleField,
        IntField,
        InnerListField,
        AttachmentField,
        InsancePickerField,
        MPListField,
        TrueFalseField,
        PageBreak,
        RepeatingTable,
        Unknown
    }
    public interface IQuestionTypeRegistrator
    {
        void RegisterQuestionType(Type controlType);
        RequestOfferingQuestion CreateQuestionInstance(XElement xSource);
    }

    /// <summary>
    /// Shares its first nine members and values with RequestOfferingControlTypeEnum, but Unknown is
    /// 9 here and 11 there, so a numeric cast between them maps only those nine.
    /// </summary>
    public enum ROControlType
    {
        StringField,
        DateField,
        DoubleField,
        IntField,
        InnerListField,
        AttachmentField,
        InsancePickerField,
        MPListField,
        TrueFalseField,
        Unknown,
        ExternalQuery
    }

    /// <summary>
    /// PageBreakAndRepeatingTable is 3, which equals PageBreaker | RepeatingTable numerically,
    /// though the enum has no Flags attribute.
    /// </summary>
    public enum QuestionModeEnum
    {
        [Description("Regular question")]
        RegularQuestion = 0,
        [Description("New page from here")]
        PageBreaker = 1,
        [Description("New repeating table from here")]
        RepeatingTable = 2,
        [Description("New page and repeating table from here")]
        PageBreakAndRepeatingTable = 3
    }


    public enum MPListSelectionModeEnum
    {
        [Description("Any")]
        Any = 0,
        [Description("Only elements without children")]
        ChildOnly = 1
    }
}
