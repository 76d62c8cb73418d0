/*
 * Gathers what a PowerShell script writes when no console is attached. Each Write call goes
 * through WriteMessage, which appends the text to the caller's StringBuilder and then raises
 * PSWrite with a message kind; the line variants add Environment.NewLine first. Progress records
 * skip the buffer and go only to PSProgress, while the reading and prompting calls throw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using System.Text;

namespace obsaLin.ITSMPortal.Helpers.PSH
{
    /// <summary>
    /// UI for a host with no console: what a script writes is appended to the container and raised
    /// through PSWrite, progress through PSProgress; calls that need a user to answer throw.
    /// </summary>
    public class PSSCSMHostUserInterface : PSHostUserInterface
    {
        /// <summary>
        /// Raised once per write, after the text is already in the container, with that text
        /// (newline included) and its kind; having no subscribers is allowed.
        /// </summary>
        public event PSWriteEventHandler PSWrite;
        public event PSProgressEventHandler PSProgress;

        /// <summary>
        /// This is the caller's own builder, not a copy, so the caller sees each write as it is
        /// made; nothing here clears it.
        /// </summary>
        private StringBuilder container;

        private PSSCSMHostRawUserInterface rawUI = new PSSCSMHostRawUserInterface();

        public PSSCSMHostUserInterface(StringBuilder container)
        {
            this.container = container;
        }

        public override PSHostRawUserInterface RawUI
        {
            get
            {
                return this.rawUI;
            }
        }

        /// <summary>
        /// Append comes before the event, so a handler that reads the container already finds this
        /// message. With no handler, the text is only stored.
        /// </summary>
        private void WriteMessage(string message, MessageKindEnum messageKind)
        {
            this.container.Append(message);

            if (this.PSWrite != null)
            {
                this.PSWrite(this, new PSWriteEventArgs(message, messageKind));
            }
        }

        public override void Write(string value)
        {
            this.WriteMessage(value, MessageKindEnum.Normal);
        }

        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            this.WriteMessage(value, MessageKindEnum.Normal);
        }

        /// <summary>
        /// Environment.NewLine is "\r\n" on Windows and "\n" on Mono under Linux, so the buffer's
        /// line endings follow the host.
        /// </summary>
        public override void WriteLine(string value)
        {
            this.WriteMessage(value + Environment.NewLine, MessageKindEnum.Normal);
        }

        public override void WriteErrorLine(string value)
        {
            this.WriteMessage(value + Environment.NewLine, MessageKindEnum.Error);
        }

        public override void WriteDebugLine(string message)
        {
            this.WriteMessage(message + Environment.NewLine, MessageKindEnum.Debug);
        }

        public override void WriteVerboseLine(string message)
        {
            this.WriteMessage(message + Environment.NewLine, MessageKindEnum.Verbose);
        }

        public override void WriteWarningLine(string message)
        {
            this.WriteMessage(message + Environment.NewLine, MessageKindEnum.Warning);
        }

        /// <summary>
        /// Progress never reaches the container and sourceId is dropped; with no PSProgress
        /// subscriber the record is lost.
        /// </summary>
        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
            if (this.PSProgress != null)
            {
                this.PSProgress(this, new PSProgressEventArgs(record));
            }
        }

        /// <summary>
        /// Throws, as every prompt method below does, so a script that asks for input stops with an
        /// error rather than waiting for an answer.
        /// </summary>
        public override string ReadLine()
        {
            throw new NotImplementedException();
        }

        public override SecureString ReadLineAsSecureString()
        {
            throw new NotImplementedException();
        }

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            throw new NotImplementedException();
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            throw new NotImplementedException();
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            throw new NotImplementedException();
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            throw new NotImplementedException();
        }
    }
}
