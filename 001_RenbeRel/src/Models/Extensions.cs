/*
 * Gives any object JSON-based copy and string helpers, and formats DateTime values as UTC RFC 3339
 * text with milliseconds.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenbeRel.Models
{
    public static class Extensions
    {
        /// <summary>
        /// Serializes by runtime type and parses the result as a JSON object; members marked
        /// JsonIgnore are not carried over.
        /// </summary>
        public static T Clone<T>(this T source) {
            var serialized = JsonSerializer.Serialize<object>(source);
            return IPC.Deserialize<T>(JsonNode.Parse(serialized).AsObject());
        }

        public static string ToString<T>(this T source)
        {
            return JsonSerializer.Serialize<object>(source);
        }

        public static string ConvertToUTCFormatRFC3339(this DateTime date)
        {
            return date.ToUniversalTime().ToString("yyyy-MM-dd'T'" + "HH:mm:ss.fffK");
        }
    }
}
