/*
 * Thin helpers over JavaScriptSerializer that accept up to 4 MB of JSON. The readers return null
 * or false instead of throwing when a key is missing or has the wrong type.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace DorreVel.Kasa
{
    internal static class Json
    {
        private static JavaScriptSerializer Serializer() => new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };

        public static Dictionary<string, object> ParseObject(string json)
        {
            try
            {
                // Returns null for invalid JSON or for a top-level array or scalar.
                return Serializer().DeserializeObject(json ?? "") as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        public static string Stringify(object value)
        {
            return Serializer().Serialize(value);
        }

        public static string Str(Dictionary<string, object> map, string key)
        {
            // Any non-null value is turned into text, so a number comes back in its string form.
            return map != null && map.TryGetValue(key, out var v) && v != null ? Convert.ToString(v) : null;
        }

        public static bool Bool(Dictionary<string, object> map, string key)
        {
            // Only a real boolean true counts. The string "true" gives false.
            return map != null && map.TryGetValue(key, out var v) && v is bool b && b;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> map, string key)
        {
            return map != null && map.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;
        }
    }
}
