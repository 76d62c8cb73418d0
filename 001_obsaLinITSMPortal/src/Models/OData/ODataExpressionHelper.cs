/*
 * Translates OData query options into criteria XML for the Microsoft.EnterpriseManagement API and
 * into a SQL-like text query. BuildFilterExpression parses a $filter string against the EDM model
 * on a separate task under en-US culture, using ParseFilterSafe. When asked, ParseFilterSafe
 * rewrites the filter to drop comparisons on properties the model lacks. BuildExpression then
 * walks the resulting query-node tree recursively, delegating wildcard patterns to
 * BuildLikeExpression and comparison shells to BuildSimpleExpression, and the result is merged
 * into an existing criteria document. The static GetFormattedString walks the same node kinds but
 * emits text instead of XML. The model and target class or type projection fields are shared by
 * all of these and are not assigned here, so they must be set before any parsing.
 */
using Microsoft.Data.Edm;
using Microsoft.Data.OData;
using Microsoft.Data.OData.Query;
using Microsoft.Data.OData.Query.SemanticAst;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using obsaLin.ITSMPortal.OData;
using System.Globalization;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using Microsoft.EnterpriseManagement.Configuration;
using ODataQueryParser = Microsoft.Data.OData.Query.ODataUriParser;

namespace obsaLin.ITSMPortal.Models.OData
{
    /// <summary>
    /// Base for OData-to-criteria translation; it declares no abstract members, so subclasses
    /// supply state, not behaviour, and the model is exposed read-only through Model.
    /// </summary>
    public abstract class ODataExpressionHelper
    {
        private SingleValueNode expression;
        /// <summary>
        /// Model the OData parser resolves names against; its EdmType is the entity type every
        /// filter and select is parsed for.
        /// </summary>
        protected ODataEMOModel model;
        /// <summary>
        /// Class or type projection that property accesses are resolved against in BuildExpression;
        /// any other type, including null, makes property translation throw NotSupportedException.
        /// </summary>
        protected ManagementPackElement targetClassOrTypeprojection;

        public ODataEMOModel Model { get { return model; } }

        public ODataExpressionHelper(SingleValueNode expression)
        {
            this.expression = expression;
        }

        protected ODataExpressionHelper() { }

        /// <summary>
        /// Parse $select and $expand filters of odata request
        /// </summary>
        /// <param name="inputSelect">$select value</param>
        /// <param name="inputExpand">$expand value</param>
        public void ParseSelect(string inputSelect, string inputExpand)
        {
            // The Tracer scope covers the whole method, including the early return.
            using (Tracer trace = new Tracer("ParseSelect"))
            {
                // Without $select nothing is parsed, even when $expand is given.
                if (string.IsNullOrEmpty(inputSelect))
                {
                    return;
                }
                // The parser is built with a fixed service root; only the model and model.EdmType
                // matter for parsing $select and $expand.
                ODataQueryParser q = new ODataQueryParser(model, new Uri("http://obsalin"));
                // An invalid select or expand clause makes the parser throw, and the exception
                // leaves this method unhandled.
                SelectExpandClause exp = q.ParseSelectAndExpand(inputSelect, inputExpand, model.EdmType, null);
            }
        }

