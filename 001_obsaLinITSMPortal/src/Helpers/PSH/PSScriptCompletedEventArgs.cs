/*
 * Turns the $error contents of a finished pipeline into a list of exceptions for PSScriptCompleted
 * subscribers, and marks the state as Failed when that list has any source records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Web;

namespace obsaLin.ITSMPortal.Helpers.PSH
{
    public class PSScriptCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Set to Failed only when the error object is a non-empty ArrayList. Otherwise it keeps
        /// the enum default, NotStarted.
        /// </summary>
        public PipelineState State { get; set; }

        private IList<Exception> exceptions = new List<Exception>();

        public IList<Exception> Exceptions
        {
            get { return exceptions; }
        }

        /// <summary>
        /// Only an ArrayList error object is read, so null or any other type gives an empty
        /// Exceptions list. Items that are not ErrorRecord are skipped.
        /// </summary>
        public PSScriptCompletedEventArgs(object errorObject, PipelineStateEventArgs pipelineState)
        {
            if (errorObject != null)
            {
                ArrayList errorRecordsArray = errorObject as ArrayList;
                if (errorRecordsArray != null)
                {
                    if (errorRecordsArray.Count > 0)
                    {
                        State = PipelineState.Failed;
                        foreach (ErrorRecord error in errorRecordsArray.ToArray().Where(i => i is ErrorRecord))
                        {
                            StringBuilder errorText = new StringBuilder();
                            // A RuntimeException is wrapped in a new exception whose message lists
                            // the error text, the script position, the category and the error id,
                            // keeping the original as the inner exception. Any other exception is
                            // added as it is.
                            if (error.Exception is RuntimeException)
                            {
                                errorText.AppendFormat("Error occurred\t: {0}\r\n", error.Exception.Message);
                                // Script position is included only when InvocationInfo is present.
                                if (error.InvocationInfo != null)
                                    errorText.AppendFormat("At line\t: {0} char:{1} ({2})\r\n", error.InvocationInfo.ScriptLineNumber, error.InvocationInfo.OffsetInLine, error.InvocationInfo.Line);
                                errorText.AppendFormat("\t+ CategoryInfo\t: {0}\r\n", error.CategoryInfo);
                                errorText.AppendFormat("\t+ FullyQualifiedErrorId\t: {0}\r\n", error.FullyQualifiedErrorId);

                                this.exceptions.Add(new Exception(errorText.ToString(), error.Exception));
                            }
                            else
                            {
                                this.exceptions.Add(error.Exception);
                            }
                        }
                    }
                }
            }
        }
    }
}
