namespace obsaLin.ITSMPortal.Helpers
{
    /// <summary>
    /// Logger names a Tracer can write to (its logger parameter), so log4net can route them apart.
    /// </summary>
    public static class LogTraceCategories
    {
        public const string Security = "Security";
    }
}
