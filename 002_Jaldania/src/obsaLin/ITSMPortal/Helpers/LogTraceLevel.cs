/*
 * Log levels from Fatal at 1 to Debug at 5. No member has value 0, so the default matches no named
 * level.
 */
namespace obsaLin.ITSMPortal.Helpers
{
    public enum LogTraceLevel
    {
        Debug = 5,
        Info = 4,        
        Warn = 3,        
        Error = 2,        
        Fatal = 1,
    }
}
