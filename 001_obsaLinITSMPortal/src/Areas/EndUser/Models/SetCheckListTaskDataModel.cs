/*
 * Adds an isCompleted flag to the comment data model's fields.
 */
namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class SetCheckListTaskDataModel : CommentDataModel
    {
        public bool isCompleted { get; set; }
    }
}
