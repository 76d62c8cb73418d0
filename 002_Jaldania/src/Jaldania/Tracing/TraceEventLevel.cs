/*
 * Trace levels numbered from Always at 0 to Verbose at 5, so levels compare numerically.
 */
namespace Jaldania.Tracing
{
    public enum TraceEventLevel
    {
        Always = 0,
        Critical = 1,
        Error = 2,
        Warning = 3,
        Informational = 4,
        Verbose = 5,
    }
}
