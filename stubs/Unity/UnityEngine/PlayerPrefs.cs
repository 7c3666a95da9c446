// Stand-in for the Unity engine: PlayerPrefs, kept in one JSON file named by UNITY_PLAYERPREFS_PATH.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Player settings by key. Values live in memory until Save writes the whole file; the file is
    /// read on first use after a reset, so a test can point the setting at a fresh path.
    /// </summary>
    public static class PlayerPrefs
    {
        private static readonly object gate = new object();
        private static Dictionary<string, object> values;
        private static string filePath;

        static PlayerPrefs()
        {
            EngineLoop.Resetting += ResetCache;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            return Get(key, defaultValue);
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            return Get(key, defaultValue);
        }

        public static string GetString(string key, string defaultValue = "")
        {
            return Get(key, defaultValue);
        }

        public static void SetInt(string key, int value)
        {
            Set(key, value);
        }

        public static void SetFloat(string key, float value)
        {
            Set(key, value);
        }

        public static void SetString(string key, string value)
        {
            Set(key, value ?? string.Empty);
        }

        public static bool HasKey(string key)
        {
            lock (gate)
            {
                return Load().ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (gate)
            {
                Load().Remove(key);
            }
        }

        public static void DeleteAll()
        {
            lock (gate)
            {
                Load().Clear();
            }
        }

        public static void Save()
        {
            lock (gate)
            {
                string json = JsonConvert.SerializeObject(Load(), Formatting.Indented);
                string directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
                Directory.CreateDirectory(directory);
                File.WriteAllText(filePath, json);
            }
        }

        /// <summary>Run by EngineLoop.Reset: the next use reads the file again.</summary>
        internal static void ResetCache()
        {
            lock (gate)
            {
                values = null;
                filePath = null;
            }
        }

        // A key stored with another type reads as the default, as in Unity.
        private static T Get<T>(string key, T defaultValue)
        {
            lock (gate)
            {
                return Load().TryGetValue(key, out object value) && value is T typed ? typed : defaultValue;
            }
        }

        private static void Set(string key, object value)
        {
            lock (gate)
            {
                Load()[key] = value;
            }
        }

        private static Dictionary<string, object> Load()
        {
            if (values != null)
            {
                return values;
            }

            filePath = Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS_PATH");
            if (string.IsNullOrWhiteSpace(filePath))
            {
                filePath = "playerprefs.json";
            }

            values = new Dictionary<string, object>(StringComparer.Ordinal);
            if (!File.Exists(filePath))
            {
                return values;
            }

            // JSON keeps integers and reals apart, which is all the typing PlayerPrefs needs; a string that looks like
            // a date stays the string that was stored.
            using var reader = new JsonTextReader(new StringReader(File.ReadAllText(filePath))) { DateParseHandling = DateParseHandling.None };
            foreach (KeyValuePair<string, JToken> entry in JObject.Load(reader))
            {
                values[entry.Key] = entry.Value.Type switch
                {
                    JTokenType.Integer => (object)entry.Value.Value<int>(),
                    JTokenType.Float => entry.Value.Value<float>(),
                    _ => entry.Value.Value<string>()
                };
            }

            return values;
        }
    }
}
