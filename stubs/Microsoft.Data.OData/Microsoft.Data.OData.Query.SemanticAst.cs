// Stands in for ODataLib v3's Microsoft.Data.OData.Query.SemanticAst: the parsed filter and
// order-by trees in their v3 shape (ODataLib7Bridge.cs builds them from Microsoft.OData.Core's).
using System.Collections.Generic;
using Microsoft.Data.Edm;

namespace Microsoft.Data.OData.Query.SemanticAst
{
    /// <summary>
    /// Lists only the six kinds these nodes use, starting from Constant, whereas ODataLib v3's
    /// QueryNodeKind begins with None and has many more, so a kind's number here does not match the
    /// library's.
    /// </summary>
    public enum QueryNodeKind
    {
        Constant,
        Convert,
        BinaryOperator,
        UnaryOperator,
        SingleValueFunctionCall,
        SingleValuePropertyAccess
    }

    public abstract class QueryNode
    {
        public abstract QueryNodeKind Kind { get; }
    }

    public abstract class SingleValueNode : QueryNode
    {
    }

    public class ConstantNode : SingleValueNode
    {
        internal ConstantNode(object value, IEdmTypeReference typeReference)
        {
            Value = value;
            TypeReference = typeReference;
        }

        public object Value { get; private set; }

        /// <summary>Null for the literal null.</summary>
        public IEdmTypeReference TypeReference { get; private set; }

        public override QueryNodeKind Kind
        {
            get { return QueryNodeKind.Constant; }
        }
    }

    public class ConvertNode : SingleValueNode
    {
        /// <summary>
        /// Keeps only the source; ODataLib v3's ConvertNode also takes and exposes the target
        /// TypeReference, which this stub drops.
        /// </summary>
        internal ConvertNode(SingleValueNode source)
        {
            Source = source;
        }

        public SingleValueNode Source { get; private set; }

        public override QueryNodeKind Kind
        {
            get { return QueryNodeKind.Convert; }
        }
    }

    public class BinaryOperatorNode : SingleValueNode
    {
        internal BinaryOperatorNode(BinaryOperatorKind operatorKind, SingleValueNode left, SingleValueNode right)
        {
            OperatorKind = operatorKind;
            Left = left;
            Right = right;
        }

        public BinaryOperatorKind OperatorKind { get; private set; }
        public SingleValueNode Left { get; private set; }
        public SingleValueNode Right { get; private set; }

        public override QueryNodeKind Kind
        {
            get { return QueryNodeKind.BinaryOperator; }
        }
    }

    public class UnaryOperatorNode : SingleValueNode
    {
        internal UnaryOperatorNode(UnaryOperatorKind operatorKind, SingleValueNode operand)
        {
            OperatorKind = operatorKind;
            Operand = operand;
        }

        public UnaryOperatorKind OperatorKind { get; private set; }
        public SingleValueNode Operand { get; private set; }

        public override QueryNodeKind Kind
        {
            get { return QueryNodeKind.UnaryOperator; }
        }
    }

    /// <summary>A primitive or complex property of the element type or of a complex value.</summary>
    public class SingleValuePropertyAccessNode : SingleValueNode
    {
        internal SingleValuePropertyAccessNode(IEdmProperty property)
        {
            Property = property;
        }

        public IEdmProperty Property { get; private set; }

        public override QueryNodeKind Kind
        {
            get { return QueryNodeKind.SingleValuePropertyAccess; }
        }
    }

    public class SingleValueFunctionCallNode : SingleValueNode
    {
        internal SingleValueFunctionCallNode(string name, IEnumerable<QueryNode> arguments)
        {
            Name = name;
            Arguments = arguments;
        }

        public string Name { get; private set; }

        /// <summary>In the order they were written.</summary>
        public IEnumerable<QueryNode> Arguments { get; private set; }

        public override QueryNodeKind Kind
        {
            get { return QueryNodeKind.SingleValueFunctionCall; }
        }
    }

    public class FilterClause
    {
        internal FilterClause(SingleValueNode expression)
        {
            Expression = expression;
        }

        public SingleValueNode Expression { get; private set; }
    }

    /// <summary>One sort term; ThenBy is the next term, or null after the last.</summary>
    public class OrderByClause
    {
        internal OrderByClause(OrderByClause thenBy, SingleValueNode expression, OrderByDirection direction)
        {
            ThenBy = thenBy;
            Expression = expression;
            Direction = direction;
        }

        public OrderByClause ThenBy { get; private set; }
        public SingleValueNode Expression { get; private set; }
        public OrderByDirection Direction { get; private set; }
    }

    /// <summary>The portal only has $select and $expand checked; it reads nothing back.</summary>
    public class SelectExpandClause
    {
        internal SelectExpandClause()
        {
        }
    }
}
