// Stand-in for the Unity engine: JsonUtility, with Unity's field rules, handed on to Newtonsoft.Json.
using System;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// Reads and writes the fields Unity would serialize (see JsonUtilityContractResolver); a
    /// malformed text throws ArgumentException, as Unity's does.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new JsonUtilityContractResolver(),
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            // Nulls in the text leave the field's initial value, and date-like strings stay strings.
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            try
            {
                return JsonConvert.DeserializeObject(json, type, settings);
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, nameof(json), exception);
            }
        }
    }
}
