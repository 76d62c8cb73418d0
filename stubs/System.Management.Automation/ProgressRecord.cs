// Stands in for System.Management.Automation.ProgressRecord and ProgressRecordType (PowerShell): what a
// script's Write-Progress hands to PSHostUserInterface.WriteProgress.
namespace System.Management.Automation
{
    public enum ProgressRecordType
    {
        Processing,
        Completed
    }

    public class ProgressRecord
    {
        public ProgressRecord(int activityId, string activity, string statusDescription)
        {
            ActivityId = activityId;
            Activity = activity;
            StatusDescription = statusDescription;
        }

        public int ActivityId { get; }

        public int ParentActivityId { get; set; } = -1;

        public string Activity { get; set; }

        public string StatusDescription { get; set; }

        public string CurrentOperation { get; set; }

        public int PercentComplete { get; set; } = -1;

        public int SecondsRemaining { get; set; } = -1;

        public ProgressRecordType RecordType { get; set; }

        public override string ToString()
        {
            return string.Format("parent = {0} id = {1} act = {2} stat = {3} cur = {4} pct = {5} sec = {6} type = {7}",
                ParentActivityId, ActivityId, Activity, StatusDescription, CurrentOperation, PercentComplete, SecondsRemaining, RecordType);
        }
    }
}
