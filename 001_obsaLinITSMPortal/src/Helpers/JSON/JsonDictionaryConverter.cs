/*
 * Newtonsoft.Json converter that reads dictionaries from either a JSON object or an array of
 * Key/Value pairs, and leaves writing to the default serializer. ReadJson finds the key and value
 * types with GetDictionaryKeyValueTypes. It then calls the generic reader through reflection, so
 * that reader can work with a typed IDictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace obsaLin.ITSMPortal.Helpers.JSON
{
    public class JsonDictionaryConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Accepts only types that are, or implement, exactly one IDictionary<,>; a type with
            // none or with two is left to other converters.
            return (objectType.GetDictionaryKeyValueTypes().Count() == 1);
        }


        /// <summary>
        /// With CanWrite false, the serializer never calls WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        private object ReadJsonGeneric<TKey, TValue>(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = reader.TokenType;
            var target = existingValue as IDictionary<TKey, TValue>;

            if (target == null)
            {
                var contract = serializer.ContractResolver.ResolveContract(objectType);
                target = (IDictionary<TKey, TValue>)contract.DefaultCreator();
            }

            if (token == JsonToken.StartArray)
            {
                // Handles input like [{"Key":"a","Value":1}]; the pairs are read by a new
                // serializer with default settings, not the caller's, and each one is added to
                // target.
                var wireEntries = new JsonSerializer().Deserialize<KeyValuePair<TKey, TValue>[]>(reader);

                if (wireEntries == null)
                    return existingValue;

                foreach (var entry in wireEntries)
                {
                    target.Add(entry);
                }
            }
            else if (token == JsonToken.StartObject)
            {
                serializer.Populate(reader, target);
            }

            // A token other than an array or object start returns the reused or newly created
            // dictionary unchanged.
            return target;
        }


        public override object ReadJson(JsonReader reader, Type objectType,
                                        object existingValue, JsonSerializer serializer)
        {
            var kvTypes = objectType.GetDictionaryKeyValueTypes().Single(); var keyType = kvTypes.Key;
            var valueType = kvTypes.Value;

            // Call ReadJsonGeneric<TKey,TValue>
            var method = GetType().GetMethod("ReadJsonGeneric", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var genericMethod = method.MakeGenericMethod(new[] { keyType, valueType });
            // Exceptions thrown by the invoked method arrive wrapped in TargetInvocationException.
            return genericMethod.Invoke(this, new[] { reader, objectType, existingValue, serializer });
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
