// Stands in for the SCSM console data layer's link to the SDK (Microsoft.EnterpriseManagement.UI.SdkDataAccess): the
// console reads instances and projections of the management group it is connected to into data items, and writes
// data items back. Here that group is the SCSM stand-in's (FrameworkServices' session). An item carries $Id$,
// $IsNew$, $Class$, $LastModified$, each property of its class by name (an enumeration as an item with Id, Name and
// DisplayName) and, for a projection, each component by its alias (one item where the endpoint takes one, else a list).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.ConsoleFramework;
using Microsoft.EnterpriseManagement.UI.Core.Connection;
using Microsoft.EnterpriseManagement.UI.DataModel;

namespace Microsoft.EnterpriseManagement.UI.SdkDataAccess
{
    internal static class SdkItems
    {
        /// <summary>The management group of the console's session.</summary>
        public static EnterpriseManagementGroup Group => FrameworkServices.GetService<IManagementGroupSession>().ManagementGroup;

        public static IDataItem Item(EnterpriseManagementObject obj)
        {
            BindableDataItem item = new BindableDataItem { Object = obj };
            Fill(item);
            return item;
        }

        /// <summary>The projection's root object with the objects of each component (component: the projection or a component of it).</summary>
        public static IDataItem Item(EnterpriseManagementObjectProjection projection, ITypeProjectionComponent component)
        {
            BindableDataItem item = new BindableDataItem { Object = projection.Object, Projection = projection };
            Fill(item);
            Merge(item, component, projection);
            return item;
        }

        /// <summary>
        /// Adds the components of a projection that the item does not hold yet, with the objects that hang on them in
        /// source (a projection of the item's object); they hang on the item's projection from then on.
        /// </summary>
        public static void Merge(BindableDataItem item, ITypeProjectionComponent component, EnterpriseManagementObjectProjection source)
        {
            item.Projection = item.Projection ?? new EnterpriseManagementObjectProjection(item.Object);
            item.Components.Add(component);
            foreach (KeyValuePair<ManagementPackRelationshipEndpoint, ITypeProjectionComponent> child in component)
            {
                if (item.HasProperty(child.Value.Alias))
                {
                    continue;
                }

                List<IDataItem> children = source[child.Key]
                    .Select(c => Item(source == item.Projection ? (EnterpriseManagementObjectProjection)c : (EnterpriseManagementObjectProjection)item.Projection.Add(c.Object, child.Key), child.Value))
                    .ToList();
                item[child.Value.Alias] = child.Key.MaxCardinality == 1 ? (object)children.FirstOrDefault() : children;
            }
        }

        public static IDataItem Item(ManagementPackClass cls)
        {
            return cls == null ? null : new BindableDataItem
            {
                ["$Id$"] = cls.Id, ["$IsNew$"] = false, ["Id"] = cls.Id, ["Name"] = cls.Name, ["DisplayName"] = cls.DisplayName,
                ["Base"] = cls.Base == null ? null : Item(cls.Base.GetElement()),
            };
        }

        public static IDataItem Item(ManagementPackEnumeration enumeration)
        {
            return new BindableDataItem { ["$Id$"] = enumeration.Id, ["$IsNew$"] = false, ["Id"] = enumeration.Id, ["Name"] = enumeration.Name, ["DisplayName"] = enumeration.DisplayName };
        }

        static void Fill(BindableDataItem item)
        {
            EnterpriseManagementObject obj = item.Object;
            item["$Id$"] = obj.Id;
            item["$IsNew$"] = obj.IsNew;
            item["$Class$"] = Item(obj.GetMostDerivedClasses().First());
            item["$LastModified$"] = obj.LastModified;
            foreach (ManagementPackProperty property in obj.GetProperties())
            {
                object value = obj[property].Value;
                item[property.Name] = value is ManagementPackEnumeration enumeration ? Item(enumeration) : value;
            }
        }

        /// <summary>Writes the item (with the objects its components hold) over the stored instance, or adds it when new.</summary>
        public static void Write(IDataItem item)
        {
            BindableDataItem bindable = (BindableDataItem)item;
            Assign(bindable);
            if (bindable.Projection != null)
            {
                bindable.Projection.Overwrite();
            }
            else
            {
                bindable.Object.Overwrite();
            }

            Saved(bindable);
        }

        /// <summary>Deletes the item's instance (and the relationship instances it takes part in).</summary>
        public static void Delete(IDataItem item)
        {
            BindableDataItem bindable = (BindableDataItem)item;
            IncrementalDiscoveryData removal = new IncrementalDiscoveryData();
            removal.Remove(bindable.Object);
            removal.Commit(Group);
            bindable.Deleted = true;
        }

        /// <summary>Sets the item's property values on its object and hangs the items of its components on its projection.</summary>
        static void Assign(BindableDataItem item)
        {
            foreach (ManagementPackProperty property in item.Object.GetProperties().Where(p => item.HasProperty(p.Name)))
            {
                object value = item[property.Name];
                item.Object[property].Value = value is IDataItem enumeration ? Group.EntityTypes.GetEnumeration((Guid)enumeration["Id"]) : value;
            }

            if (item.Projection == null)
            {
                return;
            }

            foreach (KeyValuePair<ManagementPackRelationshipEndpoint, ITypeProjectionComponent> child in item.Components.SelectMany(c => c))
            {
                if (!item.HasProperty(child.Value.Alias))
                {
                    continue;
                }

                object value = item[child.Value.Alias];
                List<BindableDataItem> wanted = (value as IEnumerable<IDataItem> ?? (value is IDataItem one ? new[] { one } : new IDataItem[0])).Cast<BindableDataItem>().ToList();
                foreach (IComposableProjection hanging in item.Projection[child.Key].Where(c => !wanted.Any(w => w.Object.Id == c.Object.Id)))
                {
                    hanging.Remove();
                }

                foreach (BindableDataItem childItem in wanted)
                {
                    Assign(childItem);
                    item.Projection.Add(childItem.Object, child.Key);
                }
            }
        }

        static void Saved(BindableDataItem item)
        {
            item["$Id$"] = item.Object.Id;
            item["$IsNew$"] = false;
            item["$LastModified$"] = item.Object.LastModified;
        }
    }
}
