// Part of the ODataLib v3 stand-in (Microsoft.Data.OData.Query.ODataUriParser): copies a v3 model
// into Microsoft.OData.Edm 7.x, rewrites the v3 literals that 7.x lacks, lets Microsoft.OData.Core
// 7.x parse, and turns its nodes back into the v3 shapes with the v3 model's own properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Data.Edm;
using Microsoft.Data.Edm.Library;
using Microsoft.Data.OData.Query.SemanticAst;
using Core7 = Microsoft.OData;
using Edm7 = Microsoft.OData.Edm;
using Uri7 = Microsoft.OData.UriParser;

namespace Microsoft.Data.OData.Query
{
    internal sealed class ODataLib7Bridge
    {
        private const string SubstringOf = "substringof";

        private readonly Edm7.EdmModel model7 = new Edm7.EdmModel();
        private readonly Dictionary<IEdmStructuredType, Edm7.EdmStructuredType> types = new Dictionary<IEdmStructuredType, Edm7.EdmStructuredType>();
        private readonly Dictionary<Edm7.IEdmProperty, IEdmProperty> properties = new Dictionary<Edm7.IEdmProperty, IEdmProperty>();

        /// <summary>Literal text given to 7.x for each v3 datetime'...' literal, with its v3 value.</summary>
        private readonly Dictionary<string, DateTime> dateTimes = new Dictionary<string, DateTime>();

        static ODataLib7Bridge()
        {
            // v3's substringof(a, b): true when a occurs in b. 7.x (OData v4) only has contains.
            var text = Edm7.EdmCoreModel.Instance.GetString(true);
            Uri7.CustomUriFunctions.AddCustomUriFunction(SubstringOf, new Uri7.FunctionSignatureWithReturnType(Edm7.EdmCoreModel.Instance.GetBoolean(false), text, text));
        }

        public ODataLib7Bridge(IEdmModel model)
        {
            foreach (IEdmElement element in model.SchemaElements)
            {
                if (element is IEdmStructuredType)
                {
                    model7.AddElement((Edm7.IEdmSchemaElement)Structured((IEdmStructuredType)element));
                }
                else if (element is EdmEntityContainer)
                {
                    var container = (EdmEntityContainer)element;
                    var container7 = new Edm7.EdmEntityContainer(container.Namespace, container.Name);
                    foreach (var set in container.EntitySets)
                    {
                        container7.AddEntitySet(set.Key, (Edm7.IEdmEntityType)Structured(set.Value));
                    }
                    model7.AddElement(container7);
                }
            }
        }

        public FilterClause ParseFilter(string filter, IEdmType elementType)
        {
            // The rewritten text is read with the OData v4 grammar of 7.x, and only quoted parts
            // are rewritten, so text that v3 would reject still parses here. One example is a guid
            // or a date-time-offset literal written bare, without its guid or datetimeoffset
            // prefix.
            var options = new Dictionary<string, string> { { "$filter", RewriteLiterals(filter) } };
            Uri7.FilterClause clause = Parse(() => Parser(elementType, options).ParseFilter());
            return clause == null ? null : new FilterClause(Node(clause.Expression));
        }

        public OrderByClause ParseOrderBy(string orderBy, IEdmType elementType)
        {
            var options = new Dictionary<string, string> { { "$orderby", RewriteLiterals(orderBy) } };
            return OrderBy(Parse(() => Parser(elementType, options).ParseOrderBy()));
        }

        /// <summary>Only checks the options: the portal reads nothing from the clause.</summary>
        public SelectExpandClause ParseSelectAndExpand(string select, string expand, IEdmType elementType)
        {
            var options = new Dictionary<string, string> { { "$select", select } };
            if (expand != null)
            {
                options.Add("$expand", expand);
            }
            Parse(() => Parser(elementType, options).ParseSelectAndExpand());
            // v3's ParseSelectAndExpand returns the parsed selection and expansion, but here an
            // empty clause comes back whatever the options name; the only effect of the call above
            // is that 7.x throws for options it cannot parse.
            return new SelectExpandClause();
        }

        private Uri7.ODataQueryOptionParser Parser(IEdmType elementType, IDictionary<string, string> options)
        {
            return new Uri7.ODataQueryOptionParser(model7, Structured((IEdmStructuredType)elementType), null, options);
        }

        private static T Parse<T>(Func<T> parse)
        {
            try
            {
                return parse();
            }
            catch (Core7.ODataException e)
            {
                throw new ODataException(e.Message, e);
            }
        }

