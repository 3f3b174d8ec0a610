// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): a magnetic field value with its units.
using System;
using System.Globalization;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>
    /// A magnetic field value (possibly unset) in given units.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class Field : IEquatable<Field>
    {
        /// <summary>
        /// A field of <paramref name="value"/> in <paramref name="units"/>.
        /// </summary>
        public Field(double? value, FieldUnits units)
        {
            Value = value;
            Units = units;
        }

        /// <summary>The value, or null when unset.</summary>
        [DataMember]
        public double? Value { get; private set; }

        /// <summary>The units of <see cref="Value"/>.</summary>
        [DataMember]
        public FieldUnits Units { get; private set; }

        /// <summary>A field in tesla.</summary>
        public static Field Tesla(double? value) => new Field(value, FieldUnits.Tesla);

        /// <summary>A field in the given units.</summary>
        public static Field Create(double? value, FieldUnits units) => new Field(value, units);

        /// <summary>The same field in <paramref name="units"/>.</summary>
        public Field ConvertTo(FieldUnits units)
        {
            return new Field(Value * TeslaPerUnit(Units) / TeslaPerUnit(units), units);
        }

        /// <inheritdoc />
        public bool Equals(Field other)
        {
            return other != null && Units == other.Units && Nullable.Equals(Value, other.Value);
        }

        /// <inheritdoc />
        public override bool Equals(object obj) => Equals(obj as Field);

        /// <inheritdoc />
        public override int GetHashCode() => (Value?.GetHashCode() ?? 0) ^ Units.GetHashCode();

        /// <summary>For example "0.5 Tesla".</summary>
        public override string ToString()
        {
            return $"{Value?.ToString(CultureInfo.InvariantCulture)} {Units}";
        }

        private static double TeslaPerUnit(FieldUnits units)
        {
            return units == FieldUnits.Tesla ? 1 : 1e-4;
        }
    }
}
