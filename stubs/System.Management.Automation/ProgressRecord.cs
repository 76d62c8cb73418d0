// Stands in for System.Management.Automation.ProgressRecord (PowerShell): what PSHostUserInterface.WriteProgress is
// handed. Nothing here reads or writes progress.
namespace System.Management.Automation
{
    public class ProgressRecord
    {
    }
}
