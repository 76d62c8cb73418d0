using System.Linq;
using Microsoft.Data.Edm.Library;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Shared.EMO;

namespace obsaLin.ITSMPortal.OData
{
  /// <summary>
  /// Builds a complex type for one projection component. It adds the generic properties first, then
  /// the class's own and inherited properties, then the properties declared on each recursively
  /// derived class, and last the special "Class" property. The type name is EMObject plus the
  /// component path, so each component gets its own name. Each escaped property name is added once,
  /// and the first one wins.
  /// </summary>
  public class EdmEmoComplexType : EdmComplexType
  {
    #region Constructors

    public EdmEmoComplexType(ManagementPackClass cl, string component = "")
      : base(typeof(EMObject).Namespace, typeof(EMObject).Name + (string.IsNullOrEmpty(component) ? "" : component))
    {
      foreach (var prop in GenericProperty.GetGenericProperties())
      {
        EdmEmoDataType genericProp = new EdmEmoDataType(prop, component);
        this.AddStructuralPropertySafe(genericProp);
      }
      foreach (var prop in cl.GetProperties(BaseClassTraversalDepth.Recursive, PropertyExtensionMode.Combined))
      {
        this.AddStructuralPropertySafe(new EdmEmoDataType(prop, component));
      }

      // Including derived classes gives properties declared only on a subclass a slot in the
      // component type as well.
      var derivedClasses = cl.GetDerivedTypes(Microsoft.EnterpriseManagement.Common.TraversalDepth.Recursive).Where(c => c is ManagementPackClass).Select(c => (ManagementPackClass)c).ToList();
      foreach (var c in derivedClasses)
      {
        foreach (var prop in c.GetProperties(BaseClassTraversalDepth.None, PropertyExtensionMode.Combined))
        {
          this.AddStructuralPropertySafe(new EdmEmoDataType(prop, component));
        }
      }
      AddStructuralPropertySafe(EdmEmoDataType.GetClassSpecialType());

    }

    private void AddStructuralPropertySafe(EdmEmoDataType type)
    {
      // A generic property therefore shadows a class property that has the same escaped name.
      if (this.FindProperty(type.EscapedPropertyName) == null)
      {
        this.AddStructuralProperty(type.EscapedPropertyName, new EdmComplexTypeReference(type, true));
      }
    }

    #endregion
  }
}
