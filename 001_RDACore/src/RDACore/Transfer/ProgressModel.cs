/*
 * Describes a progress report in JSON with a code, message, percent and a value object, read
 * through ValueDataConverter.
 */
using System.Text.Json.Serialization;

namespace Siemens.Welrator.Hmi.RDA.RDACore.Transfer
{
    public class ProgressModel
    {
        [JsonPropertyName("code")]
        public int Code { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("value")]
        [JsonConverter(typeof(ValueDataConverter))]
        public ValueData Value { get; set; }
        
        [JsonPropertyName("percent")]
        public int Percent { get; set; }

        
    }


    public class ValueData
    {
        /// <summary>
        /// Unlike the other JSON keys, this one starts with a capital letter.
        /// </summary>
        [JsonPropertyName("LockTime")]
        public int LockTime { get; set; }
    }
}
