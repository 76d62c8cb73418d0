using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using log4net;

namespace obsaLin.ITSMPortal.Helpers
{
    /// <summary>
    /// Helper class for logging and tracing
    /// </summary>
    public class Tracer : IDisposable
    {
        /// <summary>
        /// Original logger to log Function level messages
        /// </summary>
        private static readonly ILog logTracerShared = LogManager.GetLogger(typeof(Tracer));

        /// <summary>
        /// Cache of named loggers shared by all threads, so access is locked below.
        /// </summary>
        private static Dictionary<string, ILog> loggers = new Dictionary<string, ILog>();

        /// <summary>
        /// Datetime the function has been called
        /// </summary>
        private DateTime startTime;

        /// <summary>
        /// Original logger to log messages
        /// </summary>
        private ILog logTracer;

        /// <summary>
        /// Method level logging context
        /// </summary>
        private IDisposable ndcContext;

        /// <summary>
        /// Performance tracer object
        /// </summary>
        private PerfTracer perfTracer;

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
        /// Denotes if the name of the function is to be printed
        /// </summary>
        private bool showMethodName = true;

        /// <summary>
        /// Session ID of the logs
        /// </summary>
        private string sessionId = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="Tracer"/> class.
        /// Logs the start of method with details information for tracing purpose
        /// </summary>
        /// <param name="functionName">Name of the function this object is called for</param>
        /// <param name="sourceFilePath">Full path to the file</param>
        /// <param name="sourceLineNumber">Line number this instance is called for</param>
        /// <param name="showMethodName">
        /// Flag denoting if the method name has to be printed in logs. If true, This method prints name of the method and parameter
        /// </param>
        /// <param name="methodNameLevel">
        /// level in which the method name is printed.  Pass this parameter only if showMethodName is true.
        /// </param>
        /// <param name="instance">
        /// Instance of the class for which traces we want.  If you have two instances of Incident: incidentToSpoof and incidentPhoneNumber,
        /// then when you want to log traces for both these instances, create a tracer object for 1st instance and after completion of method,
        /// create another tracer object passing the second instance as parameter
        /// </param>
        public Tracer(string functionName = "", string sourceFilePath = "", int sourceLineNumber = 0, bool showMethodName = true, LogTraceLevel methodNameLevel = LogTraceLevel.Info, object instance = null, string logger = "")
        {
            // An empty or null name uses the shared Tracer logger.
            if (string.IsNullOrEmpty(logger))
            {
                this.logTracer = logTracerShared;
            }
            else
            {
                // Locks so that concurrent constructors do not both add the same key.
                lock (loggers)
                {
                    if (!loggers.ContainsKey(logger))
                    {
                        // The first request for a name creates its logger, and later ones reuse
                        // it.
                        loggers.Add(logger, LogManager.GetLogger(logger));
                    }

                    this.logTracer = loggers[logger];
                }
            }

            // Created before the start message, so its timing includes the logging that follows.
            this.perfTracer = new PerfTracer(functionName, sourceFilePath, sourceLineNumber, instance);
            this.funcName = functionName;

            // The parameter "showMethodName" gets the default value "true" by the compiler, this is MS .NET native
            // functionality and has nothing to do with ITSMPortal
            this.showMethodName = showMethodName;
            if (this.showMethodName)
            {
                if (instance == null)
                {
                    // Logged at the level the caller chose, while the matching "End method" is
                    // always at Debug.
                    this.WriteTrace(methodNameLevel, "Starting method");
                }
                else
                {
                    this.WriteTrace(methodNameLevel, "Starting method for instance {0}", instance);
                }
            }

            // Set after the start message is written.
            this.startTime = DateTime.Now;
        }
        
        /// <summary>
        /// Returns the level for the trace
        /// </summary>
        public LogTraceLevel TraceLevel
        {
            get
            {
                // Returns the most verbose level that is enabled, checked from Debug down to
                // Fatal.
                if (this.logTracer.IsDebugEnabled)
                {
                    return LogTraceLevel.Debug;
                }
                else if (this.logTracer.IsInfoEnabled)
                {
                    return LogTraceLevel.Info;
                }
                else if (this.logTracer.IsWarnEnabled)
                {
                    return LogTraceLevel.Warn;
                }
                else if (this.logTracer.IsErrorEnabled)
                {
                    return LogTraceLevel.Error;
                }
                else if (this.logTracer.IsFatalEnabled)
                {
                    return LogTraceLevel.Fatal;
                }
                else
                {
                    // Off means no level is enabled on this logger.
                    return LogTraceLevel.Off;
                }
            }
        }