        private Edm7.EdmStructuredType Structured(IEdmStructuredType type)
        {
            Edm7.EdmStructuredType type7;
            if (types.TryGetValue(type, out type7))
            {
                return type7;
            }
            var schemaType = (IEdmSchemaType)type;
            if (type.TypeKind == EdmTypeKind.Entity)
            {
                type7 = new Edm7.EdmEntityType(schemaType.Namespace, schemaType.Name);
            }
            else
            {
                type7 = new Edm7.EdmComplexType(schemaType.Namespace, schemaType.Name);
            }
            types.Add(type, type7);
            // Only the type's own properties are copied, and the 7.x type is built with no base
            // type. A query on a derived type that names a property declared on its base therefore
            // fails here, where v3 would find the inherited property.
            foreach (IEdmProperty property in type.DeclaredProperties)
            {
                Edm7.IEdmTypeReference propertyType7 = TypeReference(property.Type);
                // A property of kind None has no 7.x type: it is left out, so a query naming it
                // fails as one naming an unknown property. Of properties sharing a name the first
                // is taken, as FindProperty does.
                if (propertyType7 != null && type7.FindProperty(property.Name) == null)
                {
                    properties.Add(type7.AddStructuralProperty(property.Name, propertyType7), property);
                }
            }
            return type7;
        }

        private Edm7.IEdmTypeReference TypeReference(IEdmTypeReference type)
        {
            var primitive = type as EdmPrimitiveTypeReference;
            if (primitive != null)
            {
                switch (primitive.PrimitiveKind)
                {
                    case EdmPrimitiveTypeKind.None:
                        return null;
                    // OData v4 dropped Edm.DateTime and Edm.Time.
                    case EdmPrimitiveTypeKind.DateTime:
                        return Edm7.EdmCoreModel.Instance.GetDateTimeOffset(type.IsNullable);
                    case EdmPrimitiveTypeKind.Time:
                        return Edm7.EdmCoreModel.Instance.GetDuration(type.IsNullable);
                    default:
                        var kind7 = (Edm7.EdmPrimitiveTypeKind)Enum.Parse(typeof(Edm7.EdmPrimitiveTypeKind), primitive.PrimitiveKind.ToString());
                        return Edm7.EdmCoreModel.Instance.GetPrimitive(kind7, type.IsNullable);
                }
            }
            return new Edm7.EdmComplexTypeReference((Edm7.IEdmComplexType)Structured((IEdmComplexType)type.Definition), type.IsNullable);
        }

