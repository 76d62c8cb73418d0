/*
 * Message categories with fixed numeric values from 0 (Normal) to 5 (Progress).
 */
using System;

namespace obsaLin.ITSMPortal.Helpers.PSH
{
    public enum MessageKindEnum
    {
        Normal = 0,
        Warning = 1,
        Error = 2,
        Verbose = 3,
        Debug = 4,
        Progress = 5
    }
}
