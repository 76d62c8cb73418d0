/*
 * Runs PowerShell scripts inside a custom host whose user interface writes into a StringBuilder
 * supplied by the caller, and re-raises that interface's write and progress events as its own.
 * Each Execute method empties the buffer, builds a fresh runspace through InitRunspace, opens it,
 * sets every dictionary entry as a session variable and adds the script to a new pipeline. The
 * synchronous variants return what the pipeline emits, either raw, as a validation result or as a
 * single data value. The async variants append out-default and return the runspace at once. On
 * Completed, Failed or Stopped the state handlers raise PSScriptCompleted with the $error
 * contents; the default handler also closes and disposes the runspace, while the keep-runspace
 * handler leaves it open for reuse.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web;

namespace obsaLin.ITSMPortal.Helpers.PSH
{
    public class PSSCSMHost : PSHost
    {
        /// <summary>
        /// Raised with this host as sender whenever the user interface raises its own PSWrite.
        /// </summary>
        public event PSWriteEventHandler PSWrite;
        public event PSProgressEventHandler PSProgress;

        /// <summary>
        /// Queued through BeginInvoke by both state handlers, so subscribers run asynchronously
        /// with respect to the pipeline.
        /// </summary>
        public event EventHandler<PipelineStateEventArgs> PSPipilineStateChanged;

        public event EventHandler<PSScriptCompletedEventArgs> PSScriptCompleted;

        /// <summary>
        /// Shared with the user interface, and emptied by every Execute method before it runs, so
        /// its text covers one run only.
        /// </summary>
        private StringBuilder _container;

        private PSSCSMHostUserInterface ui;

        /// <summary>Provides access to a runspace, which is an environment for executing pipelines.</summary>
        Runspace runspace;

        /// <summary>
        /// A pipeline is a unit of execution. Invoking a pipeline allows you to execute commands and retrieve 
        /// the results.
        /// </summary>
        Pipeline pipeline;

        public PSSCSMHost(StringBuilder container)
        {
            this._container = container;
            this.ui = new PSSCSMHostUserInterface(_container);

            ui.PSWrite += new PSWriteEventHandler(ui_PSWrite);
            ui.PSProgress += new PSProgressEventHandler(ui_PSProgress);

            InitRunspace();
        }

        /// <summary>
        /// Creates a runspace with the default session state bound to this host, but does not open
        /// it, so callers must call Open before creating pipelines. UseNewThread gives each
        /// pipeline invocation its own new thread. Every call replaces the runspace field, which
        /// drops the reference to the previous runspace.
        /// </summary>
        private void InitRunspace()
        {
            InitialSessionState initialSessionState = InitialSessionState.CreateDefault();
            initialSessionState.AuthorizationManager = new AuthorizationManager("PSSCSMShell");

            this.runspace = RunspaceFactory.CreateRunspace(this, initialSessionState);
            runspace.ApartmentState = ApartmentState.MTA;
            runspace.ThreadOptions = PSThreadOptions.UseNewThread;

            // Sets the instance of the Invoke-Expression cmdlet (Of AddScript) to the same runspace as that of 
            // the caller.
            Runspace.DefaultRunspace = runspace;
        }

        void ui_PSProgress(object sender, PSProgressEventArgs e)
        {
            if (this.PSProgress != null)
            {
                this.PSProgress(this, e);
            }
        }

        void ui_PSWrite(object sender, PSWriteEventArgs e)
        {
            if (this.PSWrite != null)
            {
                this.PSWrite(this, e);
            }
        }

        /// <summary>
        /// Passes straight through to the user interface's RawUI buffer size.
        /// </summary>
        public Size BufferSize
        {
            get
            {
                return this.ui.RawUI.BufferSize;
            }
            set
            {
                this.ui.RawUI.BufferSize = value;
            }
        }

        /// <summary>
        /// Runs the script synchronously on a new runspace and returns the emitted objects. The
        /// variables dictionary must not be null, and each key becomes a session variable of that
        /// name, so key "ticket" is seen as $ticket.
        /// </summary>
        public Collection<PSObject> ExecuteScript(String scriptText, Dictionary<string, object> variables)
        {
            _container.Remove(0, _container.Length);

            InitRunspace();

            runspace.Open();

            pipeline = runspace.CreatePipeline();

            // Subscribed before Invoke so that completion reaches pipeline_StateChanged, which
            // closes and disposes this runspace; it therefore cannot be reused after the call
            // returns.
            pipeline.StateChanged += new EventHandler<PipelineStateEventArgs>(pipeline_StateChanged);

            foreach (string key in variables.Keys)
            {
                runspace.SessionStateProxy.SetVariable(key, variables[key]);
            }

            pipeline.Commands.AddScript(scriptText);

            return pipeline.Invoke();
        }

        /// <summary>
        /// Output is the trimmed text gathered in the container during the run. Only the last
        /// emitted object decides the result: a bool becomes Result, and a string sets Result to
        /// false and becomes Message. Any other type, or no output, leaves the result as newly
        /// constructed. For example, a script emitting 1 and then "Name required" yields Result
        /// false with that message.
        /// </summary>
        public obsaLin.ITSMPortal.Areas.EndUser.Models.ExternalValidationResult ExecuteValidationScript(String scriptText, Dictionary<string, object> variables)
        {
            _container.Remove(0, _container.Length);

            InitRunspace();

            runspace.Open();

            pipeline = runspace.CreatePipeline();

            pipeline.StateChanged += new EventHandler<PipelineStateEventArgs>(pipeline_StateChanged);

            foreach (string key in variables.Keys)
            {
                runspace.SessionStateProxy.SetVariable(key, variables[key]);
            }

            pipeline.Commands.AddScript(scriptText);

            Collection<PSObject> psresult = pipeline.Invoke();
            obsaLin.ITSMPortal.Areas.EndUser.Models.ExternalValidationResult result = new obsaLin.ITSMPortal.Areas.EndUser.Models.ExternalValidationResult();
            result.Output = _container.ToString();

            // Trim Result
            if (result.Output != null)
                result.Output = result.Output.Trim();


            var lastObject = psresult.LastOrDefault();
            // Earlier objects are ignored, so emitting "checking" and then $true gives Result
            // true.
            if (lastObject != null && lastObject.BaseObject is bool)
            {
                bool validationResult = (bool)lastObject.BaseObject;
                result.Result = validationResult;
            }
            else if (lastObject != null && lastObject.BaseObject is String)
            {
                result.Result = false;
                result.Message = (String)lastObject.BaseObject;
            }

            return result;
        }

        /// <summary>
        /// Returns the bare base object when the script emits exactly one item, otherwise the whole
        /// collection. Emitting 5 returns the int 5; emitting 5 and 6 returns a Collection of two
        /// PSObjects; emitting nothing returns an empty collection.
        /// </summary>
        public Object ExecuteDataScript(String scriptText, Dictionary<string, object> variables)
        {
            _container.Remove(0, _container.Length);

            InitRunspace();
            runspace.Open();

            pipeline = runspace.CreatePipeline();

            pipeline.StateChanged += new EventHandler<PipelineStateEventArgs>(pipeline_StateChanged);

            foreach (string key in variables.Keys)
            {
                runspace.SessionStateProxy.SetVariable(key, variables[key]);
            }

            pipeline.Commands.AddScript(scriptText);

            try
            {
                var psresult = pipeline.Invoke();

                if (psresult.Count == 1)
                {
                    return psresult[0].BaseObject;
                }
                else
                {
                    return psresult;
                }
            }
            catch (Exception ex)
            {
                // Wraps any invocation failure, keeping the original as the inner exception and
                // its message in the text.
                throw new Exception("Error occured during execution of the default value script: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Handles state changes for runspaces created per call. Completed, Failed and Stopped are
        /// treated alike as the end of the run.
        /// </summary>
        private void pipeline_StateChanged(object sender, PipelineStateEventArgs e)
        {
            if (this.PSPipilineStateChanged != null)
            {
                this.PSPipilineStateChanged.BeginInvoke(this, e, null, null);
            }

            switch (e.PipelineStateInfo.State)
            {
                case PipelineState.Completed:
                case PipelineState.Failed:
                case PipelineState.Stopped:
                    Runspace pipelineRunspace = ((Pipeline)sender).Runspace;
                    // $error must be read here, while the session state is still reachable,
                    // because the runspace is closed just below.
                    PSScriptCompletedEventArgs cEventArgs = new PSScriptCompletedEventArgs(pipelineRunspace.SessionStateProxy.GetVariable("error"), e);

                    if (pipelineRunspace != null)
                    {
                        pipelineRunspace.Close();
                        pipelineRunspace.Dispose();
                    }

                    if (this.PSScriptCompleted != null)
                    {
                        this.PSScriptCompleted(this, cEventArgs);
                    }
                    break;
            }
        }

        /// <summary>
        /// Same as pipeline_StateChanged, except that the runspace stays open, so later scripts run
        /// in it can still see the variables this one created.
        /// </summary>
        private void pipeline_keeprunspace_StateChanged(object sender, PipelineStateEventArgs e)
        {
            if (this.PSPipilineStateChanged != null)
            {
                this.PSPipilineStateChanged.BeginInvoke(this, e, null, null);
            }

            switch (e.PipelineStateInfo.State)
            {
                case PipelineState.Completed:
                case PipelineState.Failed:
                case PipelineState.Stopped:
                    Runspace pipelineRunspace = ((Pipeline)sender).Runspace;
                    PSScriptCompletedEventArgs cEventArgs = new PSScriptCompletedEventArgs(pipelineRunspace.SessionStateProxy.GetVariable("error"), e);


                    if (this.PSScriptCompleted != null)
                    {
                        this.PSScriptCompleted(this, cEventArgs);
                    }
                    break;
            }
        }


        /// <summary>
        /// Starts the script without waiting and returns the runspace. The end of the run is
        /// signalled only through PSScriptCompleted, by which time the runspace has been closed and
        /// disposed.
        /// </summary>
        public Runspace ExecuteScriptAsync(String scriptText, Dictionary<string, object> variables)
        {
            _container.Remove(0, _container.Length);

            InitRunspace();
            runspace.Open();

            pipeline = runspace.CreatePipeline();

            pipeline.StateChanged += new EventHandler<PipelineStateEventArgs>(pipeline_StateChanged);

            pipeline.Error.DataReady += new EventHandler(Error_DataReady);

            foreach (string key in variables.Keys)
            {
                runspace.SessionStateProxy.SetVariable(key, variables[key]);
            }

            pipeline.Commands.AddScript(scriptText);
            // out-default sends the formatted results to the host's user interface instead of
            // returning them to the caller.
            pipeline.Commands.Add("out-default");

            // No more inputs
            pipeline.Input.Close();

            // Input was closed just before this call; otherwise the async pipeline would keep
            // waiting for more input objects and would not complete.
            pipeline.InvokeAsync();

            return runspace;
        }

        /// <summary>Executes a script where the user has a runspace within a temporary session state
        /// that can keep created variables.</summary>
        public Runspace ExecuteScriptAsync(String scriptText, Dictionary<string, object> variables, Runspace runspace)
        {
            // With a null runspace, a new one is created and opened, and the caller should pass
            // that returned runspace back on later calls to keep its state. A non-null runspace is
            // used as it is and must already be open.
            if (runspace == null)
            {
                // create new runspace

                InitRunspace();
                runspace = this.runspace;
                this.runspace.Open();
            }
            
            // Clears errors left by earlier scripts in a reused runspace, so PSScriptCompleted
            // reports only this script's errors; a clean run after a failed one then reports none.
            scriptText = "$Error.Clear()\r\n" + scriptText;

            pipeline = runspace.CreatePipeline();

            // This handler leaves the runspace open, unlike the per-call overload's handler.
            pipeline.StateChanged += new EventHandler<PipelineStateEventArgs>(pipeline_keeprunspace_StateChanged);

            pipeline.Error.DataReady += new EventHandler(Error_DataReady);

            foreach (string key in variables.Keys)
            {
                runspace.SessionStateProxy.SetVariable(key, variables[key]);
            }

            pipeline.Commands.Clear();
            pipeline.Commands.AddScript(scriptText);
            pipeline.Commands.Add("out-default");

            // No more inputs
            pipeline.Input.Close();

            pipeline.InvokeAsync();

            return runspace;
        }

        /// <summary>
        /// Takes whatever error records are buffered right now, without blocking.
        /// </summary>
        void Error_DataReady(object sender, System.EventArgs e)
        {
            if (sender is PipelineReader<Object>)
            {
                var output = ((PipelineReader<Object>)sender).NonBlockingRead();
            }
        }

        public override CultureInfo CurrentCulture
        {
            get
            {
                return CultureInfo.CurrentCulture;
            }
        }

        public override CultureInfo CurrentUICulture
        {
            get
            {
                return CultureInfo.CurrentUICulture;
            }
        }

        /// <summary>
        /// A fixed value, so every instance of this host reports the same id.
        /// </summary>
        public override Guid InstanceId
        {
            get
            {
                return new Guid("824073EB-AAC7-4719-9671-3E994ED7D38B");
            }
        }

        public override string Name
        {
            get
            {
                return "obsaLin.PSHost";
            }
        }

        /// <summary>
        /// InitRunspace passes this host to the runspace, so host output from the scripts arrives
        /// at this interface.
        /// </summary>
        public override PSHostUserInterface UI
        {
            get
            {
                return this.ui;
            }
        }

        public override Version Version
        {
            get
            {
                // Reports the version of the assembly that contains this host.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public override void EnterNestedPrompt()
        {
            throw new NotImplementedException();
        }

        public override void ExitNestedPrompt()
        {
            throw new NotImplementedException();
        }

        public override void NotifyBeginApplication()
        {
            throw new NotImplementedException();
        }

        public override void NotifyEndApplication()
        {
            throw new NotImplementedException();
        }

        public override void SetShouldExit(int exitCode)
        {
            throw new NotImplementedException();
        }
    }
}
