/*
 * Maps property type information from three sources onto OData EDM primitive type kinds: generic
 * properties, management pack class properties and reflected CLR properties. All three are
 * extension methods with no shared state, so each can be called on its own. The two property-based
 * overloads fall back to EdmPrimitiveTypeKind.None for a type they do not know, so callers must
 * handle None. The reflection-based method throws instead.
 */
using System;
using System.IO;
using System.Reflection;
using System.Spatial;
using Microsoft.Data.Edm;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;

namespace obsaLin.ITSMPortal.OData
{
    public static class ODataEdmHelpers
    {
        /// <summary>
        /// Compares only the simple name of SystemType, so the namespace plays no part.
        /// System.String has the name String and lands on the second case. Any other type, such as
        /// Int32 or Boolean, returns None.
        /// </summary>
        public static EdmPrimitiveTypeKind GetEdmTypeKind(this GenericProperty classProp)
        {
            switch (classProp.SystemType.Name)
            {
                case "string":
                case "String":
                    return EdmPrimitiveTypeKind.String;
                case "Guid":
                    return EdmPrimitiveTypeKind.Guid;
                case "DateTime":
                    return EdmPrimitiveTypeKind.DateTime;
                default:
                    return EdmPrimitiveTypeKind.None;
            }
        }

        /// <summary>
        /// Both string and richtext become String, and both guid and enum become Guid, so the EDM
        /// kind alone does not tell those pairs apart. Any type not listed returns None.
        /// </summary>
        public static EdmPrimitiveTypeKind GetEdmTypeKind(this ManagementPackProperty classProp)
        {
            switch (classProp.Type)
            {
                case ManagementPackEntityPropertyTypes.@int:
                    return EdmPrimitiveTypeKind.Int32;
                case ManagementPackEntityPropertyTypes.@decimal:
                    return EdmPrimitiveTypeKind.Decimal;
                case ManagementPackEntityPropertyTypes.@double:
                    return EdmPrimitiveTypeKind.Double;
                case ManagementPackEntityPropertyTypes.@string:
                    return EdmPrimitiveTypeKind.String;
                case ManagementPackEntityPropertyTypes.datetime:
                    return EdmPrimitiveTypeKind.DateTime;
                case ManagementPackEntityPropertyTypes.guid:
                    return EdmPrimitiveTypeKind.Guid;
                case ManagementPackEntityPropertyTypes.@bool:
                    return EdmPrimitiveTypeKind.Boolean;
                case ManagementPackEntityPropertyTypes.@enum:
                    return EdmPrimitiveTypeKind.Guid;
                case ManagementPackEntityPropertyTypes.richtext:
                    return EdmPrimitiveTypeKind.String;
                case ManagementPackEntityPropertyTypes.binary:
                    return EdmPrimitiveTypeKind.Binary;
                default:
                    return EdmPrimitiveTypeKind.None;
            }
        }

        /// <summary>
        /// Reference types always report isNullable true, and value types only when they are
        /// Nullable&lt;T&gt;. The type is then unwrapped, so int? gives isNullable true and Int32,
        /// while int gives false and Int32.
        /// </summary>
        public static EdmPrimitiveTypeKind GetEmdProprtyKind(this PropertyInfo propinfo, out bool isNullable)
        {
            isNullable = (propinfo.PropertyType.IsValueType) ? (Nullable.GetUnderlyingType(propinfo.PropertyType) != null) : true;
            Type propertyType = ((propinfo.PropertyType.IsValueType && Nullable.GetUnderlyingType(propinfo.PropertyType) != null)) ? Nullable.GetUnderlyingType(propinfo.PropertyType) : propinfo.PropertyType;
            // Each check is exact type equality. A property declared as a subtype, say
            // MemoryStream instead of Stream, matches none of them and reaches the exception
            // below.
            if (propertyType == typeof(Byte[]))
            {
                return EdmPrimitiveTypeKind.Binary;
            }
            if (propertyType == typeof(Boolean))
            {
                return EdmPrimitiveTypeKind.Boolean;
            }
            if (propertyType == typeof(Byte))
            {
                return EdmPrimitiveTypeKind.Byte;
            }
            if (propertyType == typeof(DateTime))
            {
                return EdmPrimitiveTypeKind.DateTime;
            }
            if (propertyType == typeof(DateTimeOffset))
            {
                return EdmPrimitiveTypeKind.DateTimeOffset;
            }
            if (propertyType == typeof(Decimal))
            {
                return EdmPrimitiveTypeKind.Decimal;
            }
            if (propertyType == typeof(Double))
            {
                return EdmPrimitiveTypeKind.Double;
            }
            if (propertyType == typeof(Guid))
            {
                return EdmPrimitiveTypeKind.Guid;
            }
            if (propertyType == typeof(Int16))
            {
                return EdmPrimitiveTypeKind.Int16;
            }
            if (propertyType == typeof(Int32))
            {
                return EdmPrimitiveTypeKind.Int32;
            }
            if (propertyType == typeof(Int64))
            {
                return EdmPrimitiveTypeKind.Int64;
            }
            if (propertyType == typeof(SByte))
            {
                return EdmPrimitiveTypeKind.SByte;
            }
            if (propertyType == typeof(Single))
            {
                return EdmPrimitiveTypeKind.Single;
            }
            if (propertyType == typeof(String))
            {
                return EdmPrimitiveTypeKind.String;
            }
            if (propertyType == typeof(Stream))
            {
                return EdmPrimitiveTypeKind.Stream;
            }
            if (propertyType == typeof(Geography))
            {
                return EdmPrimitiveTypeKind.Geography;
            }
            if (propertyType == typeof(TimeSpan))
            {
                return EdmPrimitiveTypeKind.Time;
            }
            // Properties typed as object are exposed as String rather than rejected.
            if (propertyType == typeof(object))
            {
                return EdmPrimitiveTypeKind.String;
            }
            // The message uses the declared type, so for an unsupported nullable type it shows the
            // Nullable`1 full name, not the unwrapped one.
            throw new NotImplementedException(String.Format("Type {0} not supported for EdmPrimitiveTypeKind", propinfo.PropertyType.FullName));
        }
    }
}
