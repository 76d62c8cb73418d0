/*
 * Stores and reads session values as JSON strings. SetSerialized serializes the value and writes
 * it with SetString. GetSerialized reads the string back and deserializes it with the shared
 * converter settings. A missing or empty entry yields default(T), after a warning trace.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Helpers.dotnet
{
    public static class SessionExtensions
    {
        /// <summary>
        /// Shared by every read, so enum names, ISO dates and key/value pairs can be read back.
        /// </summary>
        private static JsonSerializerSettings jsonSerializeSettings = new JsonSerializerSettings { Converters = new List<JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter(), new Newtonsoft.Json.Converters.IsoDateTimeConverter(), new Newtonsoft.Json.Converters.KeyValuePairConverter() } };

        public static T GetSerialized<T>(this ISession session, string key)
        {
            using (var tracer = new Tracer(memberParameters: key))
            {
                tracer.WriteTrace(LogTraceLevel.Info, "Session Id: {0}", session.Id);

                string value = session.GetString(key);

                if (string.IsNullOrEmpty(value))
                {
                    tracer.WriteTrace(LogTraceLevel.Warn, "No session found for key '{0}'", key);
                    return default(T);
                }
                return JsonConvert.DeserializeObject<T>(value, jsonSerializeSettings);
            }
        }

        public static void SetSerialized<T>(this ISession session, string key, T value)
        {
            using (var tracer = new Tracer(memberParameters: key))
            {
                tracer.WriteTrace(LogTraceLevel.Info, "Session Id: {0}", session.Id);

                // store as json and set to the session
                string jsonValue = JsonConvert.SerializeObject(value, Formatting.None);
                // The whole serialized value goes into the debug trace together with the key and
                // session id.
                tracer.WriteTrace(LogTraceLevel.Debug, "Data for key '" + key + "' and session Id '" + session.Id + "': " + jsonValue);
                session.SetString(key, jsonValue);
                tracer.WriteTrace(LogTraceLevel.Info, "Data for session Id {0} saved", session.Id);
            }
        }
    }
}
