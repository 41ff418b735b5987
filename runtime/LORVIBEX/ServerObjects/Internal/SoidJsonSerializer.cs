using System;
using Newtonsoft.Json;

namespace LORVIBEX.ServerObjects.Internal
{
    /// <summary>
    /// Writes a SOID as its string form and reads it back through Parse.
    /// </summary>
    public class SoidJsonSerializer : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(BaseSOID).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            string id = (string)reader.Value;
            // SOID<T> has its own static Parse; SOID.Parse serves SOID and BaseSOID.
            var parse = objectType.GetMethod("Parse", new[] { typeof(string) });
            if (parse == null || !objectType.IsAssignableFrom(parse.ReturnType))
                return SOID.Parse(id);
            return parse.Invoke(null, new object[] { id });
        }
    }

    /// <summary>
    /// Writes an IdPrefix or IdSuffix as its string and reads it back through the string constructor.
    /// </summary>
    public class IdAffixJsonSerializer : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IdAffix).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            return Activator.CreateInstance(objectType, (string)reader.Value);
        }
    }
}
