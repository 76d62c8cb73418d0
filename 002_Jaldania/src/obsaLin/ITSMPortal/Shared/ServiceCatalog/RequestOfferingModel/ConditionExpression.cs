using System;
using System.Collections.Generic;
using System.Linq;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// Node of a condition tree. And, Or and Root nodes hold child expressions in Expressions.
    /// </summary>
    public abstract class ConditionExpression : IConditionExpression
    {
        /// <summary>
        /// Enumeration for the condition expression types
        /// </summary>
        public enum ConditionExpressionTypeEnum { And, Or, Root}
        /// <summary>
        /// The condition Expression type
        /// </summary>
        public ConditionExpressionTypeEnum ConditionExpressionType {get;set;}
        /// <summary>
        /// Determine if the condition expression can have sub expressions (true for all expressions)
        /// </summary>
        public bool CanHaveExpressions
        {
            get { return true; ; }
        }
        /// <summary>
        /// A list for sub expressions
        /// </summary>
        public List<IConditionExpression> Expressions = new List<IConditionExpression>();

        #region TestMethodes
        /// <summary>
        /// Provides a simple string representation of the condition (for test)
        /// </summary>
        /// <returns>String with the element</returns>
        public string ToStringCondition()
        {
            // Produces "{Type:[child1,child2]}", for example "{And:[{Or:[]}]}" for an And node
            // with one empty Or child.
            return "{" + string.Format("{0}:[", ConditionExpressionType) + String.Join(",", Expressions.Select(ex => ex.ToStringCondition()).ToArray()) +  "]}";
        }
        #endregion
    }

    /// <summary>
    /// Extended condition expression for the root element
    /// </summary>
    public class RootCondition : ConditionExpression
    {
        
        /// <summary>
        /// The condition mode of the root element
        /// </summary>
        public ConditionModeEnum ConditionMode { get; set; }

        /// <summary>
        /// The root node is marked as Root so its type can be told apart from And and Or.
        /// </summary>
        public RootCondition()
        {
            ConditionExpressionType = ConditionExpressionTypeEnum.Root;
        }
    }

    /// <summary>
    /// The and condition element
    /// </summary>
    public class AndContidionExpression : ConditionExpression
    {
        public AndContidionExpression()
        {
             ConditionExpressionType = ConditionExpressionTypeEnum.And;
        }
    }

    /// <summary>
    /// The or condition element
    /// </summary>
    public class OrContidionExpression : ConditionExpression
    {
        public OrContidionExpression()
        {
            ConditionExpressionType = ConditionExpressionTypeEnum.Or;
        }
    }
}
