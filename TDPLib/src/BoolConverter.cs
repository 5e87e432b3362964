/*
 * Writes bool values as the JSON numbers 1 and 0 and reads them back, treating only a token whose
 * text is exactly 1 as true.
 */
using Newtonsoft.Json;
using System;

namespace TDPLib
{
    public class BoolConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var convert = (bool)value ? 1 : 0;
            writer.WriteValue(convert);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var val = reader.Value.ToString();
            // A JSON true token reads as false here, because its text is True rather than 1.
            return val == "1";
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool);
        }
    }
}
