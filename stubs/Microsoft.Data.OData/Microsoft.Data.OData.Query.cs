// Stands in for ODataLib v3's Microsoft.Data.OData.Query: ODataUriParser and the operator and
// direction enums. Parsing is handed on to Microsoft.OData.Core 7.x (see ODataLib7Bridge.cs),
// which gives back the v3 node tree.
using System;
using Microsoft.Data.Edm;
using Microsoft.Data.OData.Query.SemanticAst;

namespace Microsoft.Data.OData.Query
{
    public enum BinaryOperatorKind
    {
        Or,
        And,
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Add,
        Subtract,
        Multiply,
        Divide,
        Modulo
    }

    public enum UnaryOperatorKind
    {
        Negate,
        Not
    }

    public enum OrderByDirection
    {
        Ascending,
        Descending
    }

    public class ODataUriParser
    {
        private readonly IEdmModel model;

        /// <summary>The service root plays no part in parsing query options.</summary>
        public ODataUriParser(IEdmModel model, Uri serviceRoot)
        {
            this.model = model;
        }

        /// <summary>Checks $select and $expand against elementType; entitySet is not used.</summary>
        public SelectExpandClause ParseSelectAndExpand(string select, string expand, IEdmEntityType elementType, object entitySet)
        {
            return new ODataLib7Bridge(model).ParseSelectAndExpand(select, expand, elementType);
        }

        public static FilterClause ParseFilter(string filter, IEdmModel model, IEdmType elementType)
        {
            return new ODataLib7Bridge(model).ParseFilter(filter, elementType);
        }

        public static OrderByClause ParseOrderBy(string orderBy, IEdmModel model, IEdmType elementType)
        {
            return new ODataLib7Bridge(model).ParseOrderBy(orderBy, elementType);
        }
    }
}
