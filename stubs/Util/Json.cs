// Stand-in for the platform JSON classes (Kingdee.BOS.JSON) over Newtonsoft.Json.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.JSON
{
    /// <summary>
    /// A JSON object: nested objects read back as JSONObject, arrays as List of object.
    /// </summary>
    [Serializable]
    public class JSONObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public object this[string key]
        {
            get { object value; return _values.TryGetValue(key, out value) ? value : null; }
            set { _values[key] = value; }
        }

        public IEnumerable<string> Keys { get { return _values.Keys; } }

        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }

        public bool TryGetValue<T>(string key, T defaultValue, ref T value)
        {
            object raw;
            if (_values.TryGetValue(key, out raw) && raw != null)
            {
                value = raw is T ? (T)raw : (T)Convert.ChangeType(raw, typeof(T));
                return true;
            }
            value = defaultValue;
            return false;
        }

        public static JSONObject Parse(string json)
        {
            return (JSONObject)FromToken(JToken.Parse(json));
        }

        private static object FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    JSONObject obj = new JSONObject();
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        obj[property.Name] = FromToken(property.Value);
                    }
                    return obj;
                case JTokenType.Array:
                    List<object> list = new List<object>();
                    foreach (JToken item in (JArray)token)
                    {
                        list.Add(FromToken(item));
                    }
                    return list;
                default:
                    return ((JValue)token).Value;
            }
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(_values);
        }
    }

    public static class JsonUtil
    {
        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }

    public static class KDObjectConverter
    {
        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
