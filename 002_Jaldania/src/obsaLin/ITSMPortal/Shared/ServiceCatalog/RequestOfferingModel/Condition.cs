using System;

namespace obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel
{
    /// <summary>
    /// A condition definition of a OPCondition type that implements IConditionExpression
    /// </summary>
    public class Condition : IConditionExpression
    {
        /// <summary>
        /// The question Id that the value is calculated
        /// </summary>
        public int ConditionDependedQuestion { get; set; }
        /// <summary>
        /// The operator type of the condition
        /// </summary>
        public DependOperators ConditionOperator { get; set; }
        /// <summary>
        /// The value to compare
        /// </summary>
        public Object ConditionValue { get; set; }
        /// <summary>
        /// For multi column results the column result name
        /// </summary>
        public string ConditionQueryResultColumn { get; set; }
        /// <summary>
        /// The Condition does not have sub expressions
        /// </summary>
        public bool CanHaveExpressions
        {
            // Leaves never hold sub expressions.
            get { return false; ; }
        }

        #region TestMethodes
        /// <summary>
        /// Provides a simple string representation of the condition (for test)
        /// </summary>
        /// <returns>String with the element</returns>
        public string ToStringCondition()
        {
            // The doubled braces print literal braces. A null ConditionValue or column name prints
            // as empty text.
            return string.Format("{{[ConditionDependedQuestion:{0},ConditionOperator:{1},ConditionValue:{2},ConditionQueryResultColumn:{3}]}}", ConditionDependedQuestion, ConditionOperator, ConditionValue, ConditionQueryResultColumn);
        }
        #endregion
    }
}
