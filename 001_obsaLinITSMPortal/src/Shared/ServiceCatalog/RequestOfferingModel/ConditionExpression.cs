using System.Linq;
using System.Collections.Generic;
using obsaLin.ITSMPortal.Helpers;
using System.Data.SqlClient;
using Microsoft.Data.Edm.Library;
using Microsoft.Data.Edm;
using Microsoft.Data.OData.Query;
using Microsoft.Data.OData.Query.SemanticAst;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.Data.OData;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// Represents an expression which gets evaluated during the condition check.
    /// </summary>
    public abstract class ConditionExpression : IConditionExpression
    {
        /// <summary>
        /// The expression type
        /// </summary>
        public ConditionExpressionTypeEnum ConditionExpressionType { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance can have at least one expression.s
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can have expression, or an conditions defined; otherwise, <c>false</c>.
        /// </value>
        public bool CanHaveExpressions { get { return true; } }

        /// <summary>
        /// A not formatted string representation of the expression
        /// </summary>
        /// <returns>A not formatted string representation of the expression</returns>
        public string ToStringCondition()
        {
            // Builds a nested text form such as "{And:[child1,child2]}", recursing into each
            // child's own ToStringCondition.
            string result = $"{{{ConditionExpressionType}:[";
            // An empty Expressions list gives "{Or:[]}", with nothing between the brackets.
            result += string.Join(",", Expressions.Select(ex => ex.ToStringCondition()).ToArray());
            result += "]}";
            return result;
        }

        /// <summary>
        /// The expressions to evaluate
        /// </summary>
        public List<IConditionExpression> Expressions = new List<IConditionExpression>();

        /// <summary>
        /// Posible expression Types
        /// </summary>
        public enum ConditionExpressionTypeEnum
        {
            /// <summary>
            /// The numeric values may be stored or compared elsewhere, so keep them as they are
            /// when adding members.
            /// </summary>
            And = 0, // All expressions have to result true
            Or = 1, // One expressions have to result true
            Root = 2, // The root condition expression
        }
    }

    /// <summary>
    /// The root expression. This one only defines to return true or false at the end
    /// </summary>
    public class RootCondition : ConditionExpression
    {
        /// <summary>Gets or sets the mode.</summary>
        /// <value>The mode.</value>
        public ConditionModeEnum ConditionMode { get; set; }

        /// <summary>Initializes a new instance of the <see cref="RootCondition"/> class.</summary>
        public RootCondition()
        {
            // The root node is tagged Root rather than And or Or. How its children combine is left
            // to the code that reads ConditionMode.
            ConditionExpressionType = ConditionExpressionTypeEnum.Root;
        }
    }

    /// <summary>
    /// Used to represent an AND/OR Condition.
    /// </summary>
    public class AndContidionExpression : ConditionExpression
    {
        /// <summary>Initializes a new instance of the <see cref="AndContidionExpression"/> class.</summary>
        public AndContidionExpression()
        {
            // The subclasses differ only in the type tag they set here, so evaluation has to
            // branch on ConditionExpressionType.
            ConditionExpressionType = ConditionExpressionTypeEnum.And;
        }
    }

    /// <summary>
    /// Used to represent an AND/OR Condition.
    /// </summary>
    public class OrContidionExpression : ConditionExpression
    {
        /// <summary>Initializes a new instance of the <see cref="OrContidionExpression"/> class.</summary>
        public OrContidionExpression()
        {
            ConditionExpressionType = ConditionExpressionTypeEnum.Or;
        }
    }

    /// <summary>
    /// Used to represent an expression
    /// </summary>
    public class Condition : IConditionExpression
    {
        /// <summary>Gets or sets the depended on question (the question which gets evaluated).</summary>
        /// <value>The question id.</value>
        public int ConditionDependedQuestion { get; set; }

        /// <summary>Gets or sets the depend operator.</summary>
        /// <value>The depend operator.</value>
        public DependOperators ConditionOperator { get; set; }

        /// <summary>Gets or sets the depend on value.</summary>
        /// <value>The depend value.</value>
        public object ConditionValue { get; set; }

        /// <summary>Gets or sets a value indicating whether this instance can have at least one expression.s</summary>
        /// <value><c>true</c> if this instance can have expression, or an conditions defined; otherwise, <c>false</c>.</value>
        public bool CanHaveExpressions { get { return false; } }

        /// <summary>
        /// Set only when the condition compares against a column of a query result. Otherwise it
        /// stays null and prints as empty in ToStringCondition.
        /// </summary>
        public string ConditionQueryResultColumn { get;  set; }

        /// <summary>A not formatted string representation of the expression</summary>
        /// <returns>A not formatted string representation of the expression</returns>
        public string ToStringCondition()
        {
            // The braces are doubled to give literal braces, and the result ends in "}]" rather
            // than "]}". Anything parsing this text depends on that exact shape.
            return $"{{[ConditionDependedQuestion:{ConditionDependedQuestion},ConditionOperator:{ConditionOperator},ConditionValue:{ConditionValue},ConditionQueryResultColumn:{ConditionQueryResultColumn}}}]";
        }
    }
}
