// Stands in for System.Management.Automation.Host.PSHost, PSHostUserInterface and PSHostRawUserInterface
// (PowerShell): the host the portal hands to its runspace (PSSCSMHost) and the UI the pipeline writes to.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security;

namespace System.Management.Automation.Host
{
    /// <summary>
    /// PowerShell's PSHost also has virtual members such as PrivateData and DebuggerEnabled, which
    /// this stub leaves out.
    /// </summary>
    public abstract class PSHost
    {
        public abstract string Name { get; }

        public abstract Version Version { get; }

        public abstract Guid InstanceId { get; }

        public abstract PSHostUserInterface UI { get; }

        public abstract CultureInfo CurrentCulture { get; }

        public abstract CultureInfo CurrentUICulture { get; }

        public abstract void SetShouldExit(int exitCode);

        public abstract void EnterNestedPrompt();

        public abstract void ExitNestedPrompt();

        public abstract void NotifyBeginApplication();

        public abstract void NotifyEndApplication();
    }

    /// <summary>
    /// PowerShell's PSHostUserInterface also has a virtual WriteInformation, which this stub leaves
    /// out.
    /// </summary>
    public abstract class PSHostUserInterface
    {
        public abstract PSHostRawUserInterface RawUI { get; }

        public abstract string ReadLine();

        public abstract SecureString ReadLineAsSecureString();

        public abstract void Write(string value);

        public abstract void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value);

        public virtual void WriteLine()
        {
            WriteLine("");
        }

        public abstract void WriteLine(string value);

        public virtual void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            Write(foregroundColor, backgroundColor, value);
            WriteLine();
        }

        public abstract void WriteErrorLine(string value);

        public abstract void WriteDebugLine(string message);

        public abstract void WriteProgress(long sourceId, ProgressRecord record);

        public abstract void WriteVerboseLine(string message);

        public abstract void WriteWarningLine(string message);

        public abstract Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions);

        public abstract PSCredential PromptForCredential(string caption, string message, string userName, string targetName);

        public abstract PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options);

        public abstract int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice);
    }

    public abstract class PSHostRawUserInterface
    {
        public abstract ConsoleColor ForegroundColor { get; set; }

        public abstract ConsoleColor BackgroundColor { get; set; }

        public abstract Coordinates CursorPosition { get; set; }

        public abstract Coordinates WindowPosition { get; set; }

        public abstract int CursorSize { get; set; }

        public abstract Size BufferSize { get; set; }

        public abstract Size WindowSize { get; set; }

        public abstract Size MaxWindowSize { get; }

        public abstract Size MaxPhysicalWindowSize { get; }

        public abstract bool KeyAvailable { get; }

        public abstract string WindowTitle { get; set; }

        public abstract KeyInfo ReadKey(ReadKeyOptions options);

        public abstract void FlushInputBuffer();

        public abstract void SetBufferContents(Coordinates origin, BufferCell[,] contents);

        public abstract void SetBufferContents(Rectangle rectangle, BufferCell fill);

        public abstract BufferCell[,] GetBufferContents(Rectangle rectangle);

        public abstract void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill);
    }
}
