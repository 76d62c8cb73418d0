/*
 * Holds one cached image as Base64 text with the IDs of its categories; the category list starts
 * empty and is filled in place.
 */
using System;
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Models.Navigation
{
    public class MPElementImageData
    {
        public List<Guid> Categories { get => this.categories; }
        public string Base64Data { get => this.base64Data; set => this.base64Data = value; }

        private string base64Data;
        private List<Guid> categories = new List<Guid>();
    }
}
