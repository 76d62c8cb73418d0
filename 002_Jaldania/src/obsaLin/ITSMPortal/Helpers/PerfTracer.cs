using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using log4net;
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Helpers
{
    /// <summary>
    /// Perftracer
    /// </summary>
    public class PerfTracer : IDisposable
    {
        /// <summary>
        /// Original logger to log performance messages
        /// </summary>
        private static readonly ILog logTracer = LogManager.GetLogger(typeof(PerfTracer));

        /// <summary>
        /// Logging context for method level tracing
        /// </summary>
        private IDisposable ndcContext;

        /// <summary>
        /// Instance reference the trace is for
        /// </summary>
        private object instance;

        /// <summary>
        /// Internal Performance watch
        /// </summary>
        private Stopwatch perfWatch;


        /// <summary>
        /// Initializes static members of the <see cref="PerfTracer"/> class.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Inline does not work in log4net need to be in")]
        static PerfTracer()
        {
            // Explicitely call static constructor so that the trace is only initialized once
            logTracer = LogManager.GetLogger(typeof(PerfTracer));

            // The session header is written only when debug logging is on.
            if (logTracer.IsDebugEnabled)
            {
                Assembly asm = Assembly.GetAssembly(typeof(PerfTracer));
                // Stamps the log with this assembly's version and the local start time.
                logTracer.DebugFormat("# Performance trace session for ITSMPortal {0} started at {1}.", asm.GetName().Version, DateTime.Now);
            }
        }

        /// <summary>
        /// Name of the function
        /// </summary>
        private string funcName = "";

        /// <summary>
        /// Path of the source file
        /// </summary>
        private string sourceFilePath = "";

        /// <summary>
        /// Line number this object is called for
        /// </summary>
        private int sourceLineNumber = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="PerfTracer"/> class.
        /// </summary>
        /// <param name="functionName">Name of the function this object is called for</param>
        /// <param name="sourceFilePath">Full path to the file</param>
        /// <param name="sourceLineNumber">Line number this instance is called for</param>
        /// <param name="instance">Instance reference this trace is intended for</param>
        public PerfTracer(string functionName, string sourceFilePath = "", int sourceLineNumber = 0, object instance = null)
        {
            // add ndc context for method level logging
            this.ndcContext = log4net.NDC.Push("");
            // Only stored here. The file and line in the output come from the stack trace taken in
            // Dispose.
            this.sourceFilePath = sourceFilePath;
            this.sourceLineNumber = sourceLineNumber;
            // Removes tabs from both ends so they do not break the tab-separated log columns.
            this.funcName = functionName.Trim(new[] { '\t' });
            this.instance = instance;
            // Starts timing last, so setup time is not counted.
            this.perfWatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Writes a mark
        /// </summary>
        /// <param name="markName">Name of the mark in the function being traced</param>
        public void WriteMark(string markName)
        {
            // Only debug output is written, and the elapsed time is skipped otherwise.
            if (logTracer.IsDebugEnabled)
            {
                // Shows time since construction, not since the previous mark.
                long elapsedMilliseconds = this.perfWatch.ElapsedMilliseconds;
                if (this.instance == null)
                {
                    // The columns are function, mark, elapsed time and an empty bracket.
                    logTracer.DebugFormat("-\t{0}:{2}\t{1}\t[{3}]", this.funcName, elapsedMilliseconds, markName, string.Empty);
                }
                else
                {
                    logTracer.DebugFormat("-\t{0} [for {1}]:{3}\t{2}\t[{4}]", this.funcName, this.instance, elapsedMilliseconds, markName, string.Empty);
                }
            }
        }

        /// <summary>
        /// Finishes the current trace
        /// </summary>
        public void Dispose()
        {
            if (logTracer.IsDebugEnabled)
            {
                long elapsedMilliseconds = this.perfWatch.ElapsedMilliseconds;
                StackTrace ndcStackTrace = new StackTrace(true);
                List<string> methodstack = new List<string>();

                // Walks outward from this method to build a caller chain, innermost first.
                for (int i = 0; i < ndcStackTrace.FrameCount; i++)
                {
                    StackFrame frame = ndcStackTrace.GetFrame(i);
                    MethodBase method = frame.GetMethod();

                    // ignore PerfTracer & Tracer methods
                    if (method.DeclaringType == typeof(PerfTracer) || method.DeclaringType == typeof(Tracer))
                    {
                        // Skips the tracing frames themselves so the chain starts at the traced
                        // method.
                        continue;
                    }

                    string fullName = method.Name;
                    if (method.DeclaringType != null)
                    {
                        fullName = string.Format("{0}.{1}()", method.DeclaringType.FullName, method.Name);
                    }

                    string fileName = frame.GetFileName();
                    // Stops at the first frame that is neither in a obsaLin type nor has file
                    // information, such as a framework caller.
                    if (!fullName.Contains("obsaLin") && string.IsNullOrEmpty(fileName))
                    {
                        break;
                    }

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        string folderName = "ITSMPortal.v3\\";
                        // Keeps only the part after the last "ITSMPortal.v3\", so a path ending in
                        // "ITSMPortal.v3\Helpers\A.cs" becomes "Helpers\A.cs".
                        fileName = fileName.Substring(fileName.LastIndexOf(folderName) + folderName.Length);
                        fullName += string.Format(" at {0} ({1})", fileName, frame.GetFileLineNumber());
                    }

                    // Add new stack call
                    methodstack.Add(fullName);
                }

                if (this.instance == null)
                {
                    // The hh format gives a 12-hour clock. Frames are joined as "A() -> B()".
                    logTracer.DebugFormat("{0:hh:mm:ss.FFFF}\t{1}\t{2}\t[{3}]", DateTime.Now, this.funcName, elapsedMilliseconds, string.Join(" -> ", methodstack.ToArray()));
                }
                else
                {
                    logTracer.DebugFormat("{0:hh:mm:ss.FFFF}\t{1} [for {2}]\t{3}\t[{4}]", DateTime.Now, this.funcName, instance, elapsedMilliseconds, string.Join(" -> ", methodstack.ToArray()));
                }
            }

            // remove ndc context
            if (this.ndcContext != null)
            {
                // Pops the NDC entry pushed in the constructor, even when debug output is off.
                this.ndcContext.Dispose();
            }
        }
    }
}
