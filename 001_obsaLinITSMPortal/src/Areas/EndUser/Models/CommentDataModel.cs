/*
 * Carries a comment posted on an object: the target object id, the text, and attached files, each
 * with a name and file id.
 */
using System;
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models {
    public class CommentDataModel {
        public Guid objectId { get; set; }
        public String commentText { get; set; }
        public List<CommentDataModel.FileData> fileList { get; set; }

        public class FileData {
            public String name { get; set; }
            public Guid fileId { get; set; }
        }
    }
}
