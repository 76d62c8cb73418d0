// Stands in for the SCSM console data layer's bindable items (Microsoft.EnterpriseManagement.UI.DataModel): a new
// item is a property bag that starts with the console's own properties ($Id$, $IsNew$).
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.UI.DataModel;

namespace Microsoft.EnterpriseManagement.UI.SdkDataAccess
{
    internal sealed class BindableDataItem : IDataItem
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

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
