/*
 * Builds a serializable summary of a four-contact resistivity measurement from the
 * per-configuration readings in a ResistivityResult. Two static factories do the work:
 * VanDerPauwSampleFrom uses four configurations and derives a geometry factor for each pair, while
 * HallBarSampleFrom uses two configurations and a width-to-separation ratio. Both compute a sheet
 * resistivity for geometry A and geometry B, plus a bulk resistivity when a thickness is given,
 * and then store the plain average of the two. In both factories the compliance and overload flags
 * are true when any selected configuration reports them. Properties have private setters except
 * FieldPolarity, which callers may set after construction.
 */
using PrisaDex.MLInfrastructure;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public struct ResistivitySample
    {
        /// <summary>
        /// Stores the given values as-is, with no checking or recalculation. Chaining to this()
        /// zero-initializes every field first, which lets a struct constructor assign through
        /// auto-property setters. FieldPolarity starts null, so serialization leaves it out until a
        /// caller sets it.
        /// </summary>
        public ResistivitySample(double resistivityInOhmMeters,
                                 double sheetResistivityInOhmsPerSquare,
                                 double geometryAResistivityInOhmMeters,
                                 double geometryASheetResistivityInOhmsPerSquare,
                                 double? geometryAfValue,
                                 double geometryBResistivityInOhmMeters,
                                 double geometryBSheetResistivityInOhmPerSquare,
                                 double? geometryBfValue,
                                 List<ResistivityContactData> measurements,
                                 bool inCompliance,
                                 bool voltageOverload,
                                 bool currentOverload) : this()
        {
            ResistivityInOhmMeters = resistivityInOhmMeters;
            SheetResistivityInOhmsPerSquare = sheetResistivityInOhmsPerSquare;
            GeometryAResistivityInOhmMeters = geometryAResistivityInOhmMeters;
            GeometryASheetResistivityInOhmsPerSquare = geometryASheetResistivityInOhmsPerSquare;
            GeometryAFValue = geometryAfValue;
            GeometryBResistivityInOhmMeters = geometryBResistivityInOhmMeters;
            GeometryBSheetResistivityInOhmsPerSquare = geometryBSheetResistivityInOhmPerSquare;
            GeometryBFValue = geometryBfValue;
            Measurements = measurements;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;

            FieldPolarity = null;
        }

        [DataMember]
        [Scriptable]
        public double ResistivityInOhmMeters { get; private set; }

        [DataMember]
        [Scriptable]
        public double SheetResistivityInOhmsPerSquare { get; private set; }

        [DataMember]
        [Scriptable]
        public double GeometryAResistivityInOhmMeters { get; private set; }

        [DataMember]
        [Scriptable]
        public double GeometryASheetResistivityInOhmsPerSquare { get; private set; }

        [DataMember]
        [Scriptable]
        public double? GeometryAFValue { get; private set; }

        [DataMember]
        [Scriptable]
        public double GeometryBResistivityInOhmMeters { get; private set; }

        [DataMember]
        [Scriptable]
        public double GeometryBSheetResistivityInOhmsPerSquare { get; private set; }

        [DataMember]
        [Scriptable]
        public double? GeometryBFValue { get; private set; }

        /// <summary>
        /// Left out of serialized output while null, because EmitDefaultValue is false. Unlike the
        /// other properties it has a public setter and no Scriptable attribute.
        /// </summary>
        [DataMember(EmitDefaultValue =false)]
        public string FieldPolarity { get; set; }

        /// <summary>
        /// Holds the readings the sample was computed from, in the order each factory added them.
        /// The van der Pauw factory later reads entries by index, so that order must be kept.
        /// </summary>
        [DataMember]
        [Scriptable]
        public List<ResistivityContactData> Measurements { get; private set; }

        [DataMember]
        [Scriptable]
        public bool InCompliance { get; private set; }

        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; private set; }

        /// <summary>
        /// Each First call throws InvalidOperationException when the result lacks a configuration,
        /// so R2134, R3241, R4312 and R1423 must all be present. Without a thickness, both bulk
        /// values and their average come out NaN, while the sheet values are still computed.
        /// </summary>
        public static ResistivitySample VanDerPauwSampleFrom(ResistivityResult resistivityResult,
                                                             double? sampleThickness = null)
        {
            // The list order is R2134, R3241, R4312, R1423, which puts geometry B's pair at
            // indexes 2 and 3.
            var sample = new ResistivitySample
            {
                Measurements = new List<ResistivityContactData> { resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()),
                                                                  resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()),
                                                                  resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R4312.ToString()),
                                                                  resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R1423.ToString()) }
            };

            // Geometry A's factor comes from the R2134 and R3241 resistances, passed through
            // CalculateQValue and then CalculateFactor. CalculateFactor returns a value between
            // 0.01 and 1, so the .Value reads below do not meet a null.
            sample.GeometryAFValue = VanDerPauwCalculation.CalculateFactor(ResistivityCalculator.CalculateQValue(sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).ResistanceInOhms,
                                                                                                                 sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).ResistanceInOhms));

            sample.GeometryBFValue = VanDerPauwCalculation.CalculateFactor(ResistivityCalculator.CalculateQValue(sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R4312.ToString()).ResistanceInOhms,
                                                                                                                 sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R1423.ToString()).ResistanceInOhms));

            sample.GeometryASheetResistivityInOhmsPerSquare = ResistivityCalculator.Calculate2DResistivity(sample.GeometryAFValue.Value,
                                                                                                           sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).ResistanceInOhms,
                                                                                                           sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).ResistanceInOhms);

            // NaN marks an unknown bulk resistivity when no thickness is supplied.
            sample.GeometryAResistivityInOhmMeters = sampleThickness != null
                                                         ? ResistivityCalculator.Calculate3DResistivity(sample.GeometryAFValue.Value,
                                                                                                        sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).ResistanceInOhms,
                                                                                                        sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).ResistanceInOhms,
                                                                                                        sampleThickness.Value)
                                                         : double.NaN;

            // Geometry B uses R4312 and R1423, the same two resistances that produced its factor.
            sample.GeometryBSheetResistivityInOhmsPerSquare = ResistivityCalculator.Calculate2DResistivity(sample.GeometryBFValue.Value,
                                                                                                           sample.Measurements[2].ResistanceInOhms,
                                                                                                           sample.Measurements[3].ResistanceInOhms);

            sample.GeometryBResistivityInOhmMeters = sampleThickness != null
                                                         ? ResistivityCalculator.Calculate3DResistivity(sample.GeometryBFValue.Value,
                                                                                                        sample.Measurements[2].ResistanceInOhms,
                                                                                                        sample.Measurements[3].ResistanceInOhms,
                                                                                                        sampleThickness.Value)
                                                         : double.NaN;

            // Plain average of both geometries; for example, 100 and 110 ohms per square give 105.
            sample.SheetResistivityInOhmsPerSquare = (sample.GeometryASheetResistivityInOhmsPerSquare + sample.GeometryBSheetResistivityInOhmsPerSquare) / 2;
            // With no thickness both terms are NaN, so this average is NaN as well.
            sample.ResistivityInOhmMeters = (sample.GeometryAResistivityInOhmMeters + sample.GeometryBResistivityInOhmMeters) / 2;

            // True when at least one of the four readings reports compliance. The two overload
            // flags below combine in the same way.
            sample.InCompliance = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R1423.ToString()).InCompliance ||
                                  sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).InCompliance ||
                                  sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).InCompliance ||
                                  sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R4312.ToString()).InCompliance;

            sample.VoltageOverload = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R1423.ToString()).VoltageOverload ||
                                     sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).VoltageOverload ||
                                     sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).VoltageOverload ||
                                     sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R4312.ToString()).VoltageOverload;

            sample.CurrentOverload = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R1423.ToString()).CurrentOverload ||
                                     sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R2134.ToString()).CurrentOverload ||
                                     sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R3241.ToString()).CurrentOverload ||
                                     sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R4312.ToString()).CurrentOverload;

            return sample;
        }

        /// <summary>
        /// Uses only the R5614 and R5623 configurations and throws InvalidOperationException if
        /// either is missing. width and separation scale each resistance to a sheet value.
        /// isLowResistance chooses between the stored resistance and one recomputed from the two
        /// excitations. Both geometry factors are left null.
        /// </summary>
        public static ResistivitySample HallBarSampleFrom(ResistivityResult resistivityResult,
                                                          double width,
                                                          double separation,
                                                          double? sampleThickness = null,
                                                          bool isLowResistance = false)
        {
            var sample = new ResistivitySample
            {
                Measurements = new List<ResistivityContactData> { resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString()),
                                                                  resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString()) }
            };

            // Resistance A comes from R5614 and resistance B from R5623. Sheet resistivity is
            // resistance times width over separation: 10 ohms with width 1 and separation 2 gives
            // 5 ohms per square. A thickness of 0.0001 then gives 0.0005 ohm-metres.
            var resistanceA = isLowResistance ? CalculateLowResistanceA() : CalculateStandardResistanceA();
            sample.GeometryASheetResistivityInOhmsPerSquare = resistanceA * (width / separation);
            // This is the same product as the sheet value multiplied by the thickness, written
            // without the inner parentheses.
            sample.GeometryAResistivityInOhmMeters = sampleThickness != null
                                                         ? resistanceA * width / separation * sampleThickness.Value
                                                         : double.NaN;

            var resistanceB = isLowResistance ? CalculateLowResistanceB() : CalculateStandardResistanceB();
            sample.GeometryBSheetResistivityInOhmsPerSquare = resistanceB * (width / separation);
            sample.GeometryBResistivityInOhmMeters = sampleThickness != null
                                                         ? resistanceB * (width / separation) * sampleThickness.Value
                                                         : double.NaN;
            sample.SheetResistivityInOhmsPerSquare = (sample.GeometryASheetResistivityInOhmsPerSquare + sample.GeometryBSheetResistivityInOhmsPerSquare) / 2;
            sample.ResistivityInOhmMeters = (sample.GeometryAResistivityInOhmMeters + sample.GeometryBResistivityInOhmMeters) / 2;

            // Set explicitly to null to mark that no geometry factor applies to this layout.
            sample.GeometryAFValue = null;
            sample.GeometryBFValue = null;

            // The flags combine with OR over the two readings, as in the van der Pauw factory.
            sample.InCompliance = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString()).InCompliance ||
                                  sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString()).InCompliance;

            sample.VoltageOverload = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString()).VoltageOverload ||
                                     sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString()).VoltageOverload;

            sample.CurrentOverload = sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString()).CurrentOverload ||
                                     sample.Measurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString()).CurrentOverload;

            return sample;

            // Local functions declared after the return. They capture resistivityResult and look
            // the configuration up again rather than using sample.Measurements.
            double CalculateStandardResistanceA()
            {
                var data = resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString());
                // Resistance comes from the difference between positive and negative excitation:
                // +0.01 V at 1 mA and -0.01 V at -1 mA give 0.02 / 0.002 = 10 ohms. Equal currents
                // make the divisor zero, which in double arithmetic yields infinity or NaN rather
                // than an exception.
                return (data.PositiveExcitation.VoltageInVolts - data.NegativeExcitation.VoltageInVolts) / (data.PositiveExcitation.CurrentInAmps - data.NegativeExcitation.CurrentInAmps);
            }

            double CalculateStandardResistanceB()
            {
                var data = resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString());
                return (data.PositiveExcitation.VoltageInVolts - data.NegativeExcitation.VoltageInVolts) / (data.PositiveExcitation.CurrentInAmps - data.NegativeExcitation.CurrentInAmps);
            }

            // Low-resistance mode takes the resistance already stored on the reading instead of
            // recomputing it from the excitations.
            double CalculateLowResistanceA()
            {
                return resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5614.ToString()).ResistanceInOhms;
            }

            double CalculateLowResistanceB()
            {
                return resistivityResult.ContactConfigurationMeasurements.First(m => m.ContactConfiguration == ContactConfiguration.R5623.ToString()).ResistanceInOhms;
            }
        }
    }
}
