namespace obsaLin.ITSMPortal.Helpers
{
    /// <summary>
    /// The trace level.
    /// </summary>
    public enum LogTraceLevel
    {
        // No level is enabled on the logger (Tracer.TraceLevel).
        Unknown = 0,

        // log4net has no level below Debug, so verbose traces are written at Debug.
        Verbose = Debug,

        /// <summary>
        /// A higher number means more verbose, running from Fatal at 1 up to Debug at 5. Verbose
        /// shares Debug's value.
        /// </summary>
        Debug =5,

        Info = 4,

        Warn = 3,

        Error = 2,
 
        Fatal = 1
    }
}
