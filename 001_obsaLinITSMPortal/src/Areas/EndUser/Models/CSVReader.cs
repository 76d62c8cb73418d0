/*
 * Loads the CSV file named in the configuration into EMObject records keyed by header names, plus
 * a "$Id$" entry, and returns them with their count. An optional OData filter is parsed into a
 * tree. BuildCSVExpression walks that tree and, for each supported string function, records a
 * case-insensitive predicate per column in a dictionary. GetData keeps a row when any of those
 * predicates matches. An optional single-property OData orderby then sorts the kept rows. Parsing
 * uses the Model and EdmType that the reader is built with.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using static obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel.GridFieldConfiguration;
using LumenWorks.Framework.IO.Csv;
using Microsoft.Data.OData.Query;
using Microsoft.Data.OData.Query.SemanticAst;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Data.Edm;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class CSVReader : QuerebleReader
    {
        /// <summary>
        /// Checked once in the constructor; the file is reopened and read from the start on every
        /// GetData call.
        /// </summary>
        private FileInfo csvFileInfo;
        public CSVReader(ExternalQueryFieldConfiguration config) : base(config)
        {
            csvFileInfo = new FileInfo(config.CSVPath);
            // Fails at construction, so a reader never exists for a path that was missing at that
            // moment.
            if (!csvFileInfo.Exists) throw new FileNotFoundException("Unable to find CSV file", config.CSVPath);
        }

        /// <summary>
        /// Reads every row into memory, filters while reading, then sorts; no skip or top paging is
        /// applied here.
        /// </summary>
        public ejDataModel<EMObject> GetData(ODataQueryParams queryParams)
        {
            using (Tracer trcr = new Tracer())
            {
                //Read CSV file
                using (CachedCsvReader csvReader = new CachedCsvReader(new StreamReader(csvFileInfo.FullName), config.CSVHasHeaders, config.CSVDelimiter))
                {
                    List<EMObject> allRecords = new List<EMObject>();

                    foreach (var col in config.Columns)
                    {
                        // Columns are added in configuration order, and their types come from
                        // mapping each PropertyType through InsancePickerColumn.ColumnTypeMapping.
                        csvReader.Columns.Add(new Column() { Name = col.PropertyName, Type = InsancePickerColumn.ColumnTypeMapping[col.PropertyType] });
                    }

                    string[] loadedHeaders = csvReader.GetFieldHeaders();

                    // Stops before any row is read when the header count and the field count
                    // disagree.
                    if (loadedHeaders.Length != csvReader.FieldCount) throw new Exception(string.Format("Number of columns ({0}) doesn't match loaded CSV ({1}). Please check configuration", loadedHeaders.Length, csvReader.FieldCount));

                    //Check filter parameter, if exists
                    Dictionary<string, Func<string, bool>> compareDic = null;
                    // compareDic stays null without a filter, and the null tells the row loop to
                    // keep every record.
                    if (!string.IsNullOrEmpty(queryParams.Filter))
                    {
                        FilterClause clause = Microsoft.Data.OData.Query.ODataUriParser.ParseFilter(queryParams.Filter, Model, EdmType);
                        compareDic = new Dictionary<string, Func<string, bool>>();
                        BuildCSVExpression(clause.Expression, compareDic);
                    }

                    while (csvReader.ReadNextRecord())
                    {
                        EMObject record = new EMObject();
                        int recordId = 0;
                        for (int i = 0; i < loadedHeaders.Length; i++)
                        {
                            // The id is the XOR of the field hash codes, using the header's hash
                            // for a null field. XOR ignores order, and equal values cancel: two
                            // fields "a","a" give 0, as does an empty row set of cancelling pairs.
                            recordId ^= csvReader[i]?.GetHashCode() ??  loadedHeaders[i].GetHashCode();
                            record.Add(loadedHeaders[i], csvReader[i]);
                        }
                        // Added after the columns, so a CSV header literally named "$Id$" would
                        // collide with this key.
                        record.Add("$Id$", new EMObjectData() { Value = recordId });
                        if (compareDic != null)
                        {
                            // Predicates for different columns are OR-ed. For
                            // substringof('ab',Name) or startswith(City,'X'), a row is kept if
                            // Name contains "ab" or City starts with "X". The loop stops at the
                            // first match.
                            bool anyF = false;
                            foreach (string col_name in compareDic.Keys)
                            {
                                // The column value is read back with as string, so a value held as
                                // another type arrives as null.
                                anyF = anyF || compareDic[col_name](record[col_name] as string);
                                if (anyF) break;
                            }
                            if (anyF) allRecords.Add(record);
                        }
                        else
                        {
                            allRecords.Add(record);
                        }
                    }

                    //Apply order by parameter
                    if (!string.IsNullOrEmpty(queryParams.OrderBy))
                    {
                        trcr.WriteTrace(LogTraceLevel.Debug, "Try to parse OrderBy clause: '{0}'", queryParams.OrderBy);
                        OrderByClause ast = Microsoft.Data.OData.Query.ODataUriParser.ParseOrderBy(queryParams.OrderBy, Model, EdmType);
                        // Only a bare property is sorted on; any other orderby expression leaves
                        // rows in file order.
                        if (ast.Expression.Kind == QueryNodeKind.SingleValuePropertyAccess)
                        {
                            var node = (SingleValuePropertyAccessNode)ast.Expression;
                            string columnName = node.Property.Name;
                            if (ast.Direction == Microsoft.Data.OData.Query.OrderByDirection.Ascending)
                                allRecords = allRecords.OrderBy(f => f[columnName]).ToList();
                            else
                                allRecords = allRecords.OrderByDescending(f => f[columnName]).ToList();
                        }
                    }

                    // The total passed is the filtered row count, equal to the list length because
                    // nothing is paged.
                    return new ejDataModel<EMObject>(allRecords, allRecords.Count);
                }
            }
        }

        /// <summary>
        /// Returns leaf text: constant values and property names. It returns "" after registering a
        /// string-function predicate in compareDic, and null for nodes it does not handle.
        /// Registration is a side effect, so the return value of the top-level call is ignored by
        /// GetData.
        /// </summary>
        protected string BuildCSVExpression(QueryNode localExpression, Dictionary<string, Func<string, bool>> compareDic)
        {
            using (Tracer trcr = new Tracer())
            {
                trcr.WriteTrace(LogTraceLevel.Debug, string.Format("Process expression of type {0}", localExpression.Kind));
                switch (localExpression.Kind)
                {
                    case QueryNodeKind.Constant:
                        ConstantNode constNode = (ConstantNode)localExpression;
                        string strVal;
                        if (constNode.Value is DateTime)
                        {
                            var dtVal = (DateTime)constNode.Value;
                            // DateTime constants are formatted with the en-US culture so their
                            // text does not depend on the server culture; other constants use
                            // their own ToString.
                            strVal = dtVal.ToString(new System.Globalization.CultureInfo("en-US"));
                        }
                        else strVal = constNode.Value?.ToString();
                        return strVal;
                    case QueryNodeKind.Convert:
                        ConvertNode convNode = (ConvertNode)localExpression;
                        // Type conversions are unwrapped, so the inner property name or constant
                        // is returned unchanged.
                        return BuildCSVExpression(convNode.Source, compareDic);
                    case QueryNodeKind.BinaryOperator:
                        var binOperNode = (BinaryOperatorNode)localExpression;
                        switch (binOperNode.OperatorKind)
                        {
                            case BinaryOperatorKind.Or:
                                // Both sides only register predicates; after the break, control
                                // reaches the warning trace and returns null, which GetData does
                                // not use.
                                BuildCSVExpression(binOperNode.Left, compareDic);
                                BuildCSVExpression(binOperNode.Right, compareDic);
                                break;
                            case BinaryOperatorKind.And:
                            case BinaryOperatorKind.Equal:
                            case BinaryOperatorKind.NotEqual:
                            case BinaryOperatorKind.GreaterThan:
                            case BinaryOperatorKind.GreaterThanOrEqual:
                            case BinaryOperatorKind.LessThan:
                            case BinaryOperatorKind.LessThanOrEqual:
                            case BinaryOperatorKind.Add:
                            case BinaryOperatorKind.Subtract:
                            case BinaryOperatorKind.Multiply:
                            case BinaryOperatorKind.Divide:
                            case BinaryOperatorKind.Modulo:
                                // And and every comparison or arithmetic operator listed here
                                // abort the whole query rather than being skipped.
                                throw new NotImplementedException(string.Format("{0} OData binary operator is not supported for CSV", binOperNode.OperatorKind));
                        }
                        break;
                    case QueryNodeKind.SingleValuePropertyAccess:
                        var propNode = (SingleValuePropertyAccessNode)localExpression;
                        // Yields the column name that GetLeftPartName uses as the dictionary key.
                        return propNode.Property.Name;
                    case QueryNodeKind.SingleValueFunctionCall:
                        //literally, the only function supported is substringof
                        var nodeFuncCall = (SingleValueFunctionCallNode)localExpression;
                        string val;
                        switch (nodeFuncCall.Name)
                        {
                            case "substringof":
                                // In substringof(needle, haystack), GetLeftPartName finds the
                                // constant wherever it sits, so val is the needle and propName the
                                // column. The lambda captures val from this branch.
                                string propName = GetLeftPartName(nodeFuncCall, out val);
                                // A second condition on the same column is OR-ed with the one
                                // already recorded for it.
                                AddCondition(compareDic, propName, (input) => input.IndexOf(val, StringComparison.InvariantCultureIgnoreCase) >= 0);
                                return "";
                            case "startswith":
                                string spropName = GetLeftPartName(nodeFuncCall, out val);
                                AddCondition(compareDic, spropName, (input) => input.StartsWith(val, StringComparison.InvariantCultureIgnoreCase));
                                return "";
                            case "endswith":
                                string epropName = GetLeftPartName(nodeFuncCall, out val);
                                AddCondition(compareDic, epropName, (input) => input.EndsWith(val, StringComparison.InvariantCultureIgnoreCase));
                                return "";
                            case "tolower":
                                // Only the argument is passed on, which is enough because every
                                // predicate already compares case-insensitively.
                                return BuildCSVExpression(nodeFuncCall.Arguments.FirstOrDefault(), compareDic);
                        }                        
                        // Any other function name ends at the warning below and contributes no
                        // predicate.
                        break;
                }

                trcr.WriteTrace(LogTraceLevel.Warn, "OData expression of kind {0} not supported", localExpression.Kind);
                return null;
            }
        }

        /// <summary>
        /// Splits a two-argument call into column name and constant text. For
        /// substringof('ab',tolower(Name)), the ConstantNode 'ab' becomes val, and the tolower call
        /// resolves recursively to "Name".
        /// </summary>
        private string GetLeftPartName(SingleValueFunctionCallNode nodeFuncCall, out string val)
        {
            using (Tracer trcr = new Tracer())
            {
                List<QueryNode> nodes = nodeFuncCall.Arguments.ToList();
                QueryNode rightArg = nodes.Where(a => a is ConstantNode).FirstOrDefault();
                // With no ConstantNode among the arguments, the second argument is taken as the
                // value, which needs at least two arguments.
                if (rightArg == null) rightArg = nodes[1];
                QueryNode leftArg = nodes.Where(a => a != rightArg).FirstOrDefault();
                // A null dictionary is passed because these arguments are expected to be leaves
                // that register nothing.
                string propName = BuildCSVExpression(leftArg, null);
                val = BuildCSVExpression(rightArg, null);
                return propName;
            }
        }

        /// <summary>
        /// Each new predicate wraps the previous closure, so three substringof conditions on Name
        /// evaluate as ((a || b) || c) from left to right with short-circuiting.
        /// </summary>
        private static void AddCondition(Dictionary<string, Func<string, bool>> compareDic, string propName, Func<string, bool> cond)
        {
            Func<string, bool> existing;
            if (compareDic.TryGetValue(propName, out existing))
                compareDic[propName] = (input) => existing(input) || cond(input);
            else
                compareDic.Add(propName, cond);
        }
    }
}
