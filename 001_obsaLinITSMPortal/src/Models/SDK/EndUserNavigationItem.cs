/*
 * Tree of navigation entries: each item wraps a management pack element and holds its child items,
 * and the model holds the top-level list.
 */
using Microsoft.EnterpriseManagement.Configuration;
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Models.SDK
{
    public class EndUserNavigationItem
    {
        public ManagementPackElement Item { get; set; }

        public List<EndUserNavigationItem> Children { get; set; }

    }

    public class EndUserNavigationModel
    {
        public List<EndUserNavigationItem> NavigationItems { get; set; }
    }
}
