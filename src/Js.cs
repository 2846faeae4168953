/*
 * Turns UTF-8 bytes into a JSON object and reads typed values from it, giving null instead of
 * throwing when the input or a value does not fit.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalneVia
{
    /// <summary>Чтение JSON-объекта из UTF-8 байт.</summary>
    internal static class Js
    {
        /// <summary>Объект или null для пустого, битого или не объекта. Даты остаются строками.</summary>
        public static JObject Parse(byte[] utf8)
        {
            if (utf8 == null || utf8.Length == 0) return null;
            try
            {
                // Parsing as any token and then casting with as makes an array or a bare number
                // yield null too.
                return JsonConvert.DeserializeObject<JToken>(Encoding.UTF8.GetString(utf8),
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) as JObject;
            }
            catch { return null; }
        }

        public static string Str(JObject o, string name)
        {
            var t = o[name];
            // A number stored under the name gives null here rather than its text, and Num
            // likewise gives null for numeric text.
            return t != null && t.Type == JTokenType.String ? (string)t : null;
        }

        public static double? Num(JObject o, string name)
        {
            var t = o[name];
            return t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) ? (double)t : (double?)null;
        }
    }
}
