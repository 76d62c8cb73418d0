/*
 * Data holder pairing a KbId with an integer Rating and comment text.
 */
using System;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class KBRatingDataModel
    {
        public Guid KbId { get; set; }
        public int Rating { get; set; }
        public String CommentText { get; set; }
    }
}
