/*
 * Translates OData $filter and $orderby text into a SQL Server query over a configured source
 * query and returns the rows as EMObject entries. QuerebleReader builds an entity data model from
 * the configured columns so the OData parser can resolve property names and types. SQLReader walks
 * the parsed filter tree recursively, turning constants into numbered SqlParameters kept in one
 * per-instance list. GetData clears that list, builds the WHERE and ORDER BY text, then binds the
 * collected parameters and runs the command, so translation must finish before execution within
 * one call.
 */
using obsaLin.ITSMPortal.Models.SDK;
using System.Linq;
using System.Collections.Generic;
using System;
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
    /// Provides generic funktionality to use an Entity Data Model to convert a given OData filter and order by query string to the data source language (eg. SQL for MS SQL Server)
    /// </summary>
    public class QuerebleReader
    {
        /// <summary>
        /// Column list, connection string, source query and default ordering, shared by model
        /// building, query generation and TestConnection.
        /// </summary>
        protected ExternalQueryFieldConfiguration config;
        public const string Namespace = "obsaLin.SCSM";
        public const string Container = "SQL";

        /// <summary>
        /// Gets the model.
        /// </summary>
        /// <value>The model.</value>
        protected EdmModel Model { get; private set; }

        /// <summary>
        /// Gets the type of the edm.
        /// </summary>
        /// <value>The type of the edm.</value>
        protected EdmEntityType EdmType { get; private set; }

        public QuerebleReader(ExternalQueryFieldConfiguration config)
        {
            this.config = config;

            this.Model = new EdmModel();
            // All configured columns become properties of this one entity type, which is the type
            // the filter and order-by text are parsed against.
            EdmType = new EdmEntityType(Namespace, "ExternalData");
            foreach (var c in config.Columns)
            {
                // Any PropertyType other than the four listed keeps the String kind, e.g. a column
                // typed "decimal" is treated as text when filters are parsed.
                var edmType = EdmPrimitiveTypeKind.String;
                switch (c.PropertyType)
                {
                    case "datetime":
                        edmType = EdmPrimitiveTypeKind.DateTime;
                        break;
                    case "int":
                        edmType = EdmPrimitiveTypeKind.Int32;
                        break;
                    case "double":
                        edmType = EdmPrimitiveTypeKind.Double;
                        break;
                    case "bool":
                        edmType = EdmPrimitiveTypeKind.Boolean;
                        break;
                }
                EdmType.AddStructuralProperty(c.PropertyName, edmType);
            }
            this.Model.AddElement(EdmType);

            // The container and entity set complete the model that ODataUriParser needs to bind
            // property names.
            EdmEntityContainer defaultContainer = new EdmEntityContainer(Namespace, Container);
            this.Model.AddElement(defaultContainer);
            defaultContainer.AddEntitySet("SQLTable", EdmType);
            
        }
    }


    public class SQLReader : QuerebleReader

   {
        /// <summary>
        /// Names come from this list's count, so it is cleared at the start of every GetData and
        /// the same list is later bound to the command; as an instance field it is shared by all
        /// calls on one reader.
        /// </summary>
        private List<SqlParameter> queryParameters = new List<SqlParameter>();

        public SQLReader(ExternalQueryFieldConfiguration config) : base(config)
        {

        }

        /// <summary>
        /// Queries the data provider and retrieves the data
        /// </summary>
        /// <param name="queryParams">The OData Query parameters</param>
        /// <returns>Data</returns>
        public ejDataModel<EMObject> GetData(ODataQueryParams queryParams)
        {
            using (Tracer tracer = new Tracer())
            {
                var results = new List<EMObject>();

                using (SqlConnection connection = new SqlConnection(config.SQLConnectionString))
                {
                    tracer.WriteTrace(LogTraceLevel.Debug, "Original query: '{0}'", config.SQLQuery);

                    // Only configured columns are selected, from the configured query wrapped as
                    // derived table T, e.g. columns Name and Age give SELECT Name,Age FROM
                    // (<query>) as T.
                    string propertiesToSelect = string.Join(",", this.config.Columns.Select(c => c.PropertyName).ToArray());
                    string query = "SELECT " + propertiesToSelect + " FROM (" +
                        config.SQLQuery + ") as T";

                    // Clearing here restarts numbering at @p0 and drops parameters from an earlier
                    // call before new ones are added.
                    queryParameters.Clear();

                    if (!string.IsNullOrEmpty(queryParams.Filter))
                    {
                        tracer.WriteTrace(LogTraceLevel.Info, "Try ro parde filer '{0}'", queryParams.Filter);
                        // Example: Age gt 30 and Name eq 'Bob' becomes Age > @p0 AND Name = @p1,
                        // with @p0 = "30" and @p1 = "Bob" collected on the way.
                        FilterClause filter = ODataUriParser.ParseFilter(queryParams.Filter, this.Model, EdmType);
                        string sqlWhereExpression = BuildSQLExpression(filter.Expression);
                        tracer.WriteTrace(LogTraceLevel.Info, "Parsed WHERE: '{0}'", sqlWhereExpression);

                        query += " WHERE " + sqlWhereExpression;
                    }

                    if (!string.IsNullOrEmpty(queryParams.OrderBy))
                    {
                        tracer.WriteTrace(LogTraceLevel.Debug, "Try to parse OrderBy clause: '{0}'", queryParams.OrderBy);
                        var orderBy = ODataUriParser.ParseOrderBy(queryParams.OrderBy, this.Model, EdmType);
                        // Only a plain property order-by is applied, and only the first clause is
                        // read; any other expression adds no ORDER BY, and the configured default
                        // in the else branch is not used in that case either.
                        if (orderBy.Expression.Kind == QueryNodeKind.SingleValuePropertyAccess)
                        {
                            var singeValue = (SingleValuePropertyAccessNode)orderBy.Expression;
                            // The name comes from the model's property, so only a name from
                            // config.Columns is appended.
                            query += " ORDER BY " + singeValue.Property.Name;
                            if (orderBy.Direction == Microsoft.Data.OData.Query.OrderByDirection.Descending)
                            {
                                query += " DESC";
                            }
                        }
                    }
                    else if (config.SQLOrderBy.Count > 0)
                    {
                        // The configured default applies only when the request has no $orderby,
                        // e.g. Name ascending and Date descending give ORDER BY Name , Date DESC.
                        query +=" ORDER BY " + String.Join(", ",
                        config.SQLOrderBy.Select(c => c.ColumnName + " " + (c.Direction == ExternalQueryFieldConfiguration.OrderByDirection.Descending ? "DESC" : "")));
                    }


                    connection.Open();

                    tracer.WriteTrace(LogTraceLevel.Debug, "Execute query: '{0}'", query);
                    
                    
                    try
                    {
                        SqlCommand command = new SqlCommand(query, connection);
                        // The list filled during BuildSQLExpression is attached here, so each @pN
                        // placeholder in the text has its value.
                        command.Parameters.AddRange(queryParameters.ToArray());
                    
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                EMObject result = new EMObject();
                                int id = 0;
                                foreach (var c in config.Columns)
                                {
                                    var prop = reader[c.PropertyName];
                                    // The synthetic $Id$ XORs the string hash codes of the column
                                    // values, using the column name's hash when the indexer gives
                                    // null, so rows with equal values in every column get the same
                                    // id whatever the column order.
                                    id = id ^ ((prop != null) ? prop.ToString().GetHashCode(): c.PropertyName.GetHashCode());
                                    result.Add(c.PropertyName, prop);
                                }
                                result.Add("$Id$", new EMObjectData { Value = id } );
                                results.Add(result);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Logs the full generated SQL text, then rethrows with the original stack
                        // so callers still see the provider's exception.
                        tracer.WriteExceptionTrace(ex, "Unable to execute SQL query:\r\n{0}\r\n", query);
                        throw;
                    }
                }

                // The row count is passed along with the rows; no paging happens here, so every
                // matching row is returned.
                return new ejDataModel<EMObject>(results, results.Count);
            }
        }
        /// <summary>
        /// Builds a generic SQL like where expression for SQL databases
        /// </summary>
        /// <param name="localExpression">Local Expression.</param>
        /// <returns>Eg. <c>Column = @p0</c></returns>
        protected string BuildSQLExpression(QueryNode localExpression)
        {
            // Property accesses become bare column names, constants become new parameters, Convert
            // nodes are unwrapped, binary operators join their translated sides and startswith,
            // endswith and substringof become LIKE; any other node kind or function falls through
            // to the warning and returns null.
            using (Tracer tracer = new Tracer())
            {
                tracer.WriteTrace(LogTraceLevel.Debug, string.Format("Process expression of type {0}", localExpression.Kind));

                switch (localExpression.Kind)
                {
                    case QueryNodeKind.Constant:
                        ConstantNode constant = (ConstantNode)localExpression;
                        string constantText;
                        // Special date time handling
                        if(constant.Value is DateTime)
                        {
                            var date = (DateTime)constant.Value;
                            // DateTimes are sent as ISO 8601 strings, so SQL Server converts that
                            // text back to a date independent of the login language.
                            constantText = date.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // Formattable values such as numbers use the invariant culture, so 1.5
                            // stays "1.5"; strings pass through ToString unchanged.
                            constantText = (constant.Value as IFormattable)?.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? constant.Value?.ToString();
                        }
                        // A null constant, as in Name eq null, returns null here, which makes the
                        // enclosing comparison throw ArgumentNullException.
                        if (constantText == null)
                        {
                            return null;
                        }
                        return AddQueryParameter(constantText);
                    case QueryNodeKind.Convert:
                        ConvertNode convertNode = (ConvertNode)localExpression;
                        // Convert nodes appear when the parser promotes types, e.g. an Int32
                        // column compared with a double literal; only the source expression is
                        // emitted.
                        return BuildSQLExpression(convertNode.Source);
                    case QueryNodeKind.BinaryOperator:
                        BinaryOperatorNode binaryOperator = (BinaryOperatorNode)localExpression;
                        string operatorName = null;
                        // AND and OR clear quoteStrings because their sides are predicates, not
                        // values.
                        bool quoteStrings = true;
                        switch (binaryOperator.OperatorKind)
                        {
                            case BinaryOperatorKind.Or:
                                operatorName = "OR";
                                quoteStrings = false;
                                break;
                            case BinaryOperatorKind.And:
                                operatorName = "AND";
                                quoteStrings = false;
                                break;
                            case BinaryOperatorKind.Equal:
                                operatorName = "=";                                
                                break;
                            case BinaryOperatorKind.NotEqual:
                                operatorName = "<>";
                                break;
                            case BinaryOperatorKind.GreaterThan:
                                operatorName = ">";
                                break;
                            case BinaryOperatorKind.GreaterThanOrEqual:
                                operatorName = ">=";
                                break;
                            case BinaryOperatorKind.LessThan:
                                operatorName = "<";
                                break;
                            case BinaryOperatorKind.LessThanOrEqual:
                                operatorName = "<=";
                                break;
                            case BinaryOperatorKind.Add:
                            case BinaryOperatorKind.Divide:
                            case BinaryOperatorKind.Modulo:
                            case BinaryOperatorKind.Multiply:
                            case BinaryOperatorKind.Subtract:
                                // Arithmetic operators throw at once, since the translation has no
                                // SQL form for them.
                                throw new NotImplementedException(String.Format("{0} OData binary operator is not supported", binaryOperator.OperatorKind));
                            default:
                                break;
                        }

                        if (!string.IsNullOrEmpty(operatorName))
                        {
                            // The left side is translated first, so parameters are numbered in
                            // reading order of the filter.
                            var leftPart = BuildSQLExpression(binaryOperator.Left);
                            var rightPart = BuildSQLExpression(binaryOperator.Right);

                            if (leftPart == null)
                            {
                                throw new ArgumentNullException("leftPart", "Unable to parse left part of BinaryOperator");
                            }
                            if (rightPart == null)
                            {
                                throw new ArgumentNullException("rightPart", "Unable to parse right part of BinaryOperator");
                            }

                            // A function call such as startswith compared with a boolean constant
                            // already is a predicate, so it is used directly or negated.
                            var boolConstant = binaryOperator.Right as ConstantNode;
                            if (binaryOperator.Left is SingleValueFunctionCallNode && boolConstant != null && boolConstant.Value is bool
                                && (binaryOperator.OperatorKind == BinaryOperatorKind.Equal || binaryOperator.OperatorKind == BinaryOperatorKind.NotEqual))
                            {
                                // E.g. startswith(Name,'Ab') eq false gives NOT (Name LIKE @p0),
                                // while eq true or ne false gives (Name LIKE @p0).
                                bool matches = (bool)boolConstant.Value == (binaryOperator.OperatorKind == BinaryOperatorKind.Equal);
                                return matches ? "(" + leftPart + ")" : "NOT (" + leftPart + ")";
                            }

                            // A right side that is not one of the collected parameters, such as a
                            // column name, is written between single quotes; parameter names and
                            // AND/OR operands are written unquoted.
                            if (quoteStrings && FindQueryParameter(rightPart) == null)
                            {
                                return String.Format("{0} {1} '{2}'", leftPart, operatorName, rightPart);
                            }
                            else
                            {
                                return String.Format("{0} {1} {2}", leftPart, operatorName, rightPart);
                            }
                        }
                        throw new ArgumentNullException("operatorName", "Unable to parse operator");
                    case QueryNodeKind.SingleValuePropertyAccess:
                        SingleValuePropertyAccessNode singleValueProperty = (SingleValuePropertyAccessNode)localExpression;
                        // The bare name matches a column of derived table T, because the model was
                        // built from the same column list as the SELECT.
                        return singleValueProperty.Property.Name;
                    case QueryNodeKind.SingleValueFunctionCall:
                        SingleValueFunctionCallNode nodeFuncCall = (SingleValueFunctionCallNode)localExpression;

                        switch (nodeFuncCall.Name)
                        {
                            case "substringof":
                                return BuildSQLLikeExpression(nodeFuncCall, "%{0}%");
                            case "startswith":
                                return BuildSQLLikeExpression(nodeFuncCall, "{0}%");
                            case "endswith":
                                return BuildSQLLikeExpression(nodeFuncCall, "%{0}");
                            case "tolower":
                                // The argument is emitted without any lowering, so case handling
                                // rests on the column's collation.
                                return BuildSQLExpression(nodeFuncCall.Arguments.FirstOrDefault());
                        }

                        // An unknown function name reaches the warning below and yields null.
                        break;
                }
                tracer.WriteTrace(LogTraceLevel.Warn, "OData expression of kind {0} not supported", localExpression.Kind);
            }
            return null;
        }

        /// <summary>
        /// Adds a query parameter holding the given value.
        /// </summary>
        /// <param name="value">The parameter value.</param>
        /// <returns>The name of the parameter, eg. <c>@p0</c></returns>
        private string AddQueryParameter(string value)
        {
            // The first value becomes @p0, the next @p1, and so on; every value is stored as a
            // string.
            string name = "@p" + queryParameters.Count;
            queryParameters.Add(new SqlParameter(name, value));
            return name;
        }

        /// <summary>
        /// Finds a query parameter by its name.
        /// </summary>
        /// <param name="name">The parameter name.</param>
        /// <returns>The parameter or <c>null</c></returns>
        private SqlParameter FindQueryParameter(string name)
        {
            // Tells a parameter placeholder from other SQL text; a column name or any other
            // fragment gives null.
            return queryParameters.FirstOrDefault(p => p.ParameterName == name);
        }

        /// <summary>
        /// Builds a like expression.
        /// </summary>
        /// <param name="nodeFuncCall">Expression for the like comparison.</param>
        /// <param name="format">The format, {0} will be repaced.</param>
        /// <returns>Builds so something like <c>Column LIKE @p0</c></returns>
        private string BuildSQLLikeExpression(SingleValueFunctionCallNode nodeFuncCall, string format)
        {
            using (Tracer tracer = new Tracer())
            {
                var args = nodeFuncCall.Arguments.ToList();
                // The constant argument is taken as the pattern wherever it stands, so
                // substringof('Ab',Name) and startswith(Name,'Ab') both work.
                QueryNode rightArg = args.Where(a => a is ConstantNode).FirstOrDefault();

                if (rightArg == null)
                {
                    // Without any constant the second argument is used as the pattern; a call with
                    // fewer than two arguments then throws ArgumentOutOfRangeException.
                    rightArg = args[1];
                }

                QueryNode leftArg = args.Where(a => a != rightArg).FirstOrDefault();


                String rightArgText = BuildSQLExpression(rightArg);
                var leftArgText = BuildSQLExpression(leftArg);

                SqlParameter rightParameter = FindQueryParameter(rightArgText);
                if (rightParameter != null)
                {
                    // The stored value is wrapped with the format, e.g. startswith with 'Ab' turns
                    // @p0 from "Ab" into "Ab%", giving Name LIKE @p0.
                    rightParameter.Value = String.Format(format, rightParameter.Value);
                    return leftArgText + " LIKE " + rightArgText;
                }

                // A pattern that is not a parameter, such as a column name Other, is placed in a
                // quoted literal, e.g. '%Other%' for substringof.
                String printedRightText = String.Format(format, rightArgText);

                return leftArgText + " LIKE '" + printedRightText + "'";
            }
        }

        /// <summary>
        /// Tests the connection using the configuration of the query
        /// </summary>
        /// <returns>A list of detected column names</returns>
        public List<string> TestConnection()
        {
            List<string> result = new List<string>();
            using (SqlConnection connection = new SqlConnection(config.SQLConnectionString))
            {
                
                connection.Open();
                // Runs the configured query unchanged, without the projection, filter or ordering
                // that GetData adds.
                SqlCommand command = new SqlCommand(config.SQLQuery, connection);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // Only the result metadata is read: the column names in result order, with no
                    // rows fetched.
                    result = Enumerable.Range(0, reader.FieldCount)
                        .Select(reader.GetName)
                        .ToList();
                }
            }
            return result;
        }
    }
}
