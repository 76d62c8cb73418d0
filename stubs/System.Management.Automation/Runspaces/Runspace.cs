// Stands in for System.Management.Automation.Runspaces.Runspace, RunspaceFactory, InitialSessionState,
// PSThreadOptions and SessionStateProxy (PowerShell). A runspace here keeps the host and the variables
// set on it; each pipeline it creates runs in a pwsh process (see Pipeline and PwshProcess).
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation.Host;
using System.Threading;

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions
    {
        Default,
        UseNewThread,
        ReuseThread,
        UseCurrentThread
    }

    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        public AuthorizationManager AuthorizationManager { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(PSHost host, InitialSessionState initialSessionState)
        {
            return new Runspace(host);
        }
    }

    public class SessionStateProxy
    {
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ArrayList Errors = new ArrayList();

        public void SetVariable(string name, object value)
        {
            Variables[name] = value;
        }

        /// <summary>
        /// The variables set on the runspace, and "error": the $error list (an ArrayList of ErrorRecord,
        /// newest first) of the last pipeline. Variables a script sets stay in its pwsh process.
        /// </summary>
        public object GetVariable(string name)
        {
            object value;
            if (string.Equals(name, "error", StringComparison.OrdinalIgnoreCase))
            {
                return Errors;
            }
            return Variables.TryGetValue(name, out value) ? value : null;
        }
    }

    public class Runspace : IDisposable
    {
        internal Runspace(PSHost host)
        {
            Host = host;
        }

        internal PSHost Host { get; }

        public static Runspace DefaultRunspace { get; set; }

        public ApartmentState ApartmentState { get; set; }

        public PSThreadOptions ThreadOptions { get; set; }

        public SessionStateProxy SessionStateProxy { get; } = new SessionStateProxy();

        public void Open()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
