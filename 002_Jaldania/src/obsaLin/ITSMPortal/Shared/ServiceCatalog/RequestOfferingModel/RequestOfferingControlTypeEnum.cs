using System;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// Type of the control used on a request offering
    /// </summary>
    internal enum RequestOfferingControlTypeEnum
    {
        /// <summary>
        /// String change
        /// </summary>
        StringField,
        /// <summary>
        /// DateField change
        /// </summary>
        DateField,
        /// <summary>
        /// Double change
        /// </summary>
        DoubleField,
        /// <summary>
        /// Int change
        /// </summary>
        IntField,
        /// <summary>
        /// InnerList change
        /// </summary>
        InnerListField,
        /// <summary>
        /// AttachmentField change
        /// </summary>
        AttachmentField,
        /// <summary>
        /// InstancePicker change
        /// </summary>
        InsancePickerField,
        /// <summary>
        /// ManagementPackList change
        /// </summary>
        MPListField,
        /// <summary>
        /// TrueFalse change
        /// </summary>
        TrueFalseField,
        /// <summary>
        /// PageBreak change
        /// </summary>
        PageBreak,
        /// <summary>
        /// RepeatingTable change
        /// </summary>
        RepeatingTable,
        /// <summary>
        /// Unknown control
        /// </summary>
        Unknown
    }
}
