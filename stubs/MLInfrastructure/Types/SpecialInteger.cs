// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.Types): an integer or a SCPI keyword (DEF).
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PrisaDex.MLInfrastructure.Types
{
    /// <summary>
    /// An integer setting that is either a number or the SCPI keyword DEFault.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class SpecialInteger : IEquatable<SpecialInteger>
    {
        private const string DefaultKeyword = "DEF";

        [DataMember]
        private int? value;

        private SpecialInteger(int? value)
        {
            this.value = value;
        }

        /// <summary>The instrument's default value.</summary>
        public static SpecialInteger Default => new SpecialInteger(null);

        /// <summary>True when the value is a number.</summary>
        public bool HasValue => value.HasValue;

        /// <summary>The number; throws for the default keyword.</summary>
        public int Value => value ?? throw new InvalidOperationException($"{DefaultKeyword} has no numeric value.");

        /// <summary>The value as a SCPI parameter: the number or DEF.</summary>
        public string ParameterValue => value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : DefaultKeyword;

        /// <summary>Creates a numeric value.</summary>
        public static SpecialInteger Create(int value) => new SpecialInteger(value);

        /// <summary>Copies a value; null stays null.</summary>
        public static SpecialInteger Create(SpecialInteger other) => other == null ? null : new SpecialInteger(other.value);

        public bool Equals(SpecialInteger other) => other != null && value == other.value;

        public override bool Equals(object obj) => Equals(obj as SpecialInteger);

        public override int GetHashCode() => value?.GetHashCode() ?? 0;

        public override string ToString() => ParameterValue;
    }

    /// <summary>
    /// Writes a <see cref="SpecialInteger"/> as a JSON number or "DEF", and reads either back.
    /// </summary>
    public sealed class SpecialIntegerJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(SpecialInteger);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return null;
                case JsonToken.Integer:
                case JsonToken.Float:
                    return SpecialInteger.Create(Convert.ToInt32(reader.Value, CultureInfo.InvariantCulture));
                default:
                    var text = Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
                    if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                        return SpecialInteger.Create(number);
                    if (string.Equals(text, DefaultKeywordText, StringComparison.OrdinalIgnoreCase) || string.Equals(text, "DEFAULT", StringComparison.OrdinalIgnoreCase))
                        return SpecialInteger.Default;
                    throw new JsonSerializationException($"'{text}' is neither an integer nor DEF.");
            }
        }

        private const string DefaultKeywordText = "DEF";

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            var special = (SpecialInteger)value;
            if (special.HasValue)
                writer.WriteValue(special.Value);
            else
                writer.WriteValue(special.ParameterValue);
        }
    }
}
