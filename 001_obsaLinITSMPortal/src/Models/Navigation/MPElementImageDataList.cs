/*
 * Records, for one view or folder, the IDs of its images and the element LastModified time at
 * which they were cached, which CheckAndGetList compares.
 */
using System;
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Models.Navigation
{
    [Serializable]
    public class MPElementImageDataList
    {
        public DateTime CachedLastModified { get => this.lastModified; set => this.lastModified = value;}
        public List<Guid> ImageIds { get => this.imageIds; }

        private DateTime lastModified;
        private List<Guid> imageIds = new List<Guid>();
    }
}
