namespace obsaLin.ITSMPortal.Helpers
{
    /// <summary>
    /// The trace level.
    /// </summary>
    public enum LogTraceLevel
    {
        Debug =5,

        Info = 4,

        Warn = 3,

        Error = 2,
 
        Fatal = 1
    }
}
