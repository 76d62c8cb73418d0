/*
 * Orders EMObjects by the value under one key, "DisplayName" by default. Without a propertyType,
 * only string values are accepted, either raw or inside an EMObjectData, and they are compared
 * with string.CompareTo. With a propertyType, the type of x's value is checked, the value is cast
 * through the generic Cast helper found by reflection, and its CompareTo(object) is called with
 * y's value. Only x's value is validated, so y is assumed to have the same shape.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace obsaLin.ITSMPortal.Shared.EMO
{
  /// <summary>
  /// Compares EMObjects based on the values of specified property
  /// </summary>
  public class EMObjectComparer : IComparer<EMObject>
  {
    /// <summary>
    /// Null selects the string-only path.
    /// </summary>
    private Type propertyType = null;
    private string propertyToCompare = "DisplayName";

    public EMObjectComparer()
    {
    }
    public EMObjectComparer(string propertyToCompare)
    {
      this.propertyToCompare = propertyToCompare;
    }

    public EMObjectComparer(string propertyToCompare, Type propertyType)
      : this(propertyToCompare)
    {
      this.propertyType = propertyType;
    }

    public int Compare(EMObject x, EMObject y)
    {
      if (propertyType == null)
      {
        // A missing key in either object throws KeyNotFoundException.
        if (!(((x[propertyToCompare] is string)) || ((x[propertyToCompare] is EMObjectData) && (((EMObjectData)x[propertyToCompare]).Value is string))))
        {
          throw new ArgumentException(String.Format("Only string properties are supported for a comparison. The type of property {0} is {1}", propertyToCompare, x[propertyToCompare].GetType().Name), "propertyToCompare");
        }
        
        if (x[propertyToCompare] is EMObjectData)
          return ((string)((EMObjectData)x[propertyToCompare]).Value).CompareTo((string)((EMObjectData)y[propertyToCompare]).Value);
        return ((string)x[propertyToCompare]).CompareTo((string)y[propertyToCompare]);
      }
      else
      {
        // A null raw value in x passes this check.
        if ((x[propertyToCompare] != null) && !((x[propertyToCompare].GetType() == propertyType) || ((x[propertyToCompare] is EMObjectData) && (((EMObjectData)x[propertyToCompare]).Value != null) && (((EMObjectData)x[propertyToCompare]).Value.GetType() == propertyType))))
        {
          throw new ArgumentException(String.Format("Only string properties are supported for a comparison. The type of property {0} is {1}", propertyToCompare, x[propertyToCompare].GetType().Name), "propertyToCompare");
        }

        // Cast is looked up by name, so it must stay public and static.
        MethodInfo method = this.GetType().GetMethod("Cast").MakeGenericMethod(propertyType);
        object a;

        if (x[propertyToCompare] is EMObjectData) 
        {
          a = method.Invoke(null, new object[] { ((EMObjectData)x[propertyToCompare]).Value });
          MethodInfo method2 = a.GetType().GetMethod("CompareTo", new Type[] { typeof(object) });
          if (method2 == null)
          {
            throw new ArgumentException(String.Format("Unable to find method CompareTo for property {0} of type {1}", propertyToCompare, a.GetType()));
          }
          // y's value is unwrapped as if y also held an EMObjectData; a raw y value there makes
          // the cast fail.
          return (int)method2.Invoke(a, new object[] { ((EMObjectData)y[propertyToCompare]).Value });
        }
        else
        {
          // A null x value compares equal to anything: x null and y "b" return 0.
          a = x[propertyToCompare] == null ? null : method.Invoke(null, new object[] { x[propertyToCompare] });
          if (a != null)
          {
            MethodInfo method2 = a.GetType().GetMethod("CompareTo", new Type[] { typeof(object) });
            if (method2 == null)
            {
              throw new ArgumentException(String.Format("Unable to find method CompareTo for property {0} of type {1}", propertyToCompare, a.GetType()));
            }
            // For value types such as int, CompareTo(object) throws ArgumentException when y's
            // value is of another type.
            return (int)method2.Invoke(a, new object[] { y[propertyToCompare] });
          }
          else
          {
            return 0;
          }
        }
      }
    }

    /// <summary>
    /// Unboxing cast used only through reflection; throws InvalidCastException on a type mismatch.
    /// </summary>
    public static T Cast<T>(object o)
    {
      return (T)o;
    }
  }
}
