/*
 * Orders EMObjects by the value stored under one key, DisplayName unless another is given. Without
 * a property type, the value must be a string, either directly or inside EMObjectData, and is
 * compared with string.CompareTo. With a type, the value is cast to that type through the generic
 * Cast method, and the type's CompareTo(object) is found and called by reflection. The shape of
 * x's value decides which path runs for both arguments.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace obsaLin.ITSMPortal.Shared.EMO
{
    public class EMObjectComparer : IComparer<EMObject>
    {
        private Type propertyType;
        private string propertyToCompare = "DisplayName";

        public EMObjectComparer()
        {
        }

        public EMObjectComparer(string propertyToCompare)
        {
            this.propertyToCompare = propertyToCompare;
        }

        public EMObjectComparer(string propertyToCompare, Type propertyType) : this(propertyToCompare)
        {
            this.propertyType = propertyType;
        }

        public int Compare(EMObject x, EMObject y)
        {
            if (propertyType == null)
            {
                // A value on x that is neither a string nor EMObjectData holding a string throws
                // ArgumentException before any comparison.
                if (!(x[propertyToCompare] is string) && !((x[propertyToCompare] is EMObjectData) && ((EMObjectData) x[propertyToCompare]).Value is string))
                {
                    throw new ArgumentException(string.Format("Only string properties are supported for a comparison. The type of property {0} is {1}", propertyToCompare, x[propertyToCompare].GetType().Name), nameof(propertyToCompare));
                }

                if (x[propertyToCompare] is EMObjectData)
                {
                    // string.CompareTo compares by the current culture, so "apple" sorts before
                    // "Banana" even though 'a' has a higher character code than 'B'.
                    return ((string) ((EMObjectData) x[propertyToCompare]).Value).CompareTo((string) ((EMObjectData) y[propertyToCompare]).Value);
                }
                else
                {
                    return ((string) x[propertyToCompare]).CompareTo((string) y[propertyToCompare]);
                }
            }
            else
            {
                if (x[propertyToCompare] != null)
                {
                    if (x[propertyToCompare] != null && x[propertyToCompare].GetType() != propertyType)
                    {
                        if (!((x[propertyToCompare] is EMObjectData) && ((EMObjectData) x[propertyToCompare]).Value != null && ((EMObjectData) x[propertyToCompare]).Value.GetType() == propertyType))
                        {
                            throw new ArgumentException(string.Format("Only string properties are supported for a comparison. The type of property {0} is {1}", propertyToCompare, x[propertyToCompare].GetType().Name), nameof(propertyToCompare));
                        }
                    }
                }

                // Cast must stay public and static: GetMethod without binding flags finds only
                // public members, and Invoke passes null as the target.
                MethodInfo castMethod = this.GetType().GetMethod("Cast").MakeGenericMethod(propertyType);

                if (x[propertyToCompare] is EMObjectData)
                {
                    object value = castMethod.Invoke(null, new object[] {((EMObjectData) x[propertyToCompare]).Value});
                    MethodInfo compareMethod = value.GetType().GetMethod("CompareTo", new [] {typeof(object)});
                    if (compareMethod == null)
                    {
                        throw new ArgumentException(string.Format("Unable to find method CompareTo for property {0} of type {1}", propertyToCompare, value.GetType()));
                    }

                    // y's Value is passed as it is. For example, with typeof(int), x wrapping 3
                    // and y wrapping 5, int.CompareTo(object) returns a negative number.
                    return (int) compareMethod.Invoke(value, new object[] {((EMObjectData) y[propertyToCompare]).Value});
                }
                else
                {
                    object value = x[propertyToCompare] == null ? null : castMethod.Invoke(null, new object[] {x[propertyToCompare]});
                    if (value != null)
                    {
                        MethodInfo compareMethod = value.GetType().GetMethod("CompareTo", new [] {typeof(object)});
                        if (compareMethod == null)
                        {
                            throw new ArgumentException(string.Format("Unable to find method CompareTo for property {0} of type {1}", propertyToCompare, value.GetType()));
                        }

                        return (int) compareMethod.Invoke(value, new object[] {y[propertyToCompare]});
                    }
                }

                // A null value on x under a typed comparison makes the pair compare as equal.
                return 0;
            }
        }

        /// <summary>
        /// Used through reflection above with the type chosen at run time.
        /// </summary>
        public static T Cast<T>(object o)
        {
            return (T) o;
        }
    }
}
