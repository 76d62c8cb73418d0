// Stands in for the SCSM console framework's navigation model (Microsoft.EnterpriseManagement.ConsoleFramework): the
// nodes the console hands to tasks and the lookup of the views it has open. No console runs here, so no view is
// open and no navigation is pending.
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.UI.DataModel;

namespace Microsoft.EnterpriseManagement.ConsoleFramework
{
    public enum ConsoleJobExceptionSeverity
    {
        Error
    }

    public enum FindViewCriteria
    {
        ClosestToFocus,
        DescendantsOrSelf,
        MatchAnyCriteria,
        Primary
    }

    public static class NavigationModel
    {
        public static void EndExecute(IAsyncResult result)
        {
        }

        /// <summary>The open view at <paramref name="location"/>; null, as no view is open here.</summary>
        public static object FindView(object startingPoint, Uri location, FindViewCriteria criteria)
        {
            return null;
        }
    }

    /// <summary>
    /// A node of the console's navigation tree; as a data item it carries the properties of what it shows (names matched
    /// without regard to case, as the console's data items).
    /// </summary>
    public class NavigationModelNodeBase : IDataItem
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Uri Location { get; set; }

        public object this[string propertyName]
        {
            get
            {
                object value;
                return properties.TryGetValue(propertyName, out value) ? value : null;
            }
            set
            {
                properties[propertyName] = value;
            }
        }

        public bool HasProperty(string propertyName)
        {
            return properties.ContainsKey(propertyName);
        }
    }

    public class NavigationModelNode : NavigationModelNodeBase
    {
    }

    public class NavigationModelNodeTask : NavigationModelNodeBase
    {
    }

    public class ObjectNavigationModelNodeBase : NavigationModelNodeBase
    {
        public Dictionary<string, object> NodeContext { get; } = new Dictionary<string, object>();
    }
}
