/*
 * Tests text for visible content, where null, "" and "  " give false, and turns JSON text into a T
 * with Json.NET's default settings.
 */
using Newtonsoft.Json;

namespace CaldeDor.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNotNullOrTrimEmpty(this string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        public static T DeserializeFromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
