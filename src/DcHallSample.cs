using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Represents a measurement sample of a DC Hall measurement.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class DcHallSample
    {
        /// <summary>
        /// Convenience overload for results with no X/Y averages. Both averages are passed as null,
        /// so they are omitted from serialized output.
        /// </summary>
        public DcHallSample(double hallVoltageInVolts,double geometryCHallVoltageInVolts
            ,double geometryDHallVoltageInVolts, double currentAverageInAmps, double geometryCCurrentAverageInAmps
            , double geometryDCurrentAverageInAmps, CarrierType carrierType, DcHallRawData geometryCRawData, DcHallRawData geometryDRawData
            , bool inCompliance, bool voltageOverload, bool currentOverload, CarrierType geometryCCarrierType, CarrierType geometryDCarrierType)
            : this(hallVoltageInVolts, geometryCHallVoltageInVolts, geometryDHallVoltageInVolts, currentAverageInAmps
                  , geometryCCurrentAverageInAmps, geometryDCurrentAverageInAmps, carrierType, geometryCRawData
                  , geometryDRawData, inCompliance, voltageOverload, currentOverload, geometryCCarrierType, geometryDCarrierType, null, null)
        {
        }
        
        /// <summary>
        /// The X and Y averages are nullable because only some results carry them. When null,
        /// EmitDefaultValue=false keeps them out of serialized output.
        /// </summary>
        public DcHallSample(double hallVoltageInVolts,double geometryCHallVoltageInVolts
            ,double geometryDHallVoltageInVolts, double currentAverageInAmps, double geometryCCurrentAverageInAmps
            , double geometryDCurrentAverageInAmps, CarrierType carrierType, DcHallRawData geometryCRawData, DcHallRawData geometryDRawData
            , bool inCompliance, bool voltageOverload, bool currentOverload, CarrierType geometryCCarrierType, CarrierType geometryDCarrierType
            , double? hallVoltageXAverageInVolts, double? hallVoltageYAverageInVolts)
        {
            // Fields are assigned one to one with no validation. Hall-bar-only values are stored
            // as given for any sample type.
            HallVoltageInVolts = hallVoltageInVolts;
            GeometryCHallVoltageInVolts = geometryCHallVoltageInVolts;
            GeometryDHallVoltageInVolts = geometryDHallVoltageInVolts;
            CurrentAverageInAmps = currentAverageInAmps;
            GeometryCCurrentAverageInAmps = geometryCCurrentAverageInAmps;
            GeometryDCurrentAverageInAmps = geometryDCurrentAverageInAmps;
            CarrierType = carrierType;
            GeometryCRawData = geometryCRawData;
            GeometryDRawData = geometryDRawData;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            GeometryCCarrierType = geometryCCarrierType;
            GeometryDCarrierType = geometryDCarrierType;
            HallVoltageXAverageInVolts = hallVoltageXAverageInVolts;
            HallVoltageYAverageInVolts = hallVoltageYAverageInVolts;
        }
        
        /// <summary>
        ///     Gets the sample Hall voltage measured in Volts
        /// </summary>
        [DataMember(Order = 1)]
        [Scriptable]
        public double HallVoltageInVolts { get; }

        /// <summary>
        ///     Gets the sample Hall voltage measured in Volts for VDP samples over the XX geometry
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        [Scriptable]
        public double? HallVoltageXAverageInVolts { get; private set; }
        
        /// <summary>
        ///     Gets the sample Hall voltage measured in Volts for VDP samples over the YY geometry
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        [Scriptable]
        public double? HallVoltageYAverageInVolts { get; private set; }

        /// <summary>
        ///     Gets the sample Hall voltage in geometry C, in Volts. Only for Hall bar.
        /// </summary>
        [DataMember(Order = 4)]
        [Scriptable]
        public double GeometryCHallVoltageInVolts { get; }

        /// <summary>
        ///     Gets the sample Hall voltage in geometry D, in Volts. Only for Hall bar.
        /// </summary>
        [DataMember(Order = 5)]
        [Scriptable]
        public double GeometryDHallVoltageInVolts { get; }

        /// <summary>
        /// Gets the Current Average measured in Amps.
        /// </summary>
        [DataMember(Order = 6)]
        [Scriptable]
        public double CurrentAverageInAmps { get; }

        /// <summary>
        /// Gets the Average Current Measured in Geometry C, in Amps. Only for Hall bar.
        /// </summary>
        [DataMember(Order = 7)]
        [Scriptable]
        public double GeometryCCurrentAverageInAmps { get; }

        /// <summary>
        /// Gets the Average Current Measured in Geometry D, in Amps. Only for Hall bar.
        /// </summary>
        [DataMember(Order = 8)]
        [Scriptable]
        public double GeometryDCurrentAverageInAmps { get; }

        /// <summary>
        ///     Gets the carrier type, e.g. if the sample is N-type or P-type.
        /// </summary>
        [DataMember(Order = 9)]
        [Scriptable]
        public CarrierType CarrierType { get; }
        
        /// <summary>
        ///     Gets the raw data used in geometry C in order to obtain the Hall Voltage measured in Volts.
        /// </summary>
        [DataMember(Order = 10)]
        [Scriptable]
        public DcHallRawData GeometryCRawData { get; }

        /// <summary>
        ///     Gets the raw data used in geometry D in order to obtain the Hall Voltage measured in Volts.
        /// </summary>
        [DataMember(Order = 11)]
        [Scriptable]
        public DcHallRawData GeometryDRawData { get; }

        /// <summary>
        ///     Gets a value indicating whether the sample is in compliance. If true for the AC voltage measurement,
        ///     the carrier type was forced considering the excitation direction.
        /// </summary>
        [DataMember(Order = 12)]
        [Scriptable]
        public bool InCompliance { get; }

        /// <summary>
        ///     Gets a value indicating whether the input voltage was not measured properly due to an overload.
        /// </summary>
        [DataMember(Order = 13)]
        [Scriptable]
        public bool VoltageOverload { get; }

        /// <summary>
        ///     Gets a value indicating whether the excitation current was not properly measured due to an overload.
        /// </summary>
        [DataMember(Order = 14)]
        [Scriptable]
        public bool CurrentOverload { get; }
        
        /// <summary>
        ///     Gets the carrier type, e.g. if the sample is N-type or P-type from geometryC.
        /// </summary>
        [DataMember(Order = 15)]
        [Scriptable]
        public CarrierType GeometryCCarrierType { get; }
        
        /// <summary>
        ///     Gets the carrier type, e.g. if the sample is N-type or P-type from geometryD.
        /// </summary>
        [DataMember(Order = 16)]
        [Scriptable]
        public CarrierType GeometryDCarrierType { get; }

        /// <summary>
        /// Gets if the measurement sample has both field directions data.
        /// </summary>
        [Scriptable]
        public bool HasReverseFieldData => GeometryCRawData.NegativeExcitation != null && GeometryDRawData.PositiveExcitation != null;
    }
}
