/*
 * Stores an entity's properties in a string-keyed dictionary whose values are EMObjectData
 * wrappers, nested EMObjects or plain objects. GetValue and GetEnumId walk dotted paths such as
 * "Owner.DisplayName" through nested EMObjects until they reach an EMObjectData. The
 * ICustomTypeDescriptor members make data binding see every key as a property, and each key is
 * served by an EMObjectPropertyDescriptor that reads, writes and removes the entry under that
 * name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace obsaLin.ITSMPortal.Shared.EMO
{
  public class EMObject : Dictionary<string, object>, ICustomTypeDescriptor
  {
    /// <summary>
    /// Static and mutable: a name added by any caller is seen process-wide.
    /// </summary>
    public static readonly List<string> SpecialProperties = new List<string>(
      new [] {
        "RelationshipAccessRights"
    });

    /// <summary>
    /// Keys are compared ordinally, so "Title" and "title" are two different keys.
    /// </summary>
    public EMObject()
      : base(StringComparer.Ordinal)
    {
    }

    /// <summary>
    /// Copies the entries of the given dictionary into this one.
    /// </summary>
    protected EMObject(IDictionary<string, object> dictionary)
      : base(dictionary)
    {
    }

    public bool IsTypeProjection
    {
      get
      {
        // Only the presence of the marker key matters, not its value.
        return ContainsKey("$TypeProjection$");
      }
    }

    public bool IsNew
    {
      get
      {
        // True only when the key exists, holds an EMObjectData, and that wrapper's Value casts to
        // bool true; the cast needs Value to be a bool.
        return this.ContainsKey("$IsNew$") && this["$IsNew$"] is EMObjectData && (bool)(this["$IsNew$"] as EMObjectData).Value == true;
      }
    }

    /// <summary>
    /// An empty name returns default(T); with raiseException false, every failure also returns
    /// default(T) instead of throwing.
    /// </summary>
    public T GetValue<T>(string propName, bool raiseException)
    {
      try
      {
        if (String.IsNullOrEmpty(propName))
        {
          return default(T);
        }

        // For "Owner.DisplayName": "Owner" must map to an EMObject, which becomes o, then
        // "DisplayName" must map to an EMObjectData whose Value is returned. A part whose value is
        // neither kind leaves o unchanged for the next part.
        var parts = propName.Split('.');
        if (parts.Length > 1)
        {
          EMObject o = this;
          for (int i = 0; i < parts.Length; i++)
          {
            if (o.Keys.Contains(parts[i]))
            {
              object oo = o[parts[i]];

              if (oo is EMObject)
              {
                o = (EMObject)oo;
              }
              else if (oo is EMObjectData)
              {
                // No conversion is attempted: an int 5 requested as string yields null.
                if ((oo as EMObjectData).Value is T)
                  return (T)(oo as EMObjectData).Value;
                return default(T);
              }
            }
            else
            {
              return default(T);
            }
          }
        }
        else
        {
          // A missing single key throws KeyNotFoundException, which the catch wraps or swallows. A
          // plain value is cast directly and throws if it is not a T.
          if (this[propName] is EMObjectData)
          {
            if ((this[propName] as EMObjectData).Value is T)
              return (T)(this[propName] as EMObjectData).Value;
            return default(T);
          }
          return (T)this[propName];
        }
        // Reached when a dotted path ends on an EMObject without meeting an EMObjectData.
        return default(T);
      }
      catch (Exception ex)
      {
        if (raiseException)
        {
          throw new Exception(String.Format("Unable to get property '{0}'", propName), ex);
        }
        return default(T);
      }
    }

    public T GetValue<T>(string propName)
    {
      return this.GetValue<T>(propName, true);
    }

    /// <summary>
    /// Never throws; a stored "abc" becomes "data:image/png;base64,abc", and a missing or empty
    /// value yields defaultValue.
    /// </summary>
    public string GetImageString(string propName, string defaultValue)
    {
      var a = GetValue<string>(propName, false);
      if (String.IsNullOrEmpty(a))
      {
        return defaultValue;
      }
      return "data:image/png;base64," + a;
    }

    /// <summary>
    /// Walks the path like GetValue, but an EMObjectData without an EnumId does not end the walk.
    /// Failures are always wrapped and rethrown.
    /// </summary>
    public Guid GetEnumId(string propName)
    {
      try
      {
        if (String.IsNullOrEmpty(propName))
        {
          return Guid.Empty;
        }

        var parts = propName.Split('.');
        if (parts.Length > 1)
        {
          EMObject o = this;
          for (int i = 0; i < parts.Length; i++)
          {
            if (o.Keys.Contains(parts[i]))
            {
              object oo = o[parts[i]];
              if (oo is EMObject)
              {
                o = (EMObject)oo;
              }
              else if (oo is EMObjectData)
              {
                if ((oo as EMObjectData).EnumId.HasValue)
                  return (oo as EMObjectData).EnumId.Value;
              }
            }
            else
            {
              return Guid.Empty;
            }
          }
        }
        else
        {
          if (this[propName] is EMObjectData)
          {
            if ((this[propName] as EMObjectData).EnumId.HasValue)
              return (this[propName] as EMObjectData).EnumId.Value;
          }
        }
        return Guid.Empty;
      }
      catch (Exception ex)
      {
        throw new Exception(String.Format("Unable to get enum id for property '{0}'", propName), ex);
      }
    }

    #region ICustomTypeDescriptor

    /// <summary>
    /// The descriptor members other than properties and owner return null or empty collections.
    /// </summary>
    public AttributeCollection GetAttributes()
    {
      return null;
    }

    public string GetClassName()
    {
      return null;
    }

    public string GetComponentName()
    {
      return null;
    }

    public TypeConverter GetConverter()
    {
      return null;
    }

    public EventDescriptor GetDefaultEvent()
    {
      return null;
    }

    public PropertyDescriptor GetDefaultProperty()
    {
      return null;
    }

    public object GetEditor(Type editorBaseType)
    {
      return null;
    }

    public EventDescriptorCollection GetEvents()
    {
      return new EventDescriptorCollection(null);
    }

    public EventDescriptorCollection GetEvents(Attribute[] attributes)
    {
      return new EventDescriptorCollection(null);
    }

    public PropertyDescriptorCollection GetProperties()
    {
      return GetProperties(null);
    }

    /// <summary>
    /// Dictionary keys come first, then the CLR properties of the runtime type, such as IsNew. The
    /// attributes filter applies only to the CLR properties.
    /// </summary>
    public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
    {
      List<PropertyDescriptor> properties = new List<PropertyDescriptor>();
      foreach (string item in this.Keys)
      {
        properties.Add(new EMObjectPropertyDescriptor(item));
      }
      foreach (PropertyDescriptor item in TypeDescriptor.GetProperties(this.GetType(), attributes))
      {
        properties.Add(item);
      }
      return new PropertyDescriptorCollection(properties.ToArray());
    }

    /// <summary>
    /// Both dictionary keys and CLR properties resolve against this instance.
    /// </summary>
    public object GetPropertyOwner(PropertyDescriptor pd)
    {
      return this;
    }

    #endregion
  }

  /// <summary>
  /// Exposes one dictionary key as an untyped, writable property of an EMObject.
  /// </summary>
  public class EMObjectPropertyDescriptor : PropertyDescriptor
  {
    public EMObjectPropertyDescriptor(string propName)
      : base(propName, null)
    {
    }

    public override bool CanResetValue(object component)
    {
      return true;
    }

    public override Type ComponentType
    {
      get { return typeof (EMObject); }
    }

    public override object GetValue(object component)
    {
      // A missing key reads as null instead of throwing.
      if (((EMObject) component).ContainsKey(this.Name))
      {
        return ((EMObject) component)[this.Name];
      }
      else
      {
        return null;
      }
    }

    public override bool IsReadOnly
    {
      get { return false; }
    }

    public override Type PropertyType
    {
      get { return typeof (object); }
    }

    /// <summary>
    /// Removing the key also drops it from later GetProperties results.
    /// </summary>
    public override void ResetValue(object component)
    {
      EMObject o = (EMObject) component;
      if (o.ContainsKey(this.Name))
      {
        o.Remove(this.Name);
      }
    }

    /// <summary>
    /// Adds the key if it is absent and otherwise overwrites it.
    /// </summary>
    public override void SetValue(object component, object value)
    {
      EMObject o = (EMObject) component;
      if (o.ContainsKey(this.Name))
      {
        o[this.Name] = value;
      }
      else
      {
        o.Add(this.Name, value);
      }
    }

    /// <summary>
    /// Reports every key as worth serializing.
    /// </summary>
    public override bool ShouldSerializeValue(object component)
    {
      return true;
    }
  }
}
