/*
 * Describes one property as a complex type whose structural properties mirror the public
 * properties of EMObjectData. The "Value" member instead gets the EDM kind of the class or generic
 * property. PropertyName holds the name, wrapped in $…$ for generic and special properties, and
 * FullPath adds the component path. EscapedPropertyName turns each $ into __ to give the member
 * name used on the enclosing type. Static factories build the "Class" and "TypeProjection" special
 * types, which carry extra DisplayName, Name and Id fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Data.Edm;
using Microsoft.Data.Edm.Library;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Common;
using obsaLin.ITSMPortal.Shared.EMO;

namespace obsaLin.ITSMPortal.OData
{
  public class EdmEmoDataType : EdmComplexType
  {
    public string PropertyName { get; private set; }
    /// <summary>
    /// Example: "$Class$" becomes "__Class__".
    /// </summary>
    public string EscapedPropertyName { get { return EscapePropertyName(PropertyName); } }


    /// <summary>
    /// Example: component "Owner" and property "DisplayName" give "Owner.DisplayName"; the internal
    /// constructor leaves it null.
    /// </summary>
    public string FullPath { get; private set; }

    #region Statics

    public static string EscapePropertyName(string propertyName)
    {
      return propertyName.Replace("$", "__");
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Used only for special types: every EMObjectData property, including Value, takes its
    /// reflected kind, and the $-wrapped name matches IsSpecialProperty.
    /// </summary>
    internal EdmEmoDataType(string propertyName)
      : base(typeof(EMObjectData).Namespace, typeof(EMObjectData).Name + "." + propertyName)
    {
      this.PropertyName = "$" + propertyName + "$";

      foreach (var pi in typeof(EMObjectData).GetProperties())
      {
        try
        {
          bool isNullable;
          // Each EMObjectData property is added under its own name.
          base.AddStructuralProperty(pi.Name, ODataEdmHelpers.GetEmdProprtyKind(pi, out isNullable), isNullable);
        }
        catch (Exception)
        {
          throw;
        }
      }

    }
    /// <summary>
    /// The type name depends only on the property name, not the component, so the same property in
    /// two components produces equal full names; the model checks for this before registering a
    /// type.
    /// </summary>
    public EdmEmoDataType(ManagementPackProperty classProp, string component)
      : base(typeof(EMObjectData).Namespace, typeof(EMObjectData).Name + "." + classProp.Name)
    {
      this.FullPath = this.PropertyName = classProp.Name;
      if (!string.IsNullOrEmpty(component))
      {
        this.FullPath = component + "." + this.FullPath;
      }

      foreach (var pi in typeof(EMObjectData).GetProperties())
      {
        // The kind depends only on classProp and is used only for the Value member.
        EdmPrimitiveTypeKind edmTypeKInd = ODataEdmHelpers.GetEdmTypeKind(classProp);
        try
        {
          // Value is always declared nullable; other members take nullability from their reflected
          // property type.
          if (pi.Name != "Value")
          {
            bool isNullable;
            this.AddStructuralProperty(pi.Name, ODataEdmHelpers.GetEmdProprtyKind(pi, out isNullable), isNullable);
          }
          else
          {
            this.AddStructuralProperty(pi.Name, edmTypeKInd, true);
          }
        }
        catch (Exception)
        {
          throw;
        }
      }
    }

    /// <summary>
    /// The type name uses the bare name while PropertyName is wrapped: a generic property "X" gives
    /// type "EMObjectData.X" and PropertyName "$X$".
    /// </summary>
    public EdmEmoDataType(GenericProperty classProp, string component)
      : base(typeof(EMObjectData).Namespace, typeof(EMObjectData).Name + "." + classProp.PropertyName)
    {
      this.FullPath = this.PropertyName = "$" + classProp.PropertyName + "$";
      if (!string.IsNullOrEmpty(component))
      {
        this.FullPath = component + "." + this.FullPath;
      }

      foreach (var pi in typeof(EMObjectData).GetProperties())
      {
        EdmPrimitiveTypeKind edmTypeKInd = ODataEdmHelpers.GetEdmTypeKind(classProp);
        try
        {
          if (pi.Name != "Value")
          {
            bool isNullable;
            this.AddStructuralProperty(pi.Name, ODataEdmHelpers.GetEmdProprtyKind(pi, out isNullable), isNullable);
          }
          else
          {
            this.AddStructuralProperty(pi.Name, edmTypeKInd, true);
          }
        }
        catch (Exception)
        {
          throw;
        }
      }
    }
    #endregion

    /// <summary>
    /// These names are exactly the PropertyName values produced by GetClassSpecialType and
    /// GetTypeProjectionSpecialType.
    /// </summary>
    public static bool IsSpecialProperty(string propName)
    {
      return propName == "$Class$" || propName == "$TypeProjection$";
    }

    /// <summary>
    /// The three added fields sit beside the EMObjectData members; Name and Id are non-nullable and
    /// DisplayName is nullable.
    /// </summary>
    public static EdmEmoDataType GetClassSpecialType()
    {
      var CLASS_NAME = "Class";
      var result = new EdmEmoDataType(CLASS_NAME);
      result.AddStructuralProperty("DisplayName", EdmPrimitiveTypeKind.String, true);
      result.AddStructuralProperty("Name", EdmPrimitiveTypeKind.String, false);
      result.AddStructuralProperty("Id", EdmPrimitiveTypeKind.Guid, false);
      return result;
    }

    public static EdmEmoDataType GetTypeProjectionSpecialType()
    {
      var CLASS_NAME = "TypeProjection";
      var result = new EdmEmoDataType(CLASS_NAME);
      result.AddStructuralProperty("DisplayName", EdmPrimitiveTypeKind.String, true);
      result.AddStructuralProperty("Name", EdmPrimitiveTypeKind.String, false);
      result.AddStructuralProperty("Id", EdmPrimitiveTypeKind.Guid, false);
      return result;
    }


    public override IEnumerable<IEdmProperty> DeclaredProperties
    {
      get
      {
        return base.DeclaredProperties;
      }
    }


    public override EdmTypeKind TypeKind
    {
      get
      {
        return base.TypeKind;
      }
    }
  }
}
