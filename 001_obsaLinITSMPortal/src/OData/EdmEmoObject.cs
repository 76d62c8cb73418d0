/*
 * Entity instance for OData output: property values live in the EMObject base, built from the
 * given dictionary, and the instance reports an EDM entity type. The parameterless form keeps a
 * fresh EdmEmoType, while the other constructors require a non-null type.
 */
using System.Collections.Generic;
using System.Web.Http.OData;
using Microsoft.Data.Edm;
using Microsoft.Data.Edm.Library;
using obsaLin.ITSMPortal.Shared.EMO;

namespace obsaLin.ITSMPortal.OData
{
  public class EdmEmoObject : EMObject, IEdmEntityObject
  {
    private Microsoft.Data.Edm.IEdmEntityType edmType = new EdmEmoType();
    private bool nullable;

    public EdmEmoObject()
    {
    }

    public EdmEmoObject( IEdmEntityType edmType, IDictionary<string, object> dictionary)
      : this(edmType, false, dictionary)
    {
    }

    public EdmEmoObject( IEdmEntityTypeReference edmType, IDictionary<string, object> dictionary)
      : this(edmType.EntityDefinition(), edmType.IsNullable, dictionary)
    {
    }

    public EdmEmoObject( IEdmEntityType edmType, bool isNullable, IDictionary<string, object> dictionary)
      : base(dictionary)
    {
      if (edmType == null)
        throw new System.ArgumentNullException("edmType");
      this.edmType = edmType;
      this.IsNullable = isNullable;
    }

    public bool IsNullable
    {
      get { return this.nullable; }
      set { this.nullable = value; }
    }

    public Microsoft.Data.Edm.IEdmTypeReference GetEdmType()
    {
      // The returned reference is always nullable, independent of IsNullable.
      return new EdmEntityTypeReference(this.edmType, true);
    }

    /// <summary>
    /// Reports success for every name: a missing key, or an exception during lookup, yields null.
    /// </summary>
    public bool TryGetPropertyValue(string propertyName, out object value)
    {
      try
      {
        if (this.ContainsKey(propertyName))
        {
          value = this[propertyName];
          return true;
        }
      }
      catch (System.Exception)
      {
      }
      value = null;
      return true;
    }
  }
}