        /// <summary>
        /// Parses a filter against the model and, when removeNotFound is set, retries after
        /// neutralising comparisons on properties the parser reports as missing. Each retry
        /// recurses with the rewritten string, so one unknown property is removed per round, until
        /// parsing succeeds or no rewrite applies, in which case the original ODataException is
        /// rethrown.
        /// </summary>
        private FilterClause ParseFilterSafe(string input, bool removeNotFound)
        {
            // Parsing runs on its own task, so the culture assignment below lands on that task's
            // thread and not on the caller's.
            TaskFactory<FilterClause> taskFactory = new TaskFactory<FilterClause>();
            Task<FilterClause> task = taskFactory.StartNew(() =>
            {
                // Pins parsing to en-US culture regardless of the culture the request arrived
                // with.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                FilterClause res = null;
                try
                {
                    res = ODataQueryParser.ParseFilter(input, model, model.EdmType);
                }
                catch (ODataException e)
                {
                    // With removeNotFound off, res stays null and the exception is rethrown below.
                    if (removeNotFound)
                    {
                        // Only the parser's missing-property message for the EMObject type is
                        // handled; group 1 captures the property name the filter used.
                        System.Text.RegularExpressions.Match match = new System.Text.RegularExpressions.Regex(@"Could not find a property named '(.+?)' on type 'obsaLin.ITSMPortal.Shared.EMO.EMObject'\.", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Match(e.Message);
                        if (match.Success)
                        {
                            string propName = match.Groups[1].Value;
                            // ObjectStatus gets a dedicated rewrite; if that rewrite changes
                            // nothing, retrying would repeat the same failure forever, so the
                            // error is rethrown.
                            if (propName == "ObjectStatus")
                            {
                                string replacedInput = ReplaceObjectStatusCriteria(input);
                                if (replacedInput == input)
                                {
                                    throw;
                                }
                                input = replacedInput;
                            }
                            else
                            {
                                // Three alternatives: a two-argument function with the literal
                                // first, e.g. substringof('x', Foo/Value); the same with the
                                // literal second, e.g. startswith(Foo/Value, 'x'); or a comparison
                                // Foo/Value op operand, including any trailing whitespace. Path
                                // segments between the property and /Value are allowed.
                                System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"(?'func'\w+)\('[^']*?',\s*?" + propName + @"(\/\w+)*?\/Value\)|(?'func'\w+)\(" + propName + @"(\/\w+)*?\/Value\,\s*?'[^']*?'\)|" + propName + @"(\/\w+)*?\/Value\s+(\w+?)\s+('.*?'|[^'].+?)(?:\s|$)");
                                var regMatch = reg.Match(input);
                                // If no clause references the property in a recognised form, it
                                // cannot be removed and the parser error stands.
                                if (!regMatch.Success)
                                {
                                    throw;
                                }
                                // The func group only succeeds for the two function forms; the
                                // replacement text for every match is chosen from the first match.
                                if (regMatch.Groups["func"].Success)
                                {
                                    // The function keeps its name but gets two fixed literals,
                                    // e.g. startswith(Foo/Value, 'x') becomes startswith('0',
                                    // '1'), so the property no longer appears in the filter.
                                    input = reg.Replace(input, @" " + regMatch.Groups["func"].Value + @"('0', '1') ");
                                }
                                else
                                {
                                    // The comparison becomes a false condition, e.g. "Foo/Value eq
                                    // 'x' and Bar/Value eq 'y'" becomes " 1 ne 1 and Bar/Value eq
                                    // 'y'", keeping the rest of the filter parseable.
                                    input = reg.Replace(input, @" 1 ne 1 ");
                                }
                            }
                            // Retries with the rewritten filter; another unknown property triggers
                            // another round of the same handling.
                            res = ParseFilterSafe(input, removeNotFound);
                        }
                    }
                    // Reached with null when the error was not handled; a bare throw keeps the
                    // original exception and its stack.
                    if (res == null)
                    {
                        throw;
                    }
                }
                return res;
            });
            // Blocks until parsing ends; GetAwaiter().GetResult() rethrows the task's own
            // exception rather than an AggregateException.
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Replaces one specific ObjectStatus not-equal comparison with the always-true 1 eq 1.
        /// Input without that exact comparison comes back unchanged, which ParseFilterSafe uses to
        /// detect that nothing could be rewritten.
        /// </summary>
        private string ReplaceObjectStatusCriteria(string input)
        {
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"ObjectStatus\/Value\s+ne\s+guid'47101e64-237f-12c8-e3f5-ec5a665412fb'");
            if (!reg.IsMatch(input))
            {
                return input;
            }
            return reg.Replace(input, @"1 eq 1");
        }

