// Stands in for System.Management.Automation.Runspaces.Pipeline, Command, CommandCollection, PipelineState,
// PipelineStateInfo, PipelineStateEventArgs, PipelineReader<T> and PipelineWriter (PowerShell). Invoke hands
// the script and the runspace's variables to pwsh (PwshProcess) and returns the script's output objects;
// the host writes go to the runspace host's UI as they come.
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace System.Management.Automation.Runspaces
{
    public enum PipelineState
    {
        NotStarted,
        Running,
        Stopping,
        Stopped,
        Completed,
        Failed,
        Disconnected
    }

    public class PipelineStateInfo
    {
        internal PipelineStateInfo(PipelineState state, Exception reason)
        {
            State = state;
            Reason = reason;
        }

        public PipelineState State { get; }

        public Exception Reason { get; }
    }

    public class PipelineStateEventArgs : EventArgs
    {
        internal PipelineStateEventArgs(PipelineStateInfo pipelineStateInfo)
        {
            PipelineStateInfo = pipelineStateInfo;
        }

        public PipelineStateInfo PipelineStateInfo { get; }
    }

    public class Command
    {
        public Command(string command) : this(command, false)
        {
        }

        public Command(string command, bool isScript)
        {
            CommandText = command;
            IsScript = isScript;
        }

        public string CommandText { get; }

        public bool IsScript { get; }
    }

    public class CommandCollection : Collection<Command>
    {
        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true));
        }

        public void Add(string command)
        {
            Add(new Command(command));
        }
    }

    public class PipelineReader<T>
    {
        private readonly Collection<T> items = new Collection<T>();

        public event EventHandler DataReady;

        internal void Add(T item)
        {
            lock (items)
            {
                items.Add(item);
            }
            DataReady?.Invoke(this, EventArgs.Empty);
        }

        public Collection<T> NonBlockingRead()
        {
            lock (items)
            {
                var read = new Collection<T>(items.ToList());
                items.Clear();
                return read;
            }
        }
    }

    public class PipelineWriter
    {
        /// <summary>The script takes no input from the caller; closing the input changes nothing.</summary>
        public void Close()
        {
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public event EventHandler<PipelineStateEventArgs> StateChanged;

        public Runspace Runspace => runspace;

        public CommandCollection Commands { get; } = new CommandCollection();

        public PipelineWriter Input { get; } = new PipelineWriter();

        public PipelineReader<object> Error { get; } = new PipelineReader<object>();

        public PipelineStateInfo PipelineStateInfo { get; private set; } = new PipelineStateInfo(PipelineState.NotStarted, null);

        public Collection<PSObject> Invoke()
        {
            // Nothing here stops a second Invoke, whereas PowerShell lets a pipeline run only
            // once.
            SetState(PipelineState.Running, null);
            var results = new Collection<PSObject>();
            var ui = runspace.Host?.UI;
            try
            {
                // The scripts run in order; a following out-default sends their output, formatted as
                // text, to the host instead of returning it.
                string script = string.Join(Environment.NewLine, Commands.Where(c => c.IsScript).Select(c => c.CommandText));
                Command other = Commands.FirstOrDefault(c => !c.IsScript);
                bool outDefault = other != null && string.Equals(other.CommandText, "out-default", StringComparison.OrdinalIgnoreCase);
                // Any command that is not a script, apart from one out-default, fails here with
                // NotSupportedException, while PowerShell runs commands of any kind in a pipeline.
                if (other != null && (!outDefault || Commands.Count(c => !c.IsScript) > 1))
                {
                    throw new NotSupportedException("Only scripts and a final out-default run in this pipeline");
                }
                if (outDefault)
                {
                    script = "& {" + Environment.NewLine + script + Environment.NewLine + "} | Out-String -Stream";
                }

                PwshProcess.Result result = PwshProcess.Run(script, runspace.SessionStateProxy.Variables, ui, output =>
                {
                    if (outDefault)
                    {
                        ui?.WriteLine(output?.ToString());
                    }
                    else
                    {
                        results.Add(output);
                    }
                });

                runspace.SessionStateProxy.Errors = result.Errors;
                foreach (ErrorRecord error in result.Errors)
                {
                    // Error records reach the Error reader only after pwsh has ended, all at once
                    // and taken from $error, whereas in PowerShell they arrive as the script
                    // writes them.
                    Error.Add(error);
                }
                if (result.Failure != null)
                {
                    throw result.Failure;
                }
            }
            catch (Exception ex)
            {
                SetState(PipelineState.Failed, ex);
                throw;
            }
            SetState(PipelineState.Completed, null);
            return results;
        }

        public void InvokeAsync()
        {
            // A failure is reported through StateChanged (state Failed, with the exception as Reason).
            Task.Run(() =>
            {
                try
                {
                    Invoke();
                }
                catch (Exception)
                {
                }
            });
        }

        private void SetState(PipelineState state, Exception reason)
        {
            PipelineStateInfo = new PipelineStateInfo(state, reason);
            StateChanged?.Invoke(this, new PipelineStateEventArgs(PipelineStateInfo));
        }

        public void Dispose()
        {
        }
    }
}
