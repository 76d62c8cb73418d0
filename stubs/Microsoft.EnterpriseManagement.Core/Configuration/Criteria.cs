// Stands in for the SCSM SDK's management pack element criteria (Microsoft.EnterpriseManagement.Configuration):
// the text grammar the code builds ("Name = 'x'", "Type = '..' OR ..", "ParentFolder = '..' and Category in ('..')",
// "LastModified > '{en-US date}'", like, is null, not, parentheses; and/or/like in any case), evaluated over the
// element's public fields, and the console task criteria XML (Core.Criteria schema: And/Or/Not, SimpleExpression,
// UnaryExpression, In over GenericProperty).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public abstract class ManagementPackElementCriteria
    {
        readonly Func<object, bool> test;
        /// <summary>
        /// Parses the criteria text once, here in the constructor, and keeps a delegate that tests
        /// elements in memory by reading their public properties through reflection; in the SDK,
        /// the criteria text instead goes with the query to the management server, which evaluates
        /// it.
        /// </summary>
        protected ManagementPackElementCriteria(string criteria) { Criteria = criteria; test = TextCriteria.Parse(criteria); }
        public string Criteria { get; }
        internal bool Matches(object element) => test(element);
    }

    public class ManagementPackCriteria : ManagementPackElementCriteria { public ManagementPackCriteria(string criteria) : base(criteria) { } }
    public class ManagementPackClassCriteria : ManagementPackElementCriteria { public ManagementPackClassCriteria(string criteria) : base(criteria) { } }
    public class ManagementPackRelationshipCriteria : ManagementPackElementCriteria { public ManagementPackRelationshipCriteria(string criteria) : base(criteria) { } }
    public class ManagementPackEnumerationCriteria : ManagementPackElementCriteria { public ManagementPackEnumerationCriteria(string criteria) : base(criteria) { } }
    public class ManagementPackTypeProjectionCriteria : ManagementPackElementCriteria { public ManagementPackTypeProjectionCriteria(string criteria) : base(criteria) { } }
    public class ManagementPackObjectTemplateCriteria : ManagementPackElementCriteria { public ManagementPackObjectTemplateCriteria(string criteria) : base(criteria) { } }
    public class ManagementPackViewCriteria : ManagementPackElementCriteria { public ManagementPackViewCriteria(string criteria) : base(criteria) { } }
    public class ManagementPackFolderCriteria : ManagementPackElementCriteria { public ManagementPackFolderCriteria(string criteria) : base(criteria) { } }
    public class ManagementPackFormCriteria : ManagementPackElementCriteria { public ManagementPackFormCriteria(string criteria) : base(criteria) { } }

    /// <summary>Console task criteria in the Core.Criteria XML schema.</summary>
    public class ManagementPackConsoleTaskCriteria
    {
        readonly Func<object, bool> test;
        public ManagementPackConsoleTaskCriteria(string criteria) { Criteria = criteria; test = XmlCriteria.Parse(criteria, ElementField.Get); }
        public string Criteria { get; }
        internal bool Matches(ManagementPackConsoleTask task) => test(task);
    }

    /// <summary>Field values of elements, packs and other items, by field name.</summary>
    internal static class ElementField
    {
        public static object Get(object item, string field)
        {
            if (field.Equals("Category", StringComparison.OrdinalIgnoreCase) && item is ManagementPackElement e)
                return e.GetCategories().Select(c => (object)c.Value.Id).ToList();
            var p = item.GetType().GetProperty(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p == null || p.GetIndexParameters().Length > 0) return null;
            var v = p.GetValue(item, null);
            if (v != null && v.GetType().IsGenericType && v.GetType().Name.StartsWith("ManagementPack", StringComparison.Ordinal) && v.GetType().Name.Contains("Reference"))
                return v.GetType().GetProperty("Id").GetValue(v, null);
            return v is ManagementPackElement el ? (object)el.Id : v;
        }

        /// <summary>Compares a field value (a list matches when any item does) with a literal, as the SDK's criteria do.</summary>
        public static bool Compare(object value, string op, string literal)
        {
            if (value is IEnumerable list && !(value is string))
                return op == "!=" ? list.Cast<object>().All(v => Compare(v, op, literal)) : list.Cast<object>().Any(v => Compare(v, op, literal));
            if (op == "like" || op == "notlike")
            {
                bool m = value != null && Regex.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture),
                    "^" + Regex.Escape(literal).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return op == "like" ? m : !m;
            }
            int? c = CompareTo(value, literal);
            switch (op)
            {
                case "=": return c == 0;
                case "!=": return c != 0;
                case ">": return c > 0;
                case ">=": return c >= 0;
                case "<": return c < 0;
                case "<=": return c <= 0;
                default: throw new InvalidCriteriaException("Unknown operator " + op);
            }
        }

        static int? CompareTo(object value, string literal)
        {
            switch (value)
            {
                case null: return null;
                case Guid g: return Guid.TryParse(literal, out var lg) ? g.CompareTo(lg) : (int?)null;
                case bool b: return bool.TryParse(literal, out var lb) ? b.CompareTo(lb) : (int?)null;
                case DateTime d:
                    return DateTime.TryParse(literal, new CultureInfo("en-US"), DateTimeStyles.None, out var ld) || DateTime.TryParse(literal, CultureInfo.InvariantCulture, DateTimeStyles.None, out ld)
                        ? d.Ticks.CompareTo(ld.Ticks) : (int?)null;
                case Version v: return Version.TryParse(literal, out var lv) ? v.CompareTo(lv) : (int?)null;
                case Enum en: return string.Compare(en.ToString(), literal, StringComparison.OrdinalIgnoreCase);
                case string s: return string.Compare(s, literal, StringComparison.OrdinalIgnoreCase);
                default:
                    if (value is IConvertible && double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out var ln))
                        return Convert.ToDouble(value, CultureInfo.InvariantCulture).CompareTo(ln);
                    return string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), literal, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>The SDK's text criteria: field op 'value', like, in (..), is [not] null, and/or/not, parentheses.</summary>
    internal static class TextCriteria
    {
        static readonly Regex Token = new Regex(@"\s*(?:(?<s>'(?:[^']|'')*')|(?<o>!=|<>|>=|<=|=|>|<|\(|\)|,)|(?<w>[\w.\-{}:]+))", RegexOptions.Compiled);

        public static Func<object, bool> Parse(string text) => Parse(text, ElementField.Get);

        public static Func<object, bool> Parse(string text, Func<object, string, object> field)
        {
            var tokens = new List<string>();
            int pos = 0;
            text = text ?? "";
            while (pos < text.Length)
            {
                if (char.IsWhiteSpace(text[pos])) { pos++; continue; }
                var m = Token.Match(text, pos);
                if (!m.Success || m.Index != pos && text.Substring(pos, m.Index - pos).Trim().Length > 0) throw new InvalidCriteriaException("Invalid criteria: " + text);
                tokens.Add(m.Value.Trim());
                pos = m.Index + m.Length;
            }
            if (tokens.Count == 0) return _ => true;
            int i = 0;
            string Peek() => i < tokens.Count ? tokens[i] : null;
            bool Is(string word) => string.Equals(Peek(), word, StringComparison.OrdinalIgnoreCase);
            string Next() => i < tokens.Count ? tokens[i++] : throw new InvalidCriteriaException("Unexpected end of criteria: " + text);
            string Literal()
            {
                var t = Next();
                return t.StartsWith("'") ? t.Substring(1, t.Length - 2).Replace("''", "'") : t;
            }

            Func<object, bool> Or()
            {
                var left = And();
                while (Is("or")) { i++; var l = left; var r = And(); left = o => l(o) || r(o); }
                return left;
            }
            Func<object, bool> And()
            {
                var left = Unary();
                while (Is("and")) { i++; var l = left; var r = Unary(); left = o => l(o) && r(o); }
                return left;
            }
            Func<object, bool> Unary()
            {
                if (Is("not")) { i++; var inner = Unary(); return o => !inner(o); }
                if (Is("(")) { i++; var inner = Or(); if (Next() != ")") throw new InvalidCriteriaException("Missing ) in " + text); return inner; }
                var name = Next();
                if (Is("is"))
                {
                    i++;
                    bool not = Is("not");
                    if (not) i++;
                    if (!Is("null")) throw new InvalidCriteriaException("Expected null in " + text);
                    i++;
                    return o => (field(o, name) == null) != not;
                }
                bool negate = Is("not");
                if (negate) i++;
                if (Is("in"))
                {
                    i++;
                    if (Next() != "(") throw new InvalidCriteriaException("Expected ( in " + text);
                    var values = new List<string> { Literal() };
                    while (Peek() == ",") { i++; values.Add(Literal()); }
                    if (Next() != ")") throw new InvalidCriteriaException("Missing ) in " + text);
                    return o => values.Any(v => ElementField.Compare(field(o, name), "=", v)) != negate;
                }
                var op = Next().ToLowerInvariant();
                switch (op)
                {
                    case "<>": case "ne": op = "!="; break;
                    case "eq": op = "="; break;
                    case "gt": op = ">"; break;
                    case "ge": op = ">="; break;
                    case "lt": op = "<"; break;
                    case "le": op = "<="; break;
                }
                if (negate) op = "not" + op;
                var value = Literal();
                return o => ElementField.Compare(field(o, name), op, value);
            }

            var result = Or();
            if (i != tokens.Count) throw new InvalidCriteriaException("Invalid criteria: " + text);
            return result;
        }
    }

    /// <summary>Criteria XML (http://Microsoft.EnterpriseManagement.Core.Criteria/) over the values a left expression names.</summary>
    internal static class XmlCriteria
    {
        /// <summary>leftValue gets the value of a GenericProperty name (other left expressions go to left when given).</summary>
        public static Func<object, bool> Parse(string xml, Func<object, string, object> genericProperty, Func<object, XElement, object> left = null)
        {
            var root = XElement.Parse(xml);
            var expression = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Expression");
            if (expression == null) return _ => true;
            Func<object, XElement, object> valueOf = (o, x) => x.Name.LocalName == "GenericProperty" && x.Attribute("Path") == null
                ? genericProperty(o, x.Value.Trim())
                : left != null ? left(o, x) : throw new InvalidCriteriaException("Unsupported criteria value " + x.Name.LocalName);
            return Expression(expression, valueOf);
        }

        static IEnumerable<XElement> Kids(XElement x, string name) => x.Elements().Where(e => e.Name.LocalName == name);
        static XElement Kid(XElement x, string name) => Kids(x, name).FirstOrDefault();

        public static Func<object, bool> Expression(XElement expression, Func<object, XElement, object> valueOf)
        {
            var body = expression.Elements().First();
            switch (body.Name.LocalName)
            {
                case "And":
                    { var parts = Kids(body, "Expression").Select(e => Expression(e, valueOf)).ToList(); return o => parts.All(p => p(o)); }
                case "Or":
                    { var parts = Kids(body, "Expression").Select(e => Expression(e, valueOf)).ToList(); return o => parts.Any(p => p(o)); }
                case "Not":
                    { var inner = Expression(Kid(body, "Expression"), valueOf); return o => !inner(o); }
                case "SimpleExpression":
                    {
                        var l = Kid(body, "ValueExpressionLeft").Elements().First();
                        var r = Kid(body, "ValueExpressionRight").Elements().First();
                        var op = Operator(Kid(body, "Operator").Value.Trim());
                        return o => ElementField.Compare(valueOf(o, l), op, r.Value.Trim());
                    }
                case "UnaryExpression":
                    {
                        var l = Kid(body, "ValueExpression").Elements().First();
                        bool isNull = Kid(body, "Operator").Value.Trim() == "IsNull";
                        return o => IsNull(valueOf(o, l)) == isNull;
                    }
                case "In":
                    {
                        var l = body.Elements().First();
                        var values = Kid(body, "Values").Elements().Select(v => v.Value.Trim()).ToList();
                        return o => values.Any(v => ElementField.Compare(valueOf(o, l), "=", v));
                    }
                default:
                    throw new InvalidCriteriaException("Unsupported criteria element " + body.Name.LocalName);
            }
        }

        /// <summary>Null, or a list of values (reached over relationship hops) one of which is null.</summary>
        static bool IsNull(object value) => value == null || value is IList list && list.Cast<object>().Any(v => v == null);

        public static string Operator(string op)
        {
            switch (op)
            {
                case "Equal": return "=";
                case "NotEqual": return "!=";
                case "Greater": return ">";
                case "GreaterEqual": return ">=";
                case "Less": return "<";
                case "LessEqual": return "<=";
                case "Like": return "like";
                case "NotLike": return "notlike";
                default: throw new InvalidCriteriaException("Unknown operator " + op);
            }
        }
    }
}