        /// <summary>
        /// Build criteria expression for Microsoft.EnterpriseManagement API
        /// </summary>
        /// <param name="inputCriteria">Core criteria used as basis for the added filter</param>
        /// <param name="filterValue">OData filter expression</param>
        /// <returns></returns>
        public string BuildFilterExpression(string inputCriteria, string filterValue, bool removeNotFound)
        {
            // Combines an OData $filter with existing criteria XML: the filter is parsed,
            // translated by BuildExpression, and ANDed with any expression already under Criteria.
            // Every failure inside is logged and rethrown as a plain Exception naming the filter
            // and model.TargetTypeName, with the cause as InnerException.
            using (Tracer trace = new Tracer("BuildFilterExpression"))
            {
                string tmpFilter;
                // An empty filter returns inputCriteria untouched, which may itself be null or
                // empty.
                if (string.IsNullOrEmpty(filterValue))
                {
                    return inputCriteria;
                }
                try
                {
                    XmlDocument xmlDocCriteria = new XmlDocument();
                    // Missing criteria start from the Constants.EmpltyCriteria template, which
                    // must contain a Criteria element in Constants.CoreCriteriaNamespace for the
                    // append below to work.
                    xmlDocCriteria.LoadXml(string.IsNullOrEmpty(inputCriteria) ? Constants.EmpltyCriteria : inputCriteria);
                    XmlNamespaceManager xmlNamespaceMgr = new XmlNamespaceManager(xmlDocCriteria.NameTable);
                    xmlNamespaceMgr.AddNamespace("x", Constants.CoreCriteriaNamespace);
                    XmlNode criteriaNode = xmlDocCriteria.SelectSingleNode("//x:Criteria", xmlNamespaceMgr);
                    // Only the first Expression directly under a Criteria element is captured; it
                    // becomes the second operand of the And built below.
                    XmlNode outerEpression = xmlDocCriteria.SelectSingleNode("//x:Criteria/x:Expression", xmlNamespaceMgr);
                    // The escaped filter is what gets parsed, while filterValue itself is kept for
                    // log and error messages.
                    tmpFilter = EdmEmoDataType.EscapePropertyName(filterValue);
                    trace.WriteTrace(LogTraceLevel.Debug, "Try to parse filter '{0}'", filterValue);
                    FilterClause filter = null;
                    var taskFactory = new TaskFactory<FilterClause>();
                    // This outer task wraps ParseFilterSafe; task.Wait surfaces its failures as
                    // AggregateException, which the catch below wraps again.
                    using (var task = taskFactory.StartNew(() =>
                    {
                        System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                        return ParseFilterSafe(tmpFilter, removeNotFound);
                    }))
                    {
                        task.Wait();
                        filter = task.Result;
                    }
                    XmlNode currExpression = BuildExpression(filter.Expression, xmlDocCriteria);
                    // A null root, e.g. an unsupported function at top level, cannot be merged and
                    // is reported as a failure.
                    if (currExpression == null)
                    {
                        throw new Exception("Unable to build expression for filter value '" + filterValue + "' for type " + model.TargetTypeName);
                    }
                    // With no existing expression, the new one goes straight under Criteria.
                    if (outerEpression == null)
                    {
                        criteriaNode.AppendChild(currExpression);
                    }
                    else
                    {
                        // Builds Criteria/Expression/And holding the new expression first and the
                        // existing one second.
                        XmlElement tmpExpression = xmlDocCriteria.CreateElement("Expression", Constants.CoreCriteriaNamespace);
                        XmlElement andNode = xmlDocCriteria.CreateElement("And", Constants.CoreCriteriaNamespace);
                        andNode.AppendChild(currExpression);
                        tmpExpression.AppendChild(andNode);
                        criteriaNode.AppendChild(tmpExpression);
                        // AppendChild on a node already in the document moves it, so the old
                        // expression leaves Criteria and only the And wrapper remains there.
                        andNode.AppendChild(outerEpression);
                    }
                    trace.WriteTrace(LogTraceLevel.Debug, "Resulted criteria:\r\n{0}", xmlDocCriteria.OuterXml);
                    return xmlDocCriteria.OuterXml;
                }
                catch (Exception ex)
                {
                    // Braces are stripped from the criteria text before it is logged;
                    // inputCriteria may be null here, hence the null-conditional.
                    trace.WriteExceptionTrace(ex, "Unable to parse filter expression '" + filterValue + "' for criteria\r\n" + inputCriteria?.Replace("{", "").Replace("}", ""));
                    throw new Exception("Unable to parse filter value '" + filterValue + "' for type " + model.TargetTypeName, ex);
                }
            }
        }

