// Stands in for the session state of a PowerShell runspace (System.Management.Automation): the variables
// set on the runspace cross to the pwsh process as JSON, so each value goes as plain data.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace System.Management.Automation
{
    internal static class VariableData
    {
        private const int MaxDepth = 8;

        /// <summary>
        /// Strings, numbers, dates and enums as they are; dictionaries (and key/value lists such as a form
        /// collection) as objects; other lists as arrays; data objects (a class with a public parameterless
        /// constructor) by their public properties. A live object cannot cross to another process: a
        /// connection or service (IDisposable, or a class without a parameterless constructor, such as the
        /// management group or the portal's SDK service) goes as $null, as does anything deeper than
        /// MaxDepth or met again inside itself.
        /// </summary>
        internal static Dictionary<string, object> ToPlain(IDictionary<string, object> variables)
        {
            return variables.ToDictionary(v => v.Key, v => ToPlain(v.Value, new List<object>()));
        }

        private static object ToPlain(object value, List<object> outer)
        {
            if (value == null || value is string || value is bool || value is char || value is decimal || value is DateTime || value is DateTimeOffset
                || value.GetType().IsPrimitive)
            {
                return value;
            }
            if (value is Enum || value is Guid || value is TimeSpan || value is Uri)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (outer.Count >= MaxDepth || outer.Any(o => ReferenceEquals(o, value)))
            {
                return null;
            }
            outer.Add(value);
            try
            {
                if (value is IDictionary dictionary)
                {
                    var plain = new Dictionary<string, object>();
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        plain[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = ToPlain(entry.Value, outer);
                    }
                    return plain;
                }
                Type pairs = value.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                    && i.GetGenericArguments()[0].IsGenericType && i.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(KeyValuePair<,>)
                    && i.GetGenericArguments()[0].GetGenericArguments()[0] == typeof(string));
                if (pairs != null)
                {
                    var plain = new Dictionary<string, object>();
                    PropertyInfo key = pairs.GetGenericArguments()[0].GetProperty("Key"), item = pairs.GetGenericArguments()[0].GetProperty("Value");
                    foreach (object pair in (IEnumerable)value)
                    {
                        plain[(string)key.GetValue(pair)] = ToPlain(item.GetValue(pair), outer);
                    }
                    return plain;
                }
                if (value is IEnumerable list)
                {
                    return list.Cast<object>().Select(o => ToPlain(o, outer)).ToList();
                }
                Type type = value.GetType();
                if (value is IDisposable || (!type.IsValueType && type.GetConstructor(Type.EmptyTypes) == null))
                {
                    return null;
                }
                var properties = new Dictionary<string, object>();
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
                {
                    try
                    {
                        properties[property.Name] = ToPlain(property.GetValue(value), outer);
                    }
                    catch (Exception)
                    {
                        // A property that cannot be read is left out, as ConvertTo-Json does.
                    }
                }
                return properties;
            }
            finally
            {
                outer.RemoveAt(outer.Count - 1);
            }
        }
    }
}
