/*
 * Builds an EDM model for one management pack class or type projection. The model has container
 * "Class" in namespace obsaLin.SCSM, with one entity set named after the class Id. The set's
 * entity type gets a complex-typed property for each generic property, for each class property and
 * for the special Class property. The projection constructor first runs the class constructor on
 * the target type. It then adds the TypeProjection property and walks the components recursively,
 * attaching each as a nested complex type under its alias.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Edm;
using Microsoft.Data.Edm.Library;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Helpers;

namespace obsaLin.ITSMPortal.OData
{
  public class ODataEMOModel : EdmModel
  {
    public const string Namespace = "obsaLin.SCSM";
    public const string Container = "Class";
    public string ClassName { get; set; }
    public string TargetTypeName { get; set; }
    public EdmEmoType EdmType { get; private set; }

    public ODataEMOModel(ManagementPackTypeProjection typeProjection)
      : this(typeProjection.TargetType)
    {
      using (var t = new Tracer(member: ".ctor", memberParameters: typeProjection.Name))
      {
        // Replaces the class name set by the chained constructor with the projection's name.
        TargetTypeName = typeProjection.Name;
        AddStructuralPropertySafe(EdmEmoDataType.GetTypeProjectionSpecialType());
        AddComponentRecursive(typeProjection, "", this.EdmType);
      }
    }
    public ODataEMOModel(ManagementPackClass cl)
    {
      using (var t = new Tracer(member: ".ctor", memberParameters: cl.Name))
      {
        TargetTypeName = cl.Name;
        var container = new EdmEntityContainer(Namespace, Container);
        AddElement(container);

        this.EdmType = new EdmEmoType();


        foreach (var t2 in GenericProperty.GetGenericProperties())
        {
          AddStructuralPropertySafe(new EdmEmoDataType(t2, ""));
        }
        // For the work item class, matched by Id, the Status property of the first one-level
        // derived class returned is also exposed. It is added before the class's own properties,
        // so it wins any name clash.
        if (cl.Id == Shared.Helpers.Constants.Class_System_WorkItem)
        {
          var lastCl = cl.GetDerivedTypes(Microsoft.EnterpriseManagement.Common.TraversalDepth.OneLevel).FirstOrDefault();
          ManagementPackProperty prop = null;
          if (lastCl.TryGetProperty("Status", out prop))
          {
            AddStructuralPropertySafe(new EdmEmoDataType(prop, ""));
          }
        }

        foreach (var prop in cl.GetProperties(BaseClassTraversalDepth.Recursive, PropertyExtensionMode.Combined))
        {
          AddStructuralPropertySafe(new EdmEmoDataType(prop, ""));
        }
        AddStructuralPropertySafe(EdmEmoDataType.GetClassSpecialType());

        AddElement(this.EdmType);
        // The entity set is named with the class Id in "D" format, which is hyphenated hex digits.
        container.AddEntitySet(cl.Id.ToString("D"), this.EdmType);
      }
    }

    /// <summary>
    /// Prefixes accumulate: a top-level alias "A" is built with prefix "", and its child "B" with
    /// prefix "A", giving "A.B".
    /// </summary>
    private void AddComponentRecursive(ITypeProjectionComponent component, string prefix, EdmStructuredType edoTypeParent)
    {
      if (!string.IsNullOrEmpty(prefix))
      {
        prefix += ".";
      }

      IList<ManagementPackTypeProjectionComponent> components = null;
      if (component is ManagementPackTypeProjection)
      {
        components = (component as ManagementPackTypeProjection).ComponentCollection;
      }
      else if (component is ManagementPackTypeProjectionComponent)
      {
        components = (component as ManagementPackTypeProjectionComponent).ComponentCollection;
      }

      foreach (var comp in components)
      {
        // A component's target constraint is preferred over its target type when both exist.
        var childEdoType = new EdmEmoComplexType(comp.TargetConstraint ?? comp.TargetType, prefix + comp.Alias);
        // Equal full names are registered only once, but the alias property is still attached to
        // the parent.
        if (FindDeclaredType(childEdoType.FullName()) == null)
          AddElement(childEdoType);

        edoTypeParent.AddStructuralProperty(comp.Alias, new EdmComplexTypeReference(childEdoType, true));
        AddComponentRecursive(comp, prefix + comp.Alias, childEdoType);
      }
    }


    private void AddStructuralPropertySafe(EdmEmoDataType type)
    {
      // Property types share names across uses, so each is registered only the first time.
      if (FindDeclaredType(type.FullName()) == null)
        AddElement(type);

      // The first property with a given escaped name wins; later ones are ignored.
      if (EdmType.FindProperty(type.EscapedPropertyName) == null)
      {
        EdmType.AddStructuralProperty(type.EscapedPropertyName, new EdmComplexTypeReference(type, true));
      }
    }

  }
}
