/*
 * Calendar display modes with explicit, non-consecutive values: Month is 0 and Week is 3.
 */
using System.ComponentModel;

namespace obsaLin.ITSMPortal.Models.SDK
{
    public enum CalendarMode
    {
        [Description("Month")]
        Month = 0,
        [Description("Week")]
        Week = 3
    }
}
