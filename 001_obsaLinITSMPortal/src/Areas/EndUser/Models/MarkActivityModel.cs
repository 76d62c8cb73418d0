/*
 * Data holder carrying an object's Guid, a Boolean mark flag and comment text.
 */
using System;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class MarkActivityModel
    {
        public String CommentText { get; set; }

        public Guid ObjectId { get; set; }
        public Boolean IsMark { get; set; }
    }
}
