/*
 * Times a block of code and writes the result through a log4net logger at debug level.
 * Construction pushes a log4net NDC scope and starts a stopwatch. WriteMark logs the elapsed
 * milliseconds at named points. Dispose logs the total with a call chain taken from the current
 * stack, then pops the scope. Nothing is written unless debug is enabled on the PerfTracer logger,
 * but the scope is pushed and popped either way. Tracer creates one instance per trace and
 * disposes it first.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;

namespace obsaLin.ITSMPortal.Helpers
{
    public class PerfTracer : IDisposable
    {
        /// <summary>
        /// One logger shared by every instance. The static constructor creates it and, with debug
        /// enabled, writes a session start line once, carrying the assembly version and the current
        /// time.
        /// </summary>
        private static readonly ILog logTracer;
        private string funcName = "";
        private string sourceFilePath = "";
        private int sourceLineNumber = -1;
        private object instance;
        private IDisposable ndcContext;
        private Stopwatch perfWatch;

        static PerfTracer()
        {
            logTracer = LogManager.GetLogger(typeof(PerfTracer));

            // Log tracer start
            logTracer = LogManager.GetLogger(typeof(PerfTracer));
            if (logTracer.IsDebugEnabled)
            {
                Assembly assembly = Assembly.GetAssembly(typeof(PerfTracer));
                logTracer.DebugFormat("# Performance trace session for ITSMPortal {0} started at {1}.", assembly.GetName().Version, DateTime.Now);
            }
        }
        /// <summary>
        /// Tabs at either end of the function name are trimmed because every output line is
        /// tab-separated, and such a tab would shift the columns.
        /// </summary>
        public PerfTracer(string functionName, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0, object instance = null)
        {
            // The handle returned here is disposed in Dispose, so each instance must be disposed
            // to keep the thread's NDC stack balanced.
            this.ndcContext = NDC.Push("");
            this.sourceFilePath = sourceFilePath;
            this.sourceLineNumber = sourceLineNumber;
            this.funcName = functionName.Trim('\t');
            this.instance = instance;
            this.perfWatch = Stopwatch.StartNew();
        }

        // A named method measured for a value (an id).
        public PerfTracer(string member, object memberParameters, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
            : this(member, sourceFilePath, sourceLineNumber, memberParameters) { }

        public void WriteMark(string markName)
        {
            if (PerfTracer.logTracer.IsDebugEnabled)
            {
                long elapsedMilliseconds = this.perfWatch.ElapsedMilliseconds;
                // Example: funcName "Load" and mark "query" after 12 ms give
                // "-\tLoad:query\t12\t[]". With instance 42 they give "-\tLoad [for
                // 42]:query\t12\t[]". The last placeholder always receives an empty string.
                if (this.instance == null)
                {
                    PerfTracer.logTracer.DebugFormat("-\t{0}:{2}\t{1}\t[{3}]", this.funcName, elapsedMilliseconds, markName, "");
                }
                else
                {
                    PerfTracer.logTracer.DebugFormat("-\t{0} [for {1}]:{3}\t{2}\t[{4}]", this.funcName, this.instance, elapsedMilliseconds, markName, "");
                }
            }
        }

        public void Dispose()
        {
            if (PerfTracer.logTracer.IsDebugEnabled)
            {
                long elapsedMilliseconds = perfWatch.ElapsedMilliseconds;
                StackTrace stackTrace = new StackTrace(true);
                List<String> stack = new List<string>();
                for (int i = 0; i < stackTrace.FrameCount; i++)
                {
                    StackFrame frame = stackTrace.GetFrame(i);
                    var methodBase = frame.GetMethod();
                    // Frames inside PerfTracer and Tracer are skipped, so the chain begins at the
                    // method that used the tracer.
                    if (methodBase.DeclaringType == typeof(PerfTracer) ||
                        methodBase.DeclaringType == typeof(Tracer)) continue;
                    
                    string method = methodBase.Name;
                    if (methodBase.DeclaringType != null)
                    {
                        method = string.Format("{0}.{1}()", methodBase.DeclaringType.FullName, methodBase.Name);
                    }

                    string file = frame.GetFileName();
                    // The walk stops at the first frame that has no file information and whose
                    // name does not contain obsaLin; later frames are left out of the chain.
                    if (!method.Contains("obsaLin") && string.IsNullOrEmpty(file))
                        break;
                    if (!string.IsNullOrEmpty(file))
                    {
                        string baseFileString = @"ITSMPortal.v3\";
                        // Only the part of the path after the ITSMPortal.v3\ marker is kept, so
                        // C:\src\ITSMPortal.v3\Helpers\Data.cs becomes Helpers\Data.cs, followed
                        // by the line number in parentheses.
                        file = file.Substring(file.LastIndexOf(baseFileString) + baseFileString.Length);
                        method +=
                            string.Format(" at {0} ({1})",
                                          file,
                                          frame.GetFileLineNumber());
                    }

                    stack.Add(method);
                }

                if (this.instance == null)
                {
                    // Frames are joined innermost first with " -> ", so the chain reads from the
                    // disposing method out to its callers. hh is a 12-hour clock and FFFF drops
                    // trailing zeros from the fraction.
                    PerfTracer.logTracer.DebugFormat("{0:hh:mm:ss.FFFF}\t{1}\t{2}\t[{3}]", DateTime.Now, this.funcName, elapsedMilliseconds, string.Join(" -> ", stack.ToArray()));
                }
                else
                {
                    PerfTracer.logTracer.DebugFormat("{0:hh:mm:ss.FFFF}\t{1} [for {2}]\t{3}\t[{4}]", DateTime.Now, this.funcName, this.instance,  elapsedMilliseconds, string.Join(" -> ", stack.ToArray()));
                }
            }
            // The NDC entry is popped whether or not debug logging is enabled.
            if (this.ndcContext != null)
            {
                this.ndcContext.Dispose();
            }
        }
    }
}
