/*
 * Two sort directions, each tagged with a Description attribute that repeats its name.
 */
using System.ComponentModel;

using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace obsaLin.ITSMPortal.Models.SDK.TreeView
{
    public enum SortDirectionEnum
    {
        [Description("Ascending")]
        Ascending,
        [Description("Descending")]
        Descending
    }
}
