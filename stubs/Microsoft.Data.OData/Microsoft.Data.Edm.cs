// Stands in for ODataLib v3's Microsoft.Data.Edm (namespaces Microsoft.Data.Edm and
// Microsoft.Data.Edm.Annotation): the model interfaces and enums the portal names. The parser
// works on a Microsoft.OData.Edm 7.x copy of the model (see ODataLib7Bridge.cs).
using System.Collections.Generic;

namespace Microsoft.Data.Edm
{
    public enum EdmPrimitiveTypeKind
    {
        None,
        Binary,
        Boolean,
        Byte,
        DateTime,
        DateTimeOffset,
        Decimal,
        Double,
        Guid,
        Int16,
        Int32,
        Int64,
        SByte,
        Single,
        String,
        Stream,
        Time,
        Geography
    }

    public enum EdmTypeKind
    {
        None,
        Primitive,
        Entity,
        Complex
    }

    public interface IEdmElement
    {
    }

    public interface IEdmModel : IEdmElement
    {
        /// <summary>Types and containers added to the model, in the order they were added.</summary>
        IEnumerable<IEdmElement> SchemaElements { get; }
    }

    public interface IEdmType : IEdmElement
    {
        EdmTypeKind TypeKind { get; }
    }

    public interface IEdmSchemaType : IEdmType
    {
        string Namespace { get; }
        string Name { get; }
    }

    public interface IEdmStructuredType : IEdmType
    {
        IEnumerable<IEdmProperty> DeclaredProperties { get; }
        IEdmProperty FindProperty(string name);
    }

    public interface IEdmComplexType : IEdmStructuredType, IEdmSchemaType
    {
    }

    public interface IEdmEntityType : IEdmStructuredType, IEdmSchemaType
    {
    }

    public interface IEdmTypeReference : IEdmElement
    {
        bool IsNullable { get; }
        IEdmType Definition { get; }
    }

    public interface IEdmEntityTypeReference : IEdmTypeReference
    {
    }

    public interface IEdmProperty : IEdmElement
    {
        string Name { get; }
        IEdmStructuredType DeclaringType { get; }
        IEdmTypeReference Type { get; }
    }

    public static class ExtensionMethods
    {
        public static IEdmEntityType EntityDefinition(this IEdmEntityTypeReference type)
        {
            return (IEdmEntityType)type.Definition;
        }

        public static string FullName(this IEdmSchemaType type)
        {
            return type.Namespace + "." + type.Name;
        }
    }
}

namespace Microsoft.Data.Edm.Annotation
{
    // The portal imports this namespace without naming a type from it; this keeps the namespace.
    internal static class AnnotationNamespace
    {
    }
}