        /// <summary>
        /// Outside quoted strings, datetime'...' becomes a 7.x date-time-offset literal and
        /// guid'...' a bare guid; every other character is kept.
        /// </summary>
        private string RewriteLiterals(string text)
        {
            var result = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] != '\'')
                {
                    result.Append(text[i++]);
                    continue;
                }
                // The quoted part ends at the next single quote; '' stands for a quote inside.
                int end = i + 1;
                while (end < text.Length && (text[end] != '\'' || (end + 1 < text.Length && text[end + 1] == '\'')))
                {
                    end += text[end] == '\'' ? 2 : 1;
                }
                if (end >= text.Length)
                {
                    result.Append(text, i, text.Length - i);
                    break;
                }
                string quoted = text.Substring(i + 1, end - i - 1);
                int prefixStart = i;
                while (prefixStart > 0 && char.IsLetter(text[prefixStart - 1]))
                {
                    prefixStart--;
                }
                string prefix = text.Substring(prefixStart, i - prefixStart);
                if (prefixStart > 0 && (char.IsLetterOrDigit(text[prefixStart - 1]) || text[prefixStart - 1] == '_'))
                {
                    prefix = "";
                }
                if (string.Equals(prefix, "datetime", StringComparison.OrdinalIgnoreCase))
                {
                    result.Length -= prefix.Length;
                    result.Append(DateTimeLiteral(quoted));
                }
                else if (string.Equals(prefix, "guid", StringComparison.OrdinalIgnoreCase))
                {
                    Guid guid;
                    if (!Guid.TryParse(quoted, out guid))
                    {
                        throw new ODataException(string.Format(CultureInfo.InvariantCulture, "Unrecognized 'Edm.Guid' literal 'guid'{0}'' in '{1}'.", quoted, text));
                    }
                    result.Length -= prefix.Length;
                    result.Append(guid.ToString("D"));
                }
                else
                {
                    result.Append(text, i, end - i + 1);
                }
                i = end + 1;
            }
            return result.ToString();
        }

        private string DateTimeLiteral(string quoted)
        {
            DateTime value;
            try
            {
                value = XmlConvert.ToDateTime(quoted, XmlDateTimeSerializationMode.RoundtripKind);
            }
            catch (FormatException e)
            {
                throw new ODataException(string.Format(CultureInfo.InvariantCulture, "Unrecognized 'Edm.DateTime' literal 'datetime'{0}''.", quoted), e);
            }
            // A value without offset is written as UTC; the v3 value keeps its own kind.
            string literal = value.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture)
                + (value.Kind == DateTimeKind.Local ? value.ToString("zzz", CultureInfo.InvariantCulture) : "Z");
            dateTimes[literal] = value;
            return literal;
        }

        private OrderByClause OrderBy(Uri7.OrderByClause clause)
        {
            if (clause == null)
            {
                return null;
            }
            var direction = clause.Direction == Uri7.OrderByDirection.Descending ? OrderByDirection.Descending : OrderByDirection.Ascending;
            return new OrderByClause(OrderBy(clause.ThenBy), Node(clause.Expression), direction);
        }

        private SingleValueNode Node(Uri7.QueryNode node)
        {
            var constant = node as Uri7.ConstantNode;
            if (constant != null)
            {
                return Constant(constant);
            }
            var convert = node as Uri7.ConvertNode;
            if (convert != null)
            {
                return new ConvertNode(Node(convert.Source));
            }
            var binary = node as Uri7.BinaryOperatorNode;
            if (binary != null)
            {
                BinaryOperatorKind kind;
                if (!Enum.TryParse(binary.OperatorKind.ToString(), out kind))
                {
                    throw new ODataException(string.Format(CultureInfo.InvariantCulture, "The operator '{0}' is not supported.", binary.OperatorKind));
                }
                return new BinaryOperatorNode(kind, Node(binary.Left), Node(binary.Right));
            }
            var unary = node as Uri7.UnaryOperatorNode;
            if (unary != null)
            {
                var kind = unary.OperatorKind == Uri7.UnaryOperatorKind.Not ? UnaryOperatorKind.Not : UnaryOperatorKind.Negate;
                return new UnaryOperatorNode(kind, Node(unary.Operand));
            }
            // v3 reads a primitive and a complex property alike.
            var primitive = node as Uri7.SingleValuePropertyAccessNode;
            if (primitive != null)
            {
                return new SingleValuePropertyAccessNode(properties[primitive.Property]);
            }
            var complex = node as Uri7.SingleComplexNode;
            if (complex != null)
            {
                return new SingleValuePropertyAccessNode(properties[complex.Property]);
            }
            var function = node as Uri7.SingleValueFunctionCallNode;
            if (function != null)
            {
                return new SingleValueFunctionCallNode(function.Name, function.Parameters.Select(p => (QueryNode)Node(p)).ToList());
            }
            // Any other kind of node ends here in an ODataException, such as the AnyNode or
            // AllNode of a lambda, while v3 builds nodes of its own for them.
            throw new ODataException(string.Format(CultureInfo.InvariantCulture, "A query node of kind '{0}' is not supported.", node.Kind));
        }

        private SingleValueNode Constant(Uri7.ConstantNode constant)
        {
            object value = constant.Value;
            DateTime dateTime;
            if (value is DateTimeOffset && constant.LiteralText != null && dateTimes.TryGetValue(constant.LiteralText, out dateTime))
            {
                value = dateTime;
            }
            if (constant.TypeReference == null)
            {
                return new ConstantNode(value, null);
            }
            EdmPrimitiveTypeKind kind;
            if (value is DateTime)
            {
                kind = EdmPrimitiveTypeKind.DateTime;
            }
            else if (Edm7.EdmTypeSemantics.IsDuration(constant.TypeReference))
            {
                kind = EdmPrimitiveTypeKind.Time;
            }
            else if (!Enum.TryParse(Edm7.EdmTypeSemantics.PrimitiveKind(constant.TypeReference).ToString(), out kind))
            {
                kind = EdmPrimitiveTypeKind.None;
            }
            return new ConstantNode(value, new EdmPrimitiveTypeReference(kind, constant.TypeReference.IsNullable));
        }
    }
}
