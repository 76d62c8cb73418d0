/*
 * Carries a parent node Id together with a list of child node configurations for a tree view
 * request.
 */
using System;
using System.Collections.Generic;
using obsaLin.ITSMPortal.Models.SDK;

namespace obsaLin.ITSMPortal.Models.SDK.TreeView
{
    public class TreeViewChildRequestModel
    {
        /// <summary>
        /// Id of parent node
        /// </summary>
        public Guid Id { get; set; }
        public List<TreeViewNodeConfiguration> ChildNodes { get; set; }
    }
}
