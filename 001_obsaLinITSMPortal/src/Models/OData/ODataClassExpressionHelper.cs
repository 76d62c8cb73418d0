/*
 * Turns OData filter and order-by text into criteria and sort-property strings for one management
 * pack class. The constructor fills the base helper's target and EDM model from that class and
 * records whether the class derives from the work item class. Both methods escape property names,
 * parse the text against that model, and pass the parsed expression to the base
 * GetFormattedString.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.OData;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.Data.OData.Query;
using Microsoft.Data.OData.Query.SemanticAst;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace obsaLin.ITSMPortal.Models.OData
{
    public class ODataClassExpressionHelper : ODataExpressionHelper
    {
        private ManagementPackClass targetClass;
        private bool isWorkItem;

        public ODataClassExpressionHelper(ManagementPackClass targetClass)
        {
            targetClassOrTypeprojection = this.targetClass = targetClass;
            model = new ODataEMOModel(this.targetClass);
            // Computed once here; only GetSimpleCriteria passes it on to formatting.
            isWorkItem = this.targetClass.IsSubTypeOf(Constants.Class_System_WorkItem);
        }

        public string GetSimpleCriteria(string filterExpression)
        {
            string filterExpressionEscaped = EdmEmoDataType.EscapePropertyName(filterExpression);
            // Parse errors from ODataUriParser are not caught and reach the caller.
            FilterClause fcEscaped = ODataUriParser.ParseFilter(filterExpressionEscaped, model, model.EdmType);
            return GetFormattedString(fcEscaped.Expression, isWorkItem);
        }

        public string GetSortProperty(string orderByValue, out OrderByDirection direction)
        {
            using (var TR = new Tracer(nameof(GetSortProperty), string.Empty, 0, true, LogTraceLevel.Debug, orderByValue))
            {
                orderByValue = EdmEmoDataType.EscapePropertyName(orderByValue);
                OrderByClause oc = ODataUriParser.ParseOrderBy(orderByValue, model, model.EdmType);
                // Unlike the filter, the work item flag is off here, so a sort on Id stays on Id.
                string propName = GetFormattedString(oc.Expression, false);
                // Only the first order-by clause's expression and direction are read, so any
                // further clauses chained after it are ignored.
                direction = oc.Direction;
                TR.WriteTrace(LogTraceLevel.Info, "propName: {0}", propName);
                return propName;
            }
        }
    }
}
