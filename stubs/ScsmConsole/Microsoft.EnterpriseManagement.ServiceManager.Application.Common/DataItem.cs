// Stands in for the SCSM console data layer's bindable items (Microsoft.EnterpriseManagement.UI.DataModel): a new
// item is a property bag that starts with the console's own properties ($Id$, $IsNew$). Property names are matched
// without regard to case (the extension reads an offering's "Id" as "ID"). An item read from the SDK keeps the object
// (and the projection node with its component) it was read from, which a write updates.
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.UI.DataModel;

namespace Microsoft.EnterpriseManagement.UI.SdkDataAccess
{
    internal sealed class BindableDataItem : IDataItem
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal EnterpriseManagementObject Object;

        internal EnterpriseManagementObjectProjection Projection;

        /// <summary>The projection (or sub-projections merged in) whose components the item holds.</summary>
        internal readonly List<ITypeProjectionComponent> Components = new List<ITypeProjectionComponent>();

        /// <summary>Set once the item's instance was deleted.</summary>
        internal bool Deleted;

        public BindableDataItem()
        {
            properties["$Id$"] = Guid.NewGuid();
            properties["$IsNew$"] = true;
        }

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
}
