/*
 * Sends the extension's messages at several levels through one static trace source that all
 * instances share, so the one switch set for it filters every caller. Each Write method turns its
 * TraceEventLevel into a TraceEventType and asks the switch first. Only when the switch lets the
 * message through is the text formatted with the invariant culture and emitted with event id 0.
 * The Leave message of scope tracing comes from Dispose, so an instance made with scope tracing
 * belongs in a using block.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Jaldania.Tracing
{
    /// <summary>
    /// Writes the extension's trace messages to the "Jaldania" trace source, whose switch the console's
    /// configuration file sets. With scope tracing on, the start and the end of the traced block (the calling
    /// member) are written as Verbose messages.
    /// </summary>
    public sealed class TraceHelper : IDisposable
    {
        private static readonly TraceSource Source = new TraceSource("Jaldania");
        private readonly string scope;

        public TraceHelper(bool traceScope, [CallerMemberName] string scope = null)
        {
            // The caller's name is kept only when scope tracing is asked for; a null scope makes
            // both the constructor and Dispose write nothing.
            this.scope = traceScope ? scope : null;
            if (this.scope != null)
            {
                this.WriteVerbose("Enter {0}", this.scope);
            }
        }

        public bool ShouldTrace(TraceEventLevel level)
        {
            return Source.Switch.ShouldTrace(ToEventType(level));
        }

        public void WriteVerbose(string format, params object[] args)
        {
            Write(TraceEventLevel.Verbose, format, args);
        }

        public void WriteInfo(string format, params object[] args)
        {
            Write(TraceEventLevel.Informational, format, args);
        }

        public void WriteError(string format, params object[] args)
        {
            Write(TraceEventLevel.Error, format, args);
        }

        public void WriteError(Exception ex)
        {
            Write(TraceEventLevel.Error, "{0}", ex);
        }

        public void WriteError(Exception ex, string format, params object[] args)
        {
            // The formatted message comes first and the exception's text after it: format "Load
            // {0}" with argument "x" gives "Load x: " followed by the exception.
            Write(TraceEventLevel.Error, "{0}: {1}", Format(format, args), ex);
        }

        public void Dispose()
        {
            if (this.scope != null)
            {
                this.WriteVerbose("Leave {0}", this.scope);
            }
        }

        private static void Write(TraceEventLevel level, string format, params object[] args)
        {
            TraceEventType eventType = ToEventType(level);
            // The switch is asked before Format runs, so a message the switch drops is never
            // formatted.
            if (Source.Switch.ShouldTrace(eventType))
            {
                Source.TraceEvent(eventType, 0, Format(format, args));
            }
        }

        /// <summary>
        /// A message without arguments is written as it is, so braces in it need no escaping.
        /// </summary>
        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }

        private static TraceEventType ToEventType(TraceEventLevel level)
        {
            switch (level)
            {
                // Always has no TraceEventType of its own and is written as Critical; any level
                // not listed, Verbose included, falls through to Verbose.
                case TraceEventLevel.Always:
                case TraceEventLevel.Critical:
                    return TraceEventType.Critical;
                case TraceEventLevel.Error:
                    return TraceEventType.Error;
                case TraceEventLevel.Warning:
                    return TraceEventType.Warning;
                case TraceEventLevel.Informational:
                    return TraceEventType.Information;
                default:
                    return TraceEventType.Verbose;
            }
        }
    }
}