        /// <summary>
        /// Logs a message
        /// </summary>
        /// <param name="traceLevel">Log level</param>
        /// <param name="message">Message to print</param>
        /// <param name="formatParam">Parameters for format.
        /// If the length of this param is one and and has a null value, the message is printed as is without format.
        /// This is helpful is the message in itself is having curly braces.</param>
        /// <param name="fileName">Sorce file name</param>
        /// <param name="lineNumber">Source code line number</param>
        private void WriteTraceInternal(LogTraceLevel traceLevel, string message, object[] formatParam, string fileName, int lineNumber)
        {
            // If you need to print curly braces, just pass format param as null

            string messageFormat = "({0})\t{1}\t{2}";
            
            object[] formatParameters;
            // A null or empty format list leaves the message untouched, so literal braces survive.
            if (formatParam != null && formatParam.Length != 0)
            {
                // Formats the caller's message first, then places it in the tab-separated layout
                // with function and session.
                formatParameters = new object[] { this.funcName, string.Format(message, formatParam), this.sessionId };
            }
            else
            {
                formatParameters = new object[] { this.funcName, message, this.sessionId };
            }

            // Levels with no case here, such as Off, write nothing.
            switch (traceLevel)
            {
                case (LogTraceLevel.Debug):
                    if (this.logTracer.IsDebugEnabled)
                    {
                        this.logTracer.DebugFormat(messageFormat, formatParameters);
                    }
                    break;
                case (LogTraceLevel.Info):
                    if (this.logTracer.IsInfoEnabled)
                    {
                        this.logTracer.InfoFormat(messageFormat, formatParameters);
                    }
                    break;
                case (LogTraceLevel.Warn):
                    if (this.logTracer.IsWarnEnabled)
                    {
                        this.logTracer.WarnFormat(messageFormat, formatParameters);
                    }
                    break;
                case (LogTraceLevel.Error):
                    if (this.logTracer.IsErrorEnabled)
                    {
                        this.logTracer.ErrorFormat(messageFormat, formatParameters);
                    }
                    break;
                case (LogTraceLevel.Fatal):
                    if (this.logTracer.IsFatalEnabled)
                    {
                        this.logTracer.FatalFormat(messageFormat, formatParameters);
                    }
                    break;
            }
        }

        /// <summary>
        /// Logs a message. Use WriteTrace for log messages.  If exceptions need to be logged, use WriteExceptionTrace method
        /// </summary>
        /// <param name="traceLevel">Log level</param>
        /// <param name="message">Message to print</param>
        /// <param name="formatParam">Parameters for format.
        /// If the length of this param is one and and has a null value, the message is printed as is without format.
        /// This is helpful is the message in itself is having curly braces.</param>
        public void WriteTrace(LogTraceLevel traceLevel, string message, params object[] formatParam)
        {
            // With no extra arguments, params passes an empty array, so the message is written
            // without formatting.
            this.WriteTraceInternal(traceLevel, message, formatParam, string.Empty, -1);
        }

        /// <summary>
        /// Converts an exception and its inner exception into strings for logging purpose
        /// </summary>
        /// <param name="er">Exception to log</param>
        /// <param name="message">Message to log</param>
        /// <param name="formatParam">Parameters for format.</param>
        public void WriteExceptionTrace(Exception er, string message = "", params object[] formatParam)
        {
            var exceptionStrings = new List<string>();
            while (er != null)
            {
                // Collects the outer exception first, then each inner one in turn.
                exceptionStrings.Add(er.Message + Environment.NewLine + er.StackTrace);
                er = er.InnerException;
            }

            string exceptions;
            if (formatParam.Length != 0)
            {
                // No line break is added between the formatted message and the first exception,
                // unlike the branch below.
                exceptions = string.Format(message, formatParam) + string.Join(Environment.NewLine + " ---------- > ", exceptionStrings.ToArray());
            }
            else
            {
                exceptions = message + "\r\n" + string.Join(Environment.NewLine + " ---------- > ", exceptionStrings.ToArray());
            }

            // The text is passed with no arguments, so braces in exception messages are not read
            // as placeholders.
            this.WriteTrace(LogTraceLevel.Error, exceptions);
        }

        /// <summary>
        /// Finishes the current trace
        /// </summary>
        public void Dispose()
        {
            // Disposed first, so the measured time does not include the end message.
            this.perfTracer.Dispose();

            // Only show function name if .showFunctionName is True
            if (this.showMethodName)
            {
                // Always written at Debug, whatever level the start message used.
                this.WriteTraceInternal(LogTraceLevel.Debug, "End method", null, string.Empty, -1);
            }

            // Remove ndc context as soon as the object gets destroyed
            if (this.ndcContext != null)
            {
                // ndcContext is never assigned in this class, so this branch does not run.
                this.ndcContext.Dispose();
            }
        }
    }
}
