/*
 * Holds one object's properties as a dictionary from case-sensitive names to values. A value is
 * usually an EMObjectData wrapper or a nested EMObject. GetValue and GetEnumId read through dotted
 * paths that step into nested objects, and GetImageString builds on GetValue. Through
 * ICustomTypeDescriptor, data binding and TypeDescriptor see each key as a property, backed by
 * EMObjectPropertyDescriptor, next to the class's own public properties.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    public class EMObject : Dictionary<string, object>, ICustomTypeDescriptor
    {
        public static readonly List<string> SpecialProperties = new List<string>() {"RelationshipAccessRights"};

        /// <summary>
        /// The ordinal comparer makes keys case-sensitive: "Title" and "title" are different
        /// entries.
        /// </summary>
        public EMObject() : base(System.StringComparer.Ordinal)
        {
        }

        protected EMObject(IDictionary<string, object> dictionary) : base(dictionary)
        {
        }

        #region Properties
        /// <summary>
        /// Marker keys with dollar signs sit in the same dictionary as normal properties. The mere
        /// presence of $TypeProjection$ marks a type projection, whatever its value.
        /// </summary>
        public bool IsTypeProjection
        {
            get
            {
                return ContainsKey("$TypeProjection$");
            }
        }

        public bool IsNew
        {
            get
            {
                // True only when $IsNew$ exists, holds an EMObjectData and that wrapper's Value is
                // true. A missing key or another kind of value gives false. The cast throws if
                // Value is not a bool.
                return ContainsKey("$IsNew$") && this["$IsNew$"] is EMObjectData && ((bool) (this["$IsNew$"] as EMObjectData).Value);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Reads a property, stepping into nested EMObjects for each dot in the name. A null or
        /// empty name gives default(T). With raiseException false, any failure yields default(T);
        /// with true, it is rethrown wrapped with the property name.
        /// </summary>
        public T GetValue<T>(string propName, bool raiseException)
        {
            try
            {
                if (string.IsNullOrEmpty(propName)) return default(T);
                string[] props = propName.Split('.');
                if (props.Length > 1)
                {
                    EMObject tmpValue = this;
                    // Trace for "Owner.Name": Owner holds an EMObject, so the walk moves into it;
                    // Name holds EMObjectData with a string Value, which is returned. A missing
                    // segment ends with default(T). An EMObjectData met before the last segment
                    // returns its own Value at once.
                    for (int i = 0; i < props.Length; i++)
                    {
                        if (tmpValue.Keys.Contains(props[i]))
                        {
                            object value = tmpValue[props[i]];
                            if (value is EMObject)
                            {
                                tmpValue = (EMObject) value;
                            }
                            else if (value is EMObjectData)
                            {
                                // A Value of another type gives default(T) instead of a cast
                                // error, so GetValue<int> on a string value returns 0.
                                if ((value as EMObjectData).Value is T)
                                {
                                    return (T) ((value as EMObjectData).Value);
                                }
                                else
                                {
                                    return default(T);;
                                }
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
                    // Without dots the indexer is used, so a missing key throws and ends in the
                    // catch below. A plain value that is not EMObjectData is cast directly, and a
                    // wrong type throws there as well.
                    if (this[propName] is EMObjectData)
                    {
                        if ((this[propName] as EMObjectData).Value is T)
                        {
                            return (T) ((this[propName] as EMObjectData).Value);
                        }
                        else
                        {
                            return default(T);;
                        }
                    }
                    else
                    {
                        return (T) this[propName];
                    }
                }

                // Reached when a dotted walk ends on a nested object or a plain value instead of
                // EMObjectData.
                return default(T);
            }
            catch (System.Exception e)
            {
                if (raiseException)
                {
                    throw new System.Exception(string.Format("Unable to get property '{0}'", propName), e);
                }
                else
                {
                    return default(T);
                }
            }
        }

        public T GetValue<T>(string propName)
        {
            return this.GetValue<T>(propName, true);
        }

        public string GetImageString(string propName, string defaultValue)
        {
            // Errors are suppressed here, so a missing or non-string property falls back to
            // defaultValue just like an empty one.
            string value = this.GetValue<string>(propName, false);
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            // The stored value is taken to be base64 PNG data and is prefixed to form a data URI.
            return "data:image/png;base64," + value;
        }

        /// <summary>
        /// Walks dotted paths like GetValue but returns the EnumId of the EMObjectData found; any
        /// case without one gives Guid.Empty. Unlike GetValue, failures such as a missing
        /// single-segment key are always rethrown wrapped.
        /// </summary>
        public System.Guid GetEnumId(string propName)
        {
            try
            {
                if (string.IsNullOrEmpty(propName)) return System.Guid.Empty;
                string[] props = propName.Split('.');
                if (props.Length > 1)
                {
                    EMObject tmpValue = this;
                    for (int i = 0; i < props.Length; i++)
                    {
                        if (tmpValue.Keys.Contains(props[i]))
                        {
                            object value = tmpValue[props[i]];
                            if (value is EMObject)
                            {
                                tmpValue = (EMObject) value;
                            }
                            else if (value is EMObjectData)
                            {
                                if ((value as EMObjectData).EnumId.HasValue)
                                {
                                    return (value as EMObjectData).EnumId.Value;
                                }
                            }
                        }
                        else
                        {
                            return System.Guid.Empty;
                        }
                    }
                }
                else
                {
                    if (this[propName] is EMObjectData)
                    {
                        if ((this[propName] as EMObjectData).EnumId.HasValue)
                        {
                            return (this[propName] as EMObjectData).EnumId.Value;
                        }
                    }
                }

                return System.Guid.Empty;
            }
            catch (System.Exception e)
            {
                throw new System.Exception(string.Format("Unable to get enum id for property '{0}'", propName), e);
            }
        }
        #endregion

        #region TypeProperties

        #region ICustomTypeDescriptor Members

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

        public object GetEditor(System.Type editorBaseType)
        {
            return null;
        }

        public EventDescriptorCollection GetEvents()
        {
            return new EventDescriptorCollection(null);
        }

        public EventDescriptorCollection GetEvents(System.Attribute[] attributes)
        {
            return new EventDescriptorCollection(null);
        }

        public PropertyDescriptorCollection GetProperties()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Dictionary keys come first, then the class's own properties. The Type overload of
        /// TypeDescriptor.GetProperties is used because asking with this instance would call back
        /// into this method.
        /// </summary>
        public PropertyDescriptorCollection GetProperties(System.Attribute[] attributes)
        {
            List<PropertyDescriptor> properties = new List<PropertyDescriptor>();
            foreach (var key in this.Keys)
            {
                properties.Add(new EMObjectPropertyDescriptor(key));
            }

            PropertyDescriptorCollection baseProps = TypeDescriptor.GetProperties(this.GetType(), attributes);
            foreach (PropertyDescriptor pd in baseProps)
            {
                properties.Add(pd);
            }

            return new PropertyDescriptorCollection(properties.ToArray());
        }

        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            throw new System.NotImplementedException();
        }
        #endregion
        #endregion
    }
}
