// Stands in for ODataLib v3's Microsoft.Data.Edm.Library: the model classes the portal builds and
// derives from. They only hold the model; ODataUriParser copies it into Microsoft.OData.Edm 7.x
// for parsing, reading DeclaredProperties and TypeKind through their overridable members.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Data.Edm.Library
{
    public class EdmModel : IEdmModel
    {
        private readonly List<IEdmElement> elements = new List<IEdmElement>();

        public IEnumerable<IEdmElement> SchemaElements
        {
            get { return elements; }
        }

        public void AddElement(IEdmElement element)
        {
            elements.Add(element);
        }

        public IEdmSchemaType FindDeclaredType(string qualifiedName)
        {
            return elements.OfType<IEdmSchemaType>().FirstOrDefault(t => t.FullName() == qualifiedName);
        }
    }

    public class EdmEntityContainer : IEdmElement
    {
        private readonly List<KeyValuePair<string, IEdmEntityType>> entitySets = new List<KeyValuePair<string, IEdmEntityType>>();

        public EdmEntityContainer(string namespaceName, string name)
        {
            Namespace = namespaceName;
            Name = name;
        }

        public string Namespace { get; private set; }
        public string Name { get; private set; }

        /// <summary>Entity sets by name, in the order they were added.</summary>
        internal IEnumerable<KeyValuePair<string, IEdmEntityType>> EntitySets
        {
            get { return entitySets; }
        }

        /// <summary>
        /// Returns nothing and keeps only the name and element type, whereas ODataLib v3's
        /// AddEntitySet returns the EdmEntitySet it creates.
        /// </summary>
        public void AddEntitySet(string name, IEdmEntityType elementType)
        {
            entitySets.Add(new KeyValuePair<string, IEdmEntityType>(name, elementType));
        }
    }

    public abstract class EdmStructuredType : IEdmStructuredType, IEdmSchemaType
    {
        private readonly List<IEdmProperty> declaredProperties = new List<IEdmProperty>();

        protected EdmStructuredType(string namespaceName, string name)
        {
            Namespace = namespaceName;
            Name = name;
        }

        public string Namespace { get; private set; }
        public string Name { get; private set; }

        public abstract EdmTypeKind TypeKind { get; }

        public virtual IEnumerable<IEdmProperty> DeclaredProperties
        {
            get { return declaredProperties; }
        }

        /// <summary>Without isNullable the property is nullable.</summary>
        public IEdmProperty AddStructuralProperty(string name, EdmPrimitiveTypeKind type)
        {
            return AddStructuralProperty(name, type, true);
        }

        public IEdmProperty AddStructuralProperty(string name, EdmPrimitiveTypeKind type, bool isNullable)
        {
            return AddStructuralProperty(name, new EdmPrimitiveTypeReference(type, isNullable));
        }

        public IEdmProperty AddStructuralProperty(string name, IEdmTypeReference type)
        {
            var property = new EdmStructuralProperty(this, name, type);
            declaredProperties.Add(property);
            return property;
        }

        /// <summary>The first declared property of that name, or null.</summary>
        public IEdmProperty FindProperty(string name)
        {
            return DeclaredProperties.FirstOrDefault(p => p.Name == name);
        }
    }

    public class EdmComplexType : EdmStructuredType, IEdmComplexType
    {
        public EdmComplexType(string namespaceName, string name)
            : base(namespaceName, name)
        {
        }

        public override EdmTypeKind TypeKind
        {
            get { return EdmTypeKind.Complex; }
        }
    }

    public class EdmEntityType : EdmStructuredType, IEdmEntityType
    {
        public EdmEntityType(string namespaceName, string name)
            : base(namespaceName, name)
        {
        }

        public override EdmTypeKind TypeKind
        {
            get { return EdmTypeKind.Entity; }
        }
    }

    public class EdmComplexTypeReference : IEdmTypeReference
    {
        public EdmComplexTypeReference(IEdmComplexType complexType, bool isNullable)
        {
            Definition = complexType;
            IsNullable = isNullable;
        }

        public bool IsNullable { get; private set; }
        public IEdmType Definition { get; private set; }
    }

    public class EdmEntityTypeReference : IEdmEntityTypeReference
    {
        public EdmEntityTypeReference(IEdmEntityType entityType, bool isNullable)
        {
            Definition = entityType;
            IsNullable = isNullable;
        }

        public bool IsNullable { get; private set; }
        public IEdmType Definition { get; private set; }
    }

    /// <summary>A primitive type of a property or of a parsed literal.</summary>
    internal sealed class EdmPrimitiveTypeReference : IEdmTypeReference
    {
        public EdmPrimitiveTypeReference(EdmPrimitiveTypeKind kind, bool isNullable)
        {
            Definition = new EdmPrimitiveType(kind);
            IsNullable = isNullable;
        }

        public bool IsNullable { get; private set; }
        public IEdmType Definition { get; private set; }

        public EdmPrimitiveTypeKind PrimitiveKind
        {
            get { return ((EdmPrimitiveType)Definition).PrimitiveKind; }
        }
    }

    internal sealed class EdmPrimitiveType : IEdmType
    {
        public EdmPrimitiveType(EdmPrimitiveTypeKind kind)
        {
            PrimitiveKind = kind;
        }

        public EdmPrimitiveTypeKind PrimitiveKind { get; private set; }

        public EdmTypeKind TypeKind
        {
            get { return EdmTypeKind.Primitive; }
        }
    }

    internal sealed class EdmStructuralProperty : IEdmProperty
    {
        public EdmStructuralProperty(IEdmStructuredType declaringType, string name, IEdmTypeReference type)
        {
            DeclaringType = declaringType;
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public IEdmStructuredType DeclaringType { get; private set; }
        public IEdmTypeReference Type { get; private set; }
    }
}
