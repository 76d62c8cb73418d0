// Stands in for System.Management.Automation.PSObject (PowerShell): one output object of a pipeline.
// Here BaseObject is the value pwsh sent back as JSON (see PwshProcess.ToValue).
namespace System.Management.Automation
{
    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; }

        public override string ToString()
        {
            return BaseObject?.ToString() ?? "";
        }
    }
}
