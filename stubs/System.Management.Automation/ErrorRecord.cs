// Stands in for System.Management.Automation.ErrorRecord, ErrorCategoryInfo, InvocationInfo,
// RuntimeException and PropertyNotFoundException (PowerShell): the entries of $error that pwsh reports
// at the end of a pipeline, and the error the portal raises for a property it cannot find.
namespace System.Management.Automation
{
    public class RuntimeException : SystemException
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class PropertyNotFoundException : RuntimeException
    {
        public PropertyNotFoundException(string message) : base(message)
        {
        }
    }

    public class InvocationInfo
    {
        internal InvocationInfo(int scriptLineNumber, int offsetInLine, string line)
        {
            ScriptLineNumber = scriptLineNumber;
            OffsetInLine = offsetInLine;
            Line = line;
        }

        public int ScriptLineNumber { get; }

        public int OffsetInLine { get; }

        public string Line { get; }
    }

    public class ErrorCategoryInfo
    {
        private readonly string text;

        internal ErrorCategoryInfo(string text)
        {
            this.text = text;
        }

        /// <summary>
        /// Returns the text passed to the constructor unchanged, whereas PowerShell's
        /// ErrorCategoryInfo.ToString builds its text from the category, activity, target and
        /// reason.
        /// </summary>
        public override string ToString()
        {
            return text;
        }
    }

    public class ErrorRecord
    {
        internal ErrorRecord(Exception exception, InvocationInfo invocationInfo, ErrorCategoryInfo categoryInfo, string fullyQualifiedErrorId)
        {
            Exception = exception;
            InvocationInfo = invocationInfo;
            CategoryInfo = categoryInfo;
            FullyQualifiedErrorId = fullyQualifiedErrorId;
        }

        public Exception Exception { get; }

        public InvocationInfo InvocationInfo { get; }

        public ErrorCategoryInfo CategoryInfo { get; }

        public string FullyQualifiedErrorId { get; }

        public override string ToString()
        {
            return Exception.Message;
        }
    }
}