        /// <summary>
        /// Recursively translates one query node into a criteria node created in xmlDocCriteria but
        /// not attached; callers attach it. Returns null for an untyped null literal and for
        /// unsupported node kinds or functions. Throws for arithmetic operators, a missing left
        /// operand or an unsupported target type.
        /// </summary>
        protected XmlNode BuildExpression(QueryNode localExpression, XmlDocument xmlDocCriteria)
        {
            using (Tracer trace = new Tracer())
            {
                trace.WriteTrace(LogTraceLevel.Debug, string.Format("Process expression of type {0}", localExpression.Kind));
                switch (localExpression.Kind)
                {
                    case QueryNodeKind.Constant:
                        ConstantNode constantNode = (ConstantNode)localExpression;
                        // An untyped null literal yields no node, and BuildSimpleExpression reads
                        // the null right side as an IsNull or IsNotNull test; a typed null instead
                        // gets an empty Value element.
                        if (constantNode.TypeReference == null && constantNode.Value == null)
                        {
                            return null;
                        }
                        XmlNode node = xmlDocCriteria.CreateElement("Value", Constants.CoreCriteriaNamespace);
                        if (constantNode.Value is DateTime)
                        {
                            // Dates use en-US formatting independent of the thread culture; all
                            // other values use their own ToString.
                            node.InnerText = ((DateTime)constantNode.Value).ToString(new CultureInfo("en-US"));
                        }
                        else
                        {
                            node.InnerText = constantNode.Value?.ToString();
                        }
                        return node;

                    // Type conversions inserted by the parser are dropped, and only the converted
                    // operand is translated.
                    case QueryNodeKind.Convert:
                        ConvertNode convertNode = (ConvertNode)localExpression;
                        return BuildExpression(convertNode.Source, xmlDocCriteria);

                    case QueryNodeKind.BinaryOperator:
                        {
                            BinaryOperatorNode binaryOperatorNode = (BinaryOperatorNode)localExpression;
                            XmlNode res = xmlDocCriteria.CreateElement("Expression", Constants.CoreCriteriaNamespace);
                            XmlNode node2;
                            string operatorName = null;
                            // simpleExpr separates comparisons, which go through
                            // BuildSimpleExpression, from And and Or, which nest both translated
                            // sides directly.
                            bool simpleExpr = true;
                            switch (binaryOperatorNode.OperatorKind)
                            {
                                case BinaryOperatorKind.Or:
                                    operatorName = "Or";
                                    simpleExpr = false;
                                    break;
                                case BinaryOperatorKind.And:
                                    operatorName = "And";
                                    simpleExpr = false;
                                    break;
                                case BinaryOperatorKind.Equal:
                                case BinaryOperatorKind.NotEqual:
                                    // The enum names Equal and NotEqual are used verbatim as
                                    // criteria operator names.
                                    operatorName = binaryOperatorNode.OperatorKind.ToString();
                                    break;
                                case BinaryOperatorKind.GreaterThan:
                                    operatorName = "Greater";
                                    break;
                                case BinaryOperatorKind.GreaterThanOrEqual:
                                    operatorName = "GreaterEqual";
                                    break;
                                case BinaryOperatorKind.LessThan:
                                    operatorName = "Less";
                                    break;
                                case BinaryOperatorKind.LessThanOrEqual:
                                    operatorName = "LessEqual";
                                    break;
                                case BinaryOperatorKind.Add:
                                case BinaryOperatorKind.Subtract:
                                case BinaryOperatorKind.Multiply:
                                case BinaryOperatorKind.Divide:
                                case BinaryOperatorKind.Modulo:
                                    throw new NotImplementedException(string.Format("{0} OData binary operator is not supported", binaryOperatorNode.OperatorKind));
                            }
                            // If no operator name was set, the empty Expression element is
                            // returned as is.
                            if (!string.IsNullOrEmpty(operatorName))
                            {
                                // Если это функция, сравниваемая с false
                                SingleValueFunctionCallNode leftSingleValueFunctionCallNode = binaryOperatorNode.Left as SingleValueFunctionCallNode;
                                // A string function compared with the constant false becomes a
                                // NotLike expression. The comparison operator is not checked here,
                                // so any operator against false takes this path. A comparison
                                // against true becomes a Like expression.
                                if (leftSingleValueFunctionCallNode != null)
                                {
                                    var constantNodeRight = binaryOperatorNode.Right as ConstantNode;
                                    if (constantNodeRight != null)
                                    {
                                        var boolVal = constantNodeRight.Value as bool?;
                                        if (boolVal.HasValue)
                                        {
                                            return BuildExpressionFromFunction(xmlDocCriteria, leftSingleValueFunctionCallNode, boolVal.Value == false);
                                        }
                                    }
                                }

                                // The right side may be null, from a null literal; the left side
                                // may not, and a null there fails the whole filter.
                                XmlNode leftPart = BuildExpression(binaryOperatorNode.Left, xmlDocCriteria);
                                XmlNode rightPart = BuildExpression(binaryOperatorNode.Right, xmlDocCriteria);
                                if (leftPart == null)
                                {
                                    throw new ArgumentNullException("leftPart", "Unable to parse left part of BinaryOperator");
                                }
                                if (simpleExpr)
                                {
                                    res = BuildSimpleExpression(xmlDocCriteria, leftPart, rightPart, operatorName);
                                }
                                else
                                {
                                    // And and Or become Expression/And or Expression/Or with both
                                    // operands as children, e.g. a eq 1 and b eq 2 gives
                                    // Expression/And holding two Expression elements.
                                    XmlNode andNode = xmlDocCriteria.CreateElement(operatorName, Constants.CoreCriteriaNamespace);
                                    res.AppendChild(andNode);
                                    node2 = andNode.AppendChild(leftPart);
                                    node2 = andNode.AppendChild(rightPart);
                                }
                            }
                            return res;
                        }
                    case QueryNodeKind.UnaryOperator:
                        // Unary nodes wrap their operand in an element named after
                        // UnaryOperatorKind, e.g. not X gives Expression/Not with X's translation
                        // inside.
                        XmlNode resNotExp = xmlDocCriteria.CreateElement("Expression", Constants.CoreCriteriaNamespace);
                        UnaryOperatorNode unaryOperatorNode = (UnaryOperatorNode)localExpression;
                        XmlNode unaryNode = xmlDocCriteria.CreateElement(unaryOperatorNode.OperatorKind.ToString(), Constants.CoreCriteriaNamespace);
                        XmlNode unaryOperandNode = BuildExpression(unaryOperatorNode.Operand, xmlDocCriteria);
                        unaryNode.AppendChild(unaryOperandNode);
                        resNotExp.AppendChild(unaryNode);
                        return resNotExp;

                    case QueryNodeKind.SingleValuePropertyAccess:
                        SingleValuePropertyAccessNode propNode = (SingleValuePropertyAccessNode)localExpression;
                        string propName = null;
                        // Properties declared on an EdmEmoDataType are addressed by its FullPath;
                        // other EDM properties by their plain name.
                        if (propNode.Property.DeclaringType is EdmEmoDataType)
                        {
                            propName = (propNode.Property.DeclaringType as EdmEmoDataType).FullPath;
                        }
                        else
                        {
                            propName = propNode.Property.Name;
                        }
                        // XmlHelper builds the criteria property element, and the overload depends
                        // on whether the target is a class or a type projection.
                        if (targetClassOrTypeprojection is ManagementPackClass)
                        {
                            return XmlHelper.Instance.GetCriteriaPropertyElement(propName, targetClassOrTypeprojection as ManagementPackClass, xmlDocCriteria);
                        }
                        else if (targetClassOrTypeprojection is ManagementPackTypeProjection)
                        {
                            return XmlHelper.Instance.GetCriteriaPropertyElement(propName, targetClassOrTypeprojection as ManagementPackTypeProjection, xmlDocCriteria);
                        }
                        throw new NotSupportedException(string.Format("Type {0} is not supported for targetClassOrTypeprojection", targetClassOrTypeprojection?.GetType().FullName));

                    case QueryNodeKind.SingleValueFunctionCall:
                        SingleValueFunctionCallNode nodeFuncCall = (SingleValueFunctionCallNode)localExpression;
                        return BuildExpressionFromFunction(xmlDocCriteria, nodeFuncCall);
                }
                // Other node kinds return null, which callers treat as a failure of the enclosing
                // part.
                trace.WriteTrace(LogTraceLevel.Warn, "OData expression of kind {0} not supported", localExpression.Kind);
                return null;
            }
        }

