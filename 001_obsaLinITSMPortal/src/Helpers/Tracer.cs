/*
 * Writes method-level trace lines through log4net and times the traced block. A constructor picks
 * a shared or named logger, creates a PerfTracer and logs a start message. WriteTrace and
 * WriteExceptionTrace add lines tagged with the function name and the ASP.NET session id. Dispose
 * first disposes the PerfTracer, which logs the elapsed time and call chain, then logs the end
 * message. Instances belong in a using block, since the timing and end lines appear only on
 * Dispose.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Web;

namespace obsaLin.ITSMPortal.Helpers
{
    public class Tracer : IDisposable
    {
        private DateTime startTime;
        private string funcName = "";
        private ILog logTracer;
        private string sourceFilePath = "";
        private int sourceLineNumber = -1;
        private bool showMethodName = true;
        private static readonly ILog logTracerShared = LogManager.GetLogger(typeof (Tracer));
        /// <summary>
        /// Named loggers are cached here for the whole process and shared by every thread, so all
        /// access goes through the lock in the constructor.
        /// </summary>
        private static Dictionary<string, ILog> loggers = new Dictionary<string, ILog>();
        private IDisposable ndcContext;
        private PerfTracer perfTracer;
        /// <summary>
        /// Read while the object is initialised. It stays empty when there is no current HTTP
        /// context or that context has no session.
        /// </summary>
        private string sessionId = HttpContext.Current == null ? "" : HttpContext.Current.Session == null ? "" : HttpContext.Current.Session.SessionID;
        public Tracer([CallerMemberName] string functionName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0, bool showMethodName = true, LogTraceLevel methodNameLevel = LogTraceLevel.Debug, object instance = null, string logger = "")
        {
            // An empty logger name uses the shared Tracer logger. Any other name, for example
            // "Security", gets a logger of that name, fetched once and then taken from the cache.
            if (string.IsNullOrEmpty(logger))
            {
                this.logTracer = Tracer.logTracerShared;
            }
            else
            {
                // Check and add run under one lock, so two threads asking for the same new name
                // cannot both call Add, which would throw on the duplicate key.
                lock (Tracer.loggers)
                {
                    if (!Tracer.loggers.ContainsKey(logger))
                    {
                        Tracer.loggers.Add(logger, LogManager.GetLogger(logger));
                    }
                    this.logTracer = Tracer.loggers[logger];
                }
            }

            // The PerfTracer starts before the start message is written, so its elapsed time
            // includes that logging.
            this.perfTracer = new PerfTracer(functionName, sourceFilePath, sourceLineNumber, instance);

            this.funcName = functionName;
            this.showMethodName = showMethodName;
            if (this.showMethodName)
            {
                if (instance == null)
                {
                    WriteTrace(methodNameLevel, "Starting method");
                }
                else
                {
                    WriteTrace(methodNameLevel, "Starting method for instance {0}",  instance);
                }
            }
            startTime = DateTime.Now;
        }

        // The other forms the callers use: the calling method traced for a value (an id, a type), a
        // named method traced for a value, at a level, and the calling method traced at a level into
        // a named logger.
        public Tracer(object memberParameters, [CallerMemberName] string functionName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
            : this(functionName, sourceFilePath, sourceLineNumber, true, LogTraceLevel.Debug, memberParameters) { }

        public Tracer(string member, object memberParameters, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
            : this(member, sourceFilePath, sourceLineNumber, true, LogTraceLevel.Debug, memberParameters) { }

        public Tracer(string member, LogTraceLevel methodNameLevel, object memberParameters, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
            : this(member, sourceFilePath, sourceLineNumber, true, methodNameLevel, memberParameters) { }

        public Tracer(LogTraceLevel methodNameLevel, string logger = "", [CallerMemberName] string functionName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
            : this(functionName, sourceFilePath, sourceLineNumber, true, methodNameLevel, null, logger) { }

        /// <summary>
        /// Reports the most verbose level enabled on this logger, checking from Debug down. A
        /// logger set to Warn answers Warn, and one with every level off answers Unknown.
        /// </summary>
        public LogTraceLevel TraceLevel
        {
            get
            {
                if (this.logTracer.IsDebugEnabled) return LogTraceLevel.Debug;
                if (this.logTracer.IsInfoEnabled) return LogTraceLevel.Info;
                if (this.logTracer.IsWarnEnabled) return LogTraceLevel.Warn;
                if (this.logTracer.IsErrorEnabled) return LogTraceLevel.Error;
                if (this.logTracer.IsFatalEnabled) return LogTraceLevel.Fatal;
                return LogTraceLevel.Unknown;
            }
        }

        /// <summary>
        /// Every line has the form "(function)\tmessage\tsessionId". The message goes through
        /// string.Format only when parameters are given, so braces in a message without parameters
        /// are written as they are. A level outside the five cases, such as Unknown, writes
        /// nothing.
        /// </summary>
        private void WriteTraceInternal(LogTraceLevel traceLevel, string message, object[] formatParam, string fileName, int lineNumber)
        {
            string format = "({0})\t{1}\t{2}";
            object[] param;
            if (formatParam != null && formatParam.Length > 0)
            {
                // Example: function Load, message "Item {0}" and parameter 7 give "(Load)\tItem
                // 7\t" followed by the session id.
                param = new object[] {funcName, string.Format(message, formatParam), sessionId};
            }
            else
            {
                param = new object[] {funcName, message, sessionId};
            }

            switch (traceLevel)
            {
                case LogTraceLevel.Debug:
                    if (this.logTracer.IsDebugEnabled)
                    {
                        this.logTracer.DebugFormat(format, param);
                    }
                    break;
                case LogTraceLevel.Info:
                    if (this.logTracer.IsInfoEnabled)
                    {
                        this.logTracer.InfoFormat(format, param);
                    }
                    break;
                case LogTraceLevel.Warn:
                    if (this.logTracer.IsWarnEnabled)
                    {
                        this.logTracer.WarnFormat(format, param);
                    }
                    break;
                case LogTraceLevel.Error:
                    if (this.logTracer.IsErrorEnabled)
                    {
                        this.logTracer.ErrorFormat(format, param);
                    }
                    break;
                case LogTraceLevel.Fatal:
                    if (this.logTracer.IsFatalEnabled)
                    {
                        this.logTracer.FatalFormat(format, param);
                    }
                    break;
            }
        }

        public void WriteTrace(LogTraceLevel traceLevel, string message, params object[] formatParam)
        {
            this.WriteTraceInternal(traceLevel, message, formatParam, "", -1);
        }

        // A message without a level is a debug trace.
        public void WriteTrace(string message, params object[] formatParam)
        {
            this.WriteTraceInternal(LogTraceLevel.Debug, message, formatParam, "", -1);
        }

        /// <summary>
        /// Lists the exception and each inner exception, outermost first. Each entry is the message
        /// plus its stack trace, and entries are joined with an arrow separator before being logged
        /// at Error.
        /// </summary>
        public void WriteExceptionTrace(Exception er, string message = "", params object[] formatParam)
        {
            List<string> exceptions = new List<string>();
            while (er != null)
            {
                exceptions.Add(er.Message + Environment.NewLine + er.StackTrace);
                er = er.InnerException;
            }

            string newMessage;
            if (formatParam.Length > 0)
            {
                newMessage = string.Format(message, formatParam) + string.Join(Environment.NewLine + " ---------- > ", exceptions.ToArray());
            }
            else
            {
                newMessage = message + "\r\n" + string.Join(Environment.NewLine + " ---------- > ", exceptions.ToArray());
            }
            // The finished text goes out with no parameters, so braces inside exception messages
            // or stack traces are not treated as format items.
            this.WriteTrace(LogTraceLevel.Error, newMessage);
        }


        public void Dispose()
        {
            // The PerfTracer goes first, so its timing line is logged before the end message and
            // its time does not include writing it.
            this.perfTracer.Dispose();

            if (showMethodName)
            {
                // The end line is always written at Debug, whatever level the start line used.
                WriteTraceInternal(LogTraceLevel.Debug, "End method", new object[] {}, "", -1);
            }

            if (this.ndcContext != null)
            {
                this.ndcContext.Dispose();
            }
        }
    }
}
