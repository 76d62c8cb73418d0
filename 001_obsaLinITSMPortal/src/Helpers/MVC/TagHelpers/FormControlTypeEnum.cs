/*
 * The kinds of form control the custom tag helpers can render. The members have no explicit
 * values, so they are numbered 0 to 13 in declaration order.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;
using System;

namespace obsaLin.ITSMPortal.Helpers.MVC.TagHelpers
{
    /// <summary>
    /// Bullding blocks for custom AspNetCore tag helpers.
    /// </summary>
    public enum FormControlTypeEnum
    {
        /// <summary>
        /// Inserting or reordering members changes the numbers of all the members after it.
        /// </summary>
        String,
        Enum,
        InstancePicker,
        UserPicker,
        DateTime,
        CheckBox,
        GridPicker,
        GridViewer,
        AttachmentsDropdown,
        AttachmentsGrid,
        UserInput,
        Htmleditor,
        LanguagePicker,
        Number
    }
}
