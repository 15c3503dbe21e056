using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;

namespace PrisaDex
{
    /// <summary>
    /// Represents a measurement sample of a DC Hall measurement.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public class DcHallResultSample
    {
        /// <summary>
        /// The scalar fields are copied from sample, so sample must not be null. Only the
        /// positive-field raw data is required. Negative-field data defaults to null for
        /// measurements without field reversal.
        /// </summary>
        public DcHallResultSample(DcHallSample sample, DcHallRawData positiveFieldGeometryCData, DcHallRawData positiveFieldGeometryDData,  DcHallRawData negativeFieldGeometryCData = null,  DcHallRawData negativeFieldGeometryDData = null)
        {
            // DcHallSample has no DataMember attribute, so it is not part of the data contract and
            // reads back as null after DataContract deserialization. The copied scalar fields
            // below are what survive serialization.
            DcHallSample = sample;
            HallVoltageInVolts = sample.HallVoltageInVolts;
            GeometryCHallVoltageInVolts = sample.GeometryCHallVoltageInVolts;
            GeometryDHallVoltageInVolts = sample.GeometryDHallVoltageInVolts;
            CurrentAverageInAmps = sample.CurrentAverageInAmps;
            GeometryCCurrentAverageInAmps = sample.GeometryCCurrentAverageInAmps;
            GeometryDCurrentAverageInAmps = sample.GeometryDCurrentAverageInAmps;
            CarrierType = sample.CarrierType;
            InCompliance = sample.InCompliance;
            VoltageOverload = sample.VoltageOverload;
            CurrentOverload = sample.CurrentOverload;

            // The four raw-data slots are taken from the arguments, not from
            // sample.GeometryCRawData and sample.GeometryDRawData, so the two sources can differ.
            PositiveFieldGeometryCData = positiveFieldGeometryCData;
            PositiveFieldGeometryDData = positiveFieldGeometryDData;
            NegativeFieldGeometryCData = negativeFieldGeometryCData;
            NegativeFieldGeometryDData = negativeFieldGeometryDData;
        }
        
        /// <summary>
        /// For parsing from JSON.
        /// </summary>
        [JsonConstructor]
        private DcHallResultSample(){}
        
        /// <summary>
        /// This property is get-only with no setter, so the private JSON constructor leaves it null
        /// unless the serializer writes the backing field.
        /// </summary>
        public DcHallSample DcHallSample { get; }
        /// <summary>
        ///     Gets the sample Hall voltage measured in Volts.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double HallVoltageInVolts { get; private set; }

        /// <summary>
        ///     Gets the sample Hall voltage in geometry C, in Volts. Only for Hall bar.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double GeometryCHallVoltageInVolts { get; private set; }

        /// <summary>
        ///     Gets the sample Hall voltage in geometry D, in Volts. Only for Hall bar.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double GeometryDHallVoltageInVolts { get; private set; }
        
        /// <summary>
        /// Gets the Current Average measured in Amps.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double CurrentAverageInAmps { get; private set; }

        /// <summary>
        /// Gets the Average Current Measured in Geometry C, in Amps. Only for Hall bar.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double GeometryCCurrentAverageInAmps { get; private set; }

        /// <summary>
        /// Gets the Average Current Measured in Geometry D, in Amps. Only for Hall bar.
        /// </summary>
        [DataMember]
        [Scriptable]
        public double GeometryDCurrentAverageInAmps { get; private set; }

        /// <summary>
        ///     Gets the carrier type, e.g. if the sample is N-type or P-type.
        /// </summary>
        [DataMember]
        [Scriptable]
        public CarrierType CarrierType { get; private set; }

        /// <summary>
        ///     Gets the raw data used  in geometry C with positive B field in order to obtain the Hall Voltage measured in Volts.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DcHallRawData PositiveFieldGeometryCData { get; private set; }

        /// <summary>
        ///     Gets the raw data used  in geometry D with positive B field in order to obtain the Hall Voltage measured in Volts.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DcHallRawData PositiveFieldGeometryDData { get; private set; }

        /// <summary>
        ///     Gets the raw data used  in geometry C with negative B field in order to obtain the Hall Voltage measured in Volts.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DcHallRawData NegativeFieldGeometryCData { get; private set; }

        /// <summary>
        ///     Gets the raw data used  in geometry D with negative B field in order to obtain the Hall Voltage measured in Volts.
        /// </summary>
        [DataMember]
        [Scriptable]
        public DcHallRawData NegativeFieldGeometryDData { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether the sample is in compliance. If true for the AC voltage measurement,
        ///     the carrier type was forced considering the excitation direction.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool InCompliance { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether the input voltage was not measured properly due to an overload.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether the excitation current was not properly measured due to an overload.
        /// </summary>
        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; private set; }   
    }
}
