// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.Types): a number or a SCPI keyword (AUTO, DEF, INF).
using System;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PrisaDex.MLInfrastructure.Types
{
    /// <summary>
    /// A double setting that is either a number or one of the SCPI keywords AUTO, DEFault or INFinity.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class SpecialDouble : IEquatable<SpecialDouble>
    {
        private const string AutoKeyword = "AUTO";
        private const string DefaultKeyword = "DEF";
        private const string InfinityKeyword = "INF";

        [DataMember]
        private double? value;

        [DataMember]
        private string keyword;

        private SpecialDouble(double? value, string keyword)
        {
            this.value = value;
            this.keyword = keyword;
        }

        /// <summary>Automatic (instrument chosen) value.</summary>
        public static SpecialDouble Auto => new SpecialDouble(null, AutoKeyword);

        /// <summary>The instrument's default value.</summary>
        public static SpecialDouble Default => new SpecialDouble(null, DefaultKeyword);

        /// <summary>Infinity.</summary>
        public static SpecialDouble Infinity => new SpecialDouble(null, InfinityKeyword);

        /// <summary>True when the value is a number.</summary>
        public bool HasValue => value.HasValue;

        /// <summary>The number; throws when the value is a keyword.</summary>
        public double Value => value ?? throw new InvalidOperationException($"{keyword} has no numeric value.");

        /// <summary>The value as a SCPI parameter: the number (invariant culture) or the keyword.</summary>
        public string ParameterValue => value.HasValue ? value.Value.ToString("R", CultureInfo.InvariantCulture) : keyword;

        /// <summary>Creates a numeric value.</summary>
        public static SpecialDouble Create(double value) => new SpecialDouble(value, null);

        /// <summary>Copies a value; null stays null.</summary>
        public static SpecialDouble Create(SpecialDouble other) => other == null ? null : new SpecialDouble(other.value, other.keyword);

        /// <summary>Parses a number or a keyword as written by <see cref="ParameterValue"/>.</summary>
        public static SpecialDouble Parse(string text)
        {
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return Create(number);

            switch (text?.Trim().ToUpperInvariant())
            {
                case AutoKeyword:
                    return Auto;
                case DefaultKeyword:
                case "DEFAULT":
                    return Default;
                case InfinityKeyword:
                case "INFINITY":
                    return Infinity;
            }
            throw new FormatException($"'{text}' is neither a number nor AUTO, DEF or INF.");
        }

        public bool Equals(SpecialDouble other)
        {
            return other != null && Nullable.Equals(value, other.value) && keyword == other.keyword;
        }

        public override bool Equals(object obj) => Equals(obj as SpecialDouble);

        public override int GetHashCode() => value?.GetHashCode() ?? keyword?.GetHashCode() ?? 0;

        public override string ToString() => ParameterValue;
    }

    /// <summary>
    /// Writes a <see cref="SpecialDouble"/> as a JSON number or keyword string, and reads either back.
    /// </summary>
    public sealed class SpecialDoubleJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(SpecialDouble);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return null;
                case JsonToken.Integer:
                case JsonToken.Float:
                    return SpecialDouble.Create(Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture));
                default:
                    return SpecialDouble.Parse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture));
            }
        }

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            var special = (SpecialDouble)value;
            if (special.HasValue)
                writer.WriteValue(special.Value);
            else
                writer.WriteValue(special.ParameterValue);
        }
    }
}
