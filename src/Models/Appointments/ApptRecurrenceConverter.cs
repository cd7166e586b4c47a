using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace QuabeRia.Apps.Common.Models.Appointments
{
    /// <summary>
    /// Reads and writes a Recurrence as one JSON object: "Type" holds the nested class name
    /// (e.g. "WeeklyPattern"), then the pattern's properties; enums are written by name.
    /// An unknown or missing Type reads as null.
    /// </summary>
    public class ApptRecurrenceConverter : JsonConverter
    {
        private const string TypeKey = "Type";

        private static readonly JsonSerializer PlainSerializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() }
        });

        public override bool CanConvert(Type objectType)
        {
            return typeof(Recurrence).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var json = JObject.FromObject(value, PlainSerializer);
            json.AddFirst(new JProperty(TypeKey, value.GetType().Name));
            json.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var json = JObject.Load(reader);
            var typeName = (string)json[TypeKey];
            var type = typeof(Recurrence).GetNestedTypes()
                .FirstOrDefault(t => !t.IsAbstract && t.Name == typeName && objectType.IsAssignableFrom(t));
            return type == null ? null : json.ToObject(type, PlainSerializer);
        }
    }
}
