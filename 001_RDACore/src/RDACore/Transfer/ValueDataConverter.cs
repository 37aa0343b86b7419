/*
 * JSON converter for ValueData. It reads a JSON null token or an empty string as a null value, and
 * otherwise defers to the serializer's normal handling with the same options.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Transfer
{
    public class ValueDataConverter : JsonConverter<ValueData>
    {
        public override ValueData? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null ||
                (reader.TokenType == JsonTokenType.String && reader.GetString() == ""))
            {
                return null;
            }

            return JsonSerializer.Deserialize<ValueData>(ref reader, options);
        }

        /// <summary>
        /// A null value is written as a JSON null; any other value is serialized with the options
        /// passed in.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ValueData value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            JsonSerializer.Serialize(writer, value, options);
        }
    }

}
