/*
 * Exposes one EMObject key as a property of type object to TypeDescriptor and data binding;
 * EMObject.GetProperties creates one per key. Reads return null for a missing key, writes add or
 * replace the key, and a reset removes it.
 */
using System;
using System.ComponentModel;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    public class EMObjectPropertyDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// The name passed to the base becomes Name, the key used by every accessor below.
        /// </summary>
        public EMObjectPropertyDescriptor(string propName)
            : base(propName, null)
        {
        }

        public override Type ComponentType
        {
            get
            {
                return typeof(EMObject);
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public override Type PropertyType
        {
            get
            {
                return typeof(object);
            }
        }

        public override bool CanResetValue(object component)
        {
            return true;
        }

        public override object GetValue(object component)
        {
            // The component is cast to EMObject, so passing another kind of object throws
            // InvalidCastException.
            EMObject obj = (EMObject)component;
            if (obj.ContainsKey(Name))
            {
                return ((EMObject)component)[Name];
            }
            else
            {
                return null;
            }
        }

        public override void ResetValue(object component)
        {
            EMObject obj = (EMObject)component;
            if (obj.ContainsKey(Name))
            {
                obj.Remove(Name);
            }
        }

        public override void SetValue(object component, object value)
        {
            EMObject obj = (EMObject)component;
            if (obj.ContainsKey(Name))
            {
                obj[Name] = value;
            }
            else
            {
                obj.Add(Name,value);
            }


        }

        /// <summary>
        /// Returns true in every case, so serialisers write every key whatever its value.
        /// </summary>
        public override bool ShouldSerializeValue(object component)
        {
            return true;
        }
    }
}