        /// <summary>
        /// Wraps a comparison in an Expression element. A null right part, from comparing with
        /// null, becomes a UnaryExpression in which NotEqual maps to IsNotNull and every other
        /// operator to IsNull, so even Foo gt null is tested as IsNull. Otherwise a
        /// SimpleExpression holds left value, operator and right value in that order.
        /// </summary>
        private XmlNode BuildSimpleExpression(XmlDocument xmlDocCriteria, XmlNode leftPart, XmlNode rightPart, string operatorName)
        {
            using (new Tracer())
            {
                XmlNode res = xmlDocCriteria.CreateElement("Expression", Constants.CoreCriteriaNamespace);
                if (rightPart == null)
                {
                    XmlNode uExpr = res.AppendChild(xmlDocCriteria.CreateElement("UnaryExpression", Constants.CoreCriteriaNamespace));
                    XmlNode uValueExpr = uExpr.AppendChild(xmlDocCriteria.CreateElement("ValueExpression", Constants.CoreCriteriaNamespace));
                    uValueExpr.AppendChild(leftPart);
                    XmlNode uExprOperator = uExpr.AppendChild(xmlDocCriteria.CreateElement("Operator", Constants.CoreCriteriaNamespace));
                    uExprOperator.InnerText = operatorName == "NotEqual" ? "IsNotNull" : "IsNull";
                }
                else
                {
                    XmlNode sExpr = res.AppendChild(xmlDocCriteria.CreateElement("SimpleExpression", Constants.CoreCriteriaNamespace));
                    XmlNode vExprL = sExpr.AppendChild(xmlDocCriteria.CreateElement("ValueExpressionLeft", Constants.CoreCriteriaNamespace));
                    vExprL.AppendChild(leftPart);
                    XmlNode sExprOperator = sExpr.AppendChild(xmlDocCriteria.CreateElement("Operator", Constants.CoreCriteriaNamespace));
                    sExprOperator.InnerText = operatorName;
                    XmlNode vExprR = sExpr.AppendChild(xmlDocCriteria.CreateElement("ValueExpressionRight", Constants.CoreCriteriaNamespace));
                    XmlNode valueRightPart = vExprR.AppendChild(rightPart);
                }
                return res;
            }
        }

