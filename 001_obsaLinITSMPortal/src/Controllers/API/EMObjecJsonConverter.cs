/*
 * Deserializes JSON into EMObject and List<EMObject>, recursively replacing nested JSON objects,
 * arrays and scalars with EMObject, List<EMObject> and plain CLR values. It only reads: WriteJson
 * throws, so it must be used for deserialization only.
 */
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace obsaLin.ITSMPortal.Controllers.API
{
    public class EMObjecJsonConverter : JsonConverter
    {
        private ISdkService sdkService;
        public EMObjecJsonConverter([FromServices] ISdkService sdkService = null)
        {
            this.sdkService = sdkService;
        }

        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(EMObject) || objectType == typeof(List<EMObject>));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (objectType == typeof(List<EMObject>))
            {
                // Child arrays are flattened into the same list, and scalar children are dropped.
                JArray jArray = JArray.Load(reader);
                List<EMObject> emObjects = new List<EMObject>();
                foreach (JToken child in jArray)
                {
                    if (child is JObject)
                    {
                        emObjects.Add((child as JObject).ToObject<EMObject>(serializer));
                    }
                    else if (child is JArray)
                    {
                        emObjects.AddRange((child as JArray).ToObject<List<EMObject>>(serializer));
                    }
                }
                return emObjects;
            }
            else if (objectType == typeof(EMObject))
            {
                JObject jSER = JObject.Load(reader);
                // Converting without the serializer keeps this converter from being entered again
                // for the same object; the values stay JTokens until they are replaced key by key
                // below.
                EMObject emObject = (jSER as JObject).ToObject<EMObject>();
                // The keys are copied first because values are reassigned during the loop.
                var jObjects = emObject.Keys.ToList();
                foreach (var key in jObjects)
                {
                    if (emObject[key] is JObject)
                    {
                        emObject[key] = (emObject[key] as JObject).ToObject<EMObject>(serializer);
                    }
                    else if (emObject[key] is JArray)
                    {

                        // This goes back through the List<EMObject> branch, so an array of scalars
                        // becomes an empty list.
                        emObject[key] = (emObject[key] as JArray).ToObject<List<EMObject>>(serializer);
                    }
                    else if (emObject[key] is JValue)
                    {
                        emObject[key] = (emObject[key] as JValue).Value;
                    }
                }
                return emObject;
            }
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
