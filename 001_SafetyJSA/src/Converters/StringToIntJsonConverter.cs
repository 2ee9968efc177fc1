using System;
using Newtonsoft.Json;

namespace SafetyJSA.Converters
{
    /// <summary>
    /// Reads an int field that the server may send as a number or as a numeric string ("1").
    /// Null, an empty string or text that is not a number reads as 0; the value is written back as
    /// a number.
    /// </summary>
    public class StringToIntJsonConverter : JsonConverter<int>
    {
        public override int ReadJson(JsonReader reader, Type objectType, int existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Integer:
                    return Convert.ToInt32(reader.Value);
                case JsonToken.String:
                    return int.TryParse((string)reader.Value, out int value) ? value : 0;
                default:
                    return 0;
            }
        }

        public override void WriteJson(JsonWriter writer, int value, JsonSerializer serializer)
        {
            writer.WriteValue(value);
        }
    }
}