        /// <summary>
        /// Maps string functions to criteria: substringof, startswith and endswith become Like
        /// patterns, or NotLike when useNotOperator is set. tolower is dropped, and only its first
        /// argument is translated. Any other function logs a warning and returns null.
        /// </summary>
        private XmlNode BuildExpressionFromFunction(XmlDocument xmlDocCriteria, SingleValueFunctionCallNode nodeFuncCall, bool useNotOperator = false)
        {
            using (Tracer trace = new Tracer())
            {
                switch (nodeFuncCall.Name)
                {
                    case "substringof":
                        return BuildLikeExpression(xmlDocCriteria, nodeFuncCall, "%{0}%", useNotOperator);
                    case "startswith":
                        return BuildLikeExpression(xmlDocCriteria, nodeFuncCall, "{0}%", useNotOperator);
                    case "endswith":
                        return BuildLikeExpression(xmlDocCriteria, nodeFuncCall, "%{0}", useNotOperator);
                    case "tolower":
                        return BuildExpression(nodeFuncCall.Arguments.FirstOrDefault(), xmlDocCriteria);
                    default:
                        trace.WriteTrace(LogTraceLevel.Warn, "Unsupported OData function: " + nodeFuncCall.Name);
                        break;
                }
                return null;
            }
        }

        /// <summary>
        /// Builds a Like or NotLike SimpleExpression from a two-argument string function; format
        /// places the literal among % wildcards.
        /// </summary>
        private XmlNode BuildLikeExpression(XmlDocument xmlDocCriteria, SingleValueFunctionCallNode nodeFuncCall, string format, bool useNotOperator)
        {
            using (Tracer trace = new Tracer())
            {
                List<QueryNode> funcArgs = nodeFuncCall.Arguments.ToList();
                // Find constant
                QueryNode rightArg = funcArgs.Where(a => a is ConstantNode).FirstOrDefault();
                // The first constant argument is the pattern wherever it sits, which covers both
                // substringof('ab', Title) and startswith(Title, 'ab'); with no constant, the
                // second argument is taken.
                if (rightArg == null)
                {
                    rightArg = funcArgs[1];
                }
                // The property side is the first argument that is not the chosen pattern node.
                QueryNode leftArg = funcArgs.Where(a => !ReferenceEquals(a, rightArg)).FirstOrDefault();
                XmlNode leftPart = BuildExpression(leftArg, xmlDocCriteria);
                if (leftPart == null)
                {
                    throw new ArgumentNullException("leftPart", "Unable to parse left part for SimpleExpression of method startswith");
                }
                trace.WriteTrace(LogTraceLevel.Info, "Left part: {0}", leftPart.InnerXml);
                XmlNode valuePart = BuildExpression(rightArg, xmlDocCriteria);
                if (valuePart == null)
                {
                    throw new ArgumentNullException("valuePart", "Unable to parse value part for SimpleExpression of method startswith");
                }
                trace.WriteTrace(LogTraceLevel.Info, "Value part: {0}", valuePart.InnerXml);
                // The Value element's text is wrapped in place, e.g. startswith(Title, 'ab') with
                // format {0}% gives ab%, and substringof gives %ab%.
                valuePart.InnerText = string.Format(format, valuePart.InnerText);
                return BuildSimpleExpression(xmlDocCriteria, leftPart, valuePart, useNotOperator ? "NotLike" : "Like");
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted literal, e.g. it's becomes
        /// it''s.
        /// </summary>
        private static string EscapeQueryLiteral(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Text form of startswith and endswith, where the property is argument 0 and the pattern
        /// argument 1. A string constant is escaped directly; anything else is formatted and has
        /// its surrounding quotes trimmed. In format, {1} marks the pattern, e.g. startswith(Title,
        /// 'ab') with {1}% gives Title like 'ab%'.
        /// </summary>
        private static string FormatLikeQuery(List<QueryNode> funcArgs, string format, bool isWorkItemClass)
        {
            ConstantNode likeConstant = funcArgs[1] as ConstantNode;
            string likeValue = likeConstant != null && likeConstant.Value is String
                ? EscapeQueryLiteral((String)likeConstant.Value)
                : GetFormattedString(funcArgs[1], isWorkItemClass).Trim(new char[] { '\'' });
            return string.Format("{0} like '" + format + "'", GetFormattedString(funcArgs[0], isWorkItemClass), likeValue);
        }

        /// <summary>
        /// Maps binary operators to the symbols of the text query; unknown kinds give an empty
        /// string. Arithmetic operators are mapped here, unlike in BuildExpression, which throws
        /// for them.
        /// </summary>
        private static string GetOperator(BinaryOperatorKind operatorKind)
        {
            switch (operatorKind)
            {
                case BinaryOperatorKind.Or:
                    return "Or";
                case BinaryOperatorKind.And:
                    return "And";
                case BinaryOperatorKind.Equal:
                    return "=";
                case BinaryOperatorKind.NotEqual:
                    return "<>";
                case BinaryOperatorKind.GreaterThan:
                    return ">";
                case BinaryOperatorKind.GreaterThanOrEqual:
                    return ">=";
                case BinaryOperatorKind.LessThan:
                    return "<";
                case BinaryOperatorKind.LessThanOrEqual:
                    return "<=";
                case BinaryOperatorKind.Add:
                    return "+";
                case BinaryOperatorKind.Subtract:
                    return "-";
                case BinaryOperatorKind.Multiply:
                    return "*";
                case BinaryOperatorKind.Divide:
                    return "/";
                case BinaryOperatorKind.Modulo:
                    return "%";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Prints query in MSQL
        /// Required for workflows
        /// </summary>
        /// <param name="localExpression"></param>
        /// <returns></returns>
        public static string GetFormattedString(QueryNode localExpression, bool isWorkItemClass)
        {
            // Renders a node tree as query text recursively; unary operators, unsupported
            // functions and other kinds all render as an empty string.
            switch (localExpression.Kind)
            {
                case QueryNodeKind.Constant:
                    ConstantNode constantNode = (ConstantNode)localExpression;
                    if (constantNode.Value is Guid)
                    {
                        // Guids are quoted in the hyphenated D format.
                        return "'" + ((Guid)constantNode.Value).ToString("D") + "'";
                    }
                    if (constantNode.Value is String)
                    {
                        return "'" + EscapeQueryLiteral((String)constantNode.Value) + "'";
                    }
                    if (constantNode.Value is DateTime)
                    {
                        // Dates are converted to UTC before en-US formatting, unlike the criteria
                        // XML path, which writes them as given.
                        return "'" + ((DateTime)constantNode.Value).ToUniversalTime().ToString(new CultureInfo("en-US")) + "'";
                    }
                    else
                    {
                        // Other values, e.g. numbers, stay unquoted; a null value returns null,
                        // which string.Format in the callers renders as empty.
                        return constantNode.Value?.ToString();
                    }

                case QueryNodeKind.Convert:
                    ConvertNode convertNode = (ConvertNode)localExpression;
                    return GetFormattedString(convertNode.Source, isWorkItemClass);

                case QueryNodeKind.BinaryOperator:
                    BinaryOperatorNode binaryOperatorNode = (BinaryOperatorNode)localExpression;
                    if (binaryOperatorNode.OperatorKind == BinaryOperatorKind.Or || binaryOperatorNode.OperatorKind == BinaryOperatorKind.And)
                    {
                        // Put parenthesis around the Left and Right operands
                        return string.Format("({0}) {2} ({1})", GetFormattedString(binaryOperatorNode.Left, isWorkItemClass), GetFormattedString(binaryOperatorNode.Right, isWorkItemClass), GetOperator(binaryOperatorNode.OperatorKind));
                    }
                    else
                    {
                        // Comparisons get no parentheses, e.g. Priority gt 2 gives Priority > 2.
                        return string.Format("{0} {2} {1}", GetFormattedString(binaryOperatorNode.Left, isWorkItemClass), GetFormattedString(binaryOperatorNode.Right, isWorkItemClass), GetOperator(binaryOperatorNode.OperatorKind));
                    }
                case QueryNodeKind.UnaryOperator:
                    break;
                case QueryNodeKind.SingleValuePropertyAccess:
                    SingleValuePropertyAccessNode propNode = (SingleValuePropertyAccessNode)localExpression;
                    string propName = "";
                    // Here an EdmEmoDataType contributes PropertyName instead of the FullPath used
                    // for the criteria XML.
                    if (propNode.Property.DeclaringType is EdmEmoDataType)
                    {
                        propName = (propNode.Property.DeclaringType as EdmEmoDataType).PropertyName;
                    }
                    else
                    {
                        propName = propNode.Property.Name;
                    }
                    // On work item classes an Id reference is rendered as Name.
                    if (isWorkItemClass && propName == "Id")
                    {
                        propName = "Name";
                    }
                    return propName;

                case QueryNodeKind.SingleValueFunctionCall:
                    SingleValueFunctionCallNode nodeFuncCall = (SingleValueFunctionCallNode)localExpression;

                    switch (nodeFuncCall.Name)
                    {
                        case "substringof":
                            List<QueryNode> funcArgs = nodeFuncCall.Arguments.ToList();
                            // substringof takes the searched text first and the property second,
                            // the reverse of startswith, so substringof('ab', Title) gives Title
                            // like '%ab%'.
                            ConstantNode likeConstant = funcArgs[0] as ConstantNode;
                            string likeValue = likeConstant != null && likeConstant.Value is String
                                ? EscapeQueryLiteral((String)likeConstant.Value)
                                : GetFormattedString(funcArgs[0], isWorkItemClass).Trim(new char[] { '\'' });
                            return string.Format("{0} like '%{1}%'", GetFormattedString(funcArgs[1], isWorkItemClass), likeValue);
                        case "startswith":
                            return FormatLikeQuery(nodeFuncCall.Arguments.ToList(), "{1}%", isWorkItemClass);
                        case "endswith":
                            return FormatLikeQuery(nodeFuncCall.Arguments.ToList(), "%{1}", isWorkItemClass);
                        case "tolower":
                            return GetFormattedString(nodeFuncCall.Arguments.FirstOrDefault(), isWorkItemClass);
                    }
                    break;
            }
            return "";
        }
    }
}
