/*
 * Holds the outcome of one DC Hall measurement, made serializable through both DataContract
 * attributes and a Newtonsoft JSON constructor, and turns it into rows of tabular measurement
 * results. The static BuildMeasurementResultsMetadata declares two tables for a Hall node: a
 * per-sample table and a one-row summary table. ConvertToSampleMeasurementResults and
 * ConvertToSummaryMeasurementResults then fill those tables. Each row puts any loop values first,
 * followed by Hall values in exactly the column order the metadata declared. Low-resistance mode
 * inserts four X/Y voltage columns after the Hall voltage SE column in both the metadata and the
 * summary row, and every later index is shifted by that count. Conversion from SI to CGS units
 * happens only when the summary row is written; the stored properties always stay in SI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementNodes;
using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;

namespace PrisaDex
{
    /// <summary>
    /// Namespace is empty, so DataContract serialization writes these members without an XML
    /// namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class DcHallMeasurementResult : MeasurementResultBase
    {
        /// <summary>
        /// Number of extra summary columns in low-resistance mode: X average, X SE, Y average and Y
        /// SE. Both the metadata builder and the summary conversion use this same constant, so
        /// their column indices stay aligned.
        /// </summary>
        private const int LowResistanceColumns = 4;

        /// <summary>
        /// Constructor for results without separate X/Y voltage components. It forwards null for
        /// the four nullable X/Y values, and because those members have EmitDefaultValue = false,
        /// they are left out of the serialized output.
        /// </summary>
        public DcHallMeasurementResult(
            DcHallMeasurementSetup setup,
            int numberOfSamples,
            double dcHallSnr,
            double hallVoltageAverageInVolts,
            double hallVoltageStandardErrorInVolts,
            double currentAverageInAmps,
            double mobilityAverageInMetersSquaredPerVoltSecond,
            double mobilityStandardErrorInMetersSquaredPerVoltSecond,
            double carrierConcentrationAveragePerMetersCubed,
            double sheetCarrierConcentrationAveragePerMetersSquared,
            double carrierConcentrationStandardErrorPerMetersCubed,
            double sheetCarrierConcentrationStandardErrorPerMetersSquared,
            double hallCoefficientAverageInMetersCubedPerCoulomb,
            double sheetHallCoefficientAverageInMetersSquaredPerCoulomb,
            double hallCoefficientStandardErrorInMetersCubedPerCoulomb,
            double sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb,
            CarrierType carrierType,
            int pTypeCount,
            int nTypeCount,
            DcHallGeometryResults geometryCSummaryResults,
            DcHallGeometryResults geometryDSummaryResults,
            bool inCompliance,
            bool voltageOverload,
            bool currentOverload,
            DateTime startTime,
            DateTime endTime,
            double durationInSeconds,
            List<DcHallResultSample> dcHallSamples)
            : this(
                setup,
                numberOfSamples,
                dcHallSnr,
                hallVoltageAverageInVolts,
                hallVoltageStandardErrorInVolts,
                null,
                null,
                null,
                null,
                currentAverageInAmps,
                mobilityAverageInMetersSquaredPerVoltSecond,
                mobilityStandardErrorInMetersSquaredPerVoltSecond,
                carrierConcentrationAveragePerMetersCubed,
                sheetCarrierConcentrationAveragePerMetersSquared,
                carrierConcentrationStandardErrorPerMetersCubed,
                sheetCarrierConcentrationStandardErrorPerMetersSquared,
                hallCoefficientAverageInMetersCubedPerCoulomb,
                sheetHallCoefficientAverageInMetersSquaredPerCoulomb,
                hallCoefficientStandardErrorInMetersCubedPerCoulomb,
                sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb,
                carrierType,
                pTypeCount,
                nTypeCount,
                geometryCSummaryResults,
                geometryDSummaryResults,
                inCompliance,
                voltageOverload,
                currentOverload,
                startTime,
                endTime,
                durationInSeconds,
                dcHallSamples)
        {
        }

        /// <summary>
        /// Newtonsoft uses this overload when deserializing, matching parameter names to property
        /// names. Many properties are getter-only and can be set only here.
        /// </summary>
        [JsonConstructor]
        public DcHallMeasurementResult(
            DcHallMeasurementSetup setup,
            int numberOfSamples,
            double dcHallSnr,
            double hallVoltageAverageInVolts,
            double hallVoltageStandardErrorInVolts,
            double? hallVoltageXAverageInVolts,
            double? hallVoltageXStandardErrorInVolts,
            double? hallVoltageYAverageInVolts,
            double? hallVoltageYStandardErrorInVolts,
            double currentAverageInAmps,
            double mobilityAverageInMetersSquaredPerVoltSecond,
            double mobilityStandardErrorInMetersSquaredPerVoltSecond,
            double carrierConcentrationAveragePerMetersCubed,
            double sheetCarrierConcentrationAveragePerMetersSquared,
            double carrierConcentrationStandardErrorPerMetersCubed,
            double sheetCarrierConcentrationStandardErrorPerMetersSquared,
            double hallCoefficientAverageInMetersCubedPerCoulomb,
            double sheetHallCoefficientAverageInMetersSquaredPerCoulomb,
            double hallCoefficientStandardErrorInMetersCubedPerCoulomb,
            double sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb,
            CarrierType carrierType,
            int pTypeCount,
            int nTypeCount,
            DcHallGeometryResults geometryCSummaryResults,
            DcHallGeometryResults geometryDSummaryResults,
            bool inCompliance,
            bool voltageOverload,
            bool currentOverload,
            DateTime startTime,
            DateTime endTime,
            double durationInSeconds,
            List<DcHallResultSample> dcHallSamples)
        {
            // All values are stored as given, with no range or null checks. The sample list at the
            // end is kept by reference, so later changes to the caller's list show up in
            // DcHallSamples.
            this.Setup = setup;
            this.NumberOfSamples = numberOfSamples;
            this.DcHallSnr = dcHallSnr;
            this.HallVoltageAverageInVolts = hallVoltageAverageInVolts;
            this.HallVoltageStandardErrorInVolts = hallVoltageStandardErrorInVolts;
            // These four are null when the result came from the shorter constructor. The summary
            // conversion writes them out only in low-resistance mode.
            this.HallVoltageXAverageInVolts = hallVoltageXAverageInVolts;
            this.HallVoltageXStandardErrorInVolts = hallVoltageXStandardErrorInVolts;
            this.HallVoltageYAverageInVolts = hallVoltageYAverageInVolts;
            this.HallVoltageYStandardErrorInVolts = hallVoltageYStandardErrorInVolts;
            this.CurrentAverageInAmps = currentAverageInAmps;
            this.MobilityAverageInMetersSquaredPerVoltSecond = mobilityAverageInMetersSquaredPerVoltSecond;
            this.MobilityStandardErrorInMetersSquaredPerVoltSecond =
                mobilityStandardErrorInMetersSquaredPerVoltSecond;
            this.CarrierConcentrationAveragePerMetersCubed = carrierConcentrationAveragePerMetersCubed;
            this.SheetCarrierConcentrationAveragePerMetersSquared =
                sheetCarrierConcentrationAveragePerMetersSquared;
            this.CarrierConcentrationStandardErrorPerMetersCubed =
                carrierConcentrationStandardErrorPerMetersCubed;
            this.SheetCarrierConcentrationStandardErrorPerMetersSquared =
                sheetCarrierConcentrationStandardErrorPerMetersSquared;
            this.HallCoefficientAverageInMetersCubedPerCoulomb = hallCoefficientAverageInMetersCubedPerCoulomb;
            this.SheetHallCoefficientAverageInMetersSquaredPerCoulomb =
                sheetHallCoefficientAverageInMetersSquaredPerCoulomb;
            this.HallCoefficientStandardErrorInMetersCubedPerCoulomb =
                hallCoefficientStandardErrorInMetersCubedPerCoulomb;
            this.SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb =
                sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb;
            this.CarrierType = carrierType;
            this.PTypeCount = pTypeCount;
            this.NTypeCount = nTypeCount;
            this.GeometryCSummaryResults = geometryCSummaryResults;
            this.GeometryDSummaryResults = geometryDSummaryResults;
            this.InCompliance = inCompliance;
            this.VoltageOverload = voltageOverload;
            this.CurrentOverload = currentOverload;
            this.StartTime = startTime;
            this.EndTime = endTime;
            this.DurationInSeconds = durationInSeconds;
            this.DcHallSamples = dcHallSamples;
        }

        /// <summary>
        /// The unit-label properties are not data members, so they are never serialized. They
        /// return the same resource strings that BuildMeasurementResultsMetadata puts into column
        /// headers, which lets scripts label values consistently.
        /// </summary>
        [Scriptable]
        public string HallCoefficientUnitsSi
        {
            get { return HallMeasurementResources.HallCoefficientUnitsSi; }
        }

        [Scriptable]
        public string HallCoefficientUnitsCgs
        {
            get { return HallMeasurementResources.HallCoefficientUnitsCgs; }
        }

        [Scriptable]
        public string SheetHallCoefficientUnitsSi
        {
            get { return HallMeasurementResources.SheetHallCoefficientUnitsSi; }
        }

        [Scriptable]
        public string SheetHallCoefficientUnitsCgs
        {
            get { return HallMeasurementResources.SheetHallCoefficientUnitsCgs; }
        }

        [Scriptable]
        public string CarrierConcentrationUnitsSi
        {
            get { return HallMeasurementResources.CarrierConcentrationUnitsSi; }
        }

        [Scriptable]
        public string CarrierConcentrationUnitsCgs
        {
            get { return HallMeasurementResources.CarrierConcentrationUnitsCgs; }
        }

        [Scriptable]
        public string SheetCarrierConcentrationUnitsSi
        {
            get { return HallMeasurementResources.SheetCarrierConcentrationUnitsSi; }
        }

        [Scriptable]
        public string SheetCarrierConcentrationUnitsCgs
        {
            get { return HallMeasurementResources.SheetCarrierConcentrationUnitsCgs; }
        }

        [Scriptable]
        public string MobilityUnitsSi
        {
            get { return HallMeasurementResources.MobilityUnitsSi; }
        }

        [Scriptable]
        public string MobilityUnitsCgs
        {
            get { return HallMeasurementResources.MobilityUnitsCgs; }
        }

        /// <summary>
        /// DataMember Order fixes the element order in DataContract output. Changing these numbers
        /// changes the serialized layout.
        /// </summary>
        [DataMember(Order = 1)]
        [Scriptable]
        public DcHallMeasurementSetup Setup { get; }

        [DataMember(Order = 2)]
        [Scriptable]
        public int NumberOfSamples { get; private set; }

        [DataMember(Order = 3)]
        [Scriptable]
        public double DcHallSnr { get; private set; }

        [DataMember(Order = 4)]
        [Scriptable]
        public double HallVoltageAverageInVolts { get; }

        [DataMember(Order = 5)]
        [Scriptable]
        public double HallVoltageStandardErrorInVolts { get; }

        /// <summary>
        /// EmitDefaultValue = false on the nullable X/Y members means a null value produces no
        /// element at all, rather than an explicit null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 6)]
        [Scriptable]
        public double? HallVoltageXAverageInVolts { get; private set; }

        [DataMember(EmitDefaultValue = false, Order = 7)]
        [Scriptable]
        public double? HallVoltageYAverageInVolts { get; private set; }

        [DataMember(EmitDefaultValue = false, Order = 8)]
        [Scriptable]
        public double? HallVoltageXStandardErrorInVolts { get; private set; }

        [DataMember(EmitDefaultValue = false, Order = 9)]
        [Scriptable]
        public double? HallVoltageYStandardErrorInVolts { get; private set; }

        /// <summary>
        /// When the setup's excitation type is Current, the summary row's current column shows the
        /// setup's excitation value instead of this measured average.
        /// </summary>
        [DataMember(Order = 10)]
        [Scriptable]
        public double CurrentAverageInAmps { get; }

        [DataMember(Order = 11)]
        [Scriptable]
        public double MobilityAverageInMetersSquaredPerVoltSecond { get; }

        [DataMember(Order = 12)]
        [Scriptable]
        public double MobilityStandardErrorInMetersSquaredPerVoltSecond { get; }

        [DataMember(Order = 13)]
        [Scriptable]
        public double CarrierConcentrationAveragePerMetersCubed { get; }

        [DataMember(Order = 14)]
        [Scriptable]
        public double SheetCarrierConcentrationAveragePerMetersSquared { get; }

        [DataMember(Order = 15)]
        [Scriptable]
        public double CarrierConcentrationStandardErrorPerMetersCubed { get; }

        [DataMember(Order = 16)]
        [Scriptable]
        public double SheetCarrierConcentrationStandardErrorPerMetersSquared { get; }

        [DataMember(Order = 17)]
        [Scriptable]
        public double HallCoefficientAverageInMetersCubedPerCoulomb { get; }

        [DataMember(Order = 18)]
        [Scriptable]
        public double SheetHallCoefficientAverageInMetersSquaredPerCoulomb { get; }

        [DataMember(Order = 19)]
        [Scriptable]
        public double HallCoefficientStandardErrorInMetersCubedPerCoulomb { get; }

        [DataMember(Order = 20)]
        [Scriptable]
        public double SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb { get; }

        /// <summary>
        /// CarrierType is written to both tables through ToString, so the enum member names appear
        /// as the "Type" strings.
        /// </summary>
        [DataMember(Order = 21)]
        [Scriptable]
        public CarrierType CarrierType { get; }

        [DataMember(Order = 22)]
        [Scriptable]
        public int PTypeCount { get; }

        [DataMember(Order = 23)]
        [Scriptable]
        public int NTypeCount { get; }

        /// <summary>
        /// The geometry C and D summaries are serialized and exposed to scripts, but neither
        /// conversion method writes them into a table row.
        /// </summary>
        [DataMember(Order = 24)]
        [Scriptable]
        public DcHallGeometryResults GeometryCSummaryResults { get; }

        [DataMember(Order = 25)]
        [Scriptable]
        public DcHallGeometryResults GeometryDSummaryResults { get; }

        [DataMember(Order = 26)]
        [Scriptable]
        public bool InCompliance { get; }

        [DataMember(Order = 27)]
        [Scriptable]
        public bool VoltageOverload { get; }

        [DataMember(Order = 28)]
        [Scriptable]
        public bool CurrentOverload { get; }

        /// <summary>
        /// Each element becomes one row of the sample table, and the element's list index is used
        /// as its sample number. The list must not be null when ConvertToSampleMeasurementResults
        /// runs, because that method reads Count directly.
        /// </summary>
        [DataMember(Order = 29)]
        [Scriptable]
        public List<DcHallResultSample> DcHallSamples { get; }

        /// <summary>
        /// Adds two metadata entries for the node, the sample table first and then the summary
        /// table. It then records the builder's resulting metadata count in the node's
        /// MetadataOffsets. The two Convert methods must write values in the same column order
        /// declared here.
        /// </summary>
        public static void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder,
            IHallMeasurementNode hallNode)
        {
            {
                // Measurement Results Metadata with loops
                var outputId = $"hall_{hallNode.ScriptFriendlyAddress}_DcHallSamples";
                // The display name uses CurrentAddress, while the output id uses
                // ScriptFriendlyAddress.
                var outputDisplayName = $"DC Hall {hallNode.CurrentAddress} Samples";
                // These three columns match, in order, the three values each sample row gets: the
                // zero-based sample index, the Hall voltage, and the carrier type name.
                var columns =
                    new ColumnInfo[]
                    {
                        new ColumnInfo(hallNode.Id, "Sample Number", DataType.Int),
                        new ColumnInfo(hallNode.Id, "Hall Voltage [Volts]", DataType.Voltage),
                        new ColumnInfo(hallNode.Id, "Type", DataType.String)
                    };

                // Loop definitions are passed in with the columns. The Convert methods, in turn,
                // copy loop values into the leading positions of each row ahead of these columns.
                var hallSamplesResultMetadata = hallNode.GetMeasurementResultsMetadata(
                    hallNode.ScriptFriendlyAddress, outputDisplayName, outputId, metadataBuilder.Loops, columns);
                // The suffix keeps this entry's Id distinct from the summary entry, which gets
                // "_DCHall" further down, even though both start from the same address.
                hallSamplesResultMetadata.Id += "_DCHallSamples";
                metadataBuilder.AddMetadata(hallSamplesResultMetadata);
            }

            // print columns for output results
            var useCarrierConcentrationUnits =
                hallNode.SpecifySampleThickness; // carrier concentration vs sheet carrier concentration
            string mobilityUnits;
            string carrierConcentrationUnits;
            string hallCoefficientUnits;
            // Unit labels are chosen once here and reused in both the average and the SE headers
            // of each quantity.
            if (hallNode.UseSiUnits)
            {
                mobilityUnits = HallMeasurementResources.MobilityUnitsSi;
                carrierConcentrationUnits = useCarrierConcentrationUnits
                    ? HallMeasurementResources.CarrierConcentrationUnitsSi
                    : HallMeasurementResources.SheetCarrierConcentrationUnitsSi;
                hallCoefficientUnits = useCarrierConcentrationUnits
                    ? HallMeasurementResources.HallCoefficientUnitsSi
                    : HallMeasurementResources.SheetHallCoefficientUnitsSi;
            }
            else
            {
                mobilityUnits = HallMeasurementResources.MobilityUnitsCgs;
                carrierConcentrationUnits = useCarrierConcentrationUnits
                    ? HallMeasurementResources.CarrierConcentrationUnitsCgs
                    : HallMeasurementResources.SheetCarrierConcentrationUnitsCgs;
                hallCoefficientUnits = useCarrierConcentrationUnits
                    ? HallMeasurementResources.HallCoefficientUnitsCgs
                    : HallMeasurementResources.SheetHallCoefficientUnitsCgs;
            }

            {
                // Measurement Results Metadata with loops
                var outputId = $"hall_{hallNode.ScriptFriendlyAddress}_DcHall";
                var outputDisplayName = $"DC Hall {hallNode.CurrentAddress}";
                // In low-resistance mode every column after Hall voltage SE moves right by four,
                // to make room for the X/Y columns at indices 4 to 7.
                var columnOffset = hallNode.MeasurementMode == HallMeasurementMode.LowResistance
                    ? LowResistanceColumns
                    : 0;
                // The base layout has 17 columns. In low-resistance mode there are 21: SNR sits at
                // index 8 instead of 4, and Compliance at 20 instead of 16.
                var columns = new ColumnInfo[17 + columnOffset];
                columns[0] = new ColumnInfo(hallNode.Id, "Number Samples", DataType.Int);
                // An immediately invoked lambda picks the current column's label from the
                // measurement mode. The " [Amps]" suffix is the same for every mode.
                columns[1] = new ColumnInfo(hallNode.Id,
                    ((Func<string>)(() =>
                    {
                        switch (hallNode.MeasurementMode)
                        {
                            case HallMeasurementMode.HighResistance: return "Average Measured Current";
                            case HallMeasurementMode.LowResistance: return "Source RMS Current";
                            default: return "Source Current";
                        }
                    }))()+ " [Amps]", DataType.Current);
                columns[2] = new ColumnInfo(hallNode.Id, "Avg. Hall Voltage [Volts]", DataType.Voltage);
                columns[3] = new ColumnInfo(hallNode.Id, "Hall Voltage SE [Volts]", DataType.Voltage);
                if (hallNode.MeasurementMode == HallMeasurementMode.LowResistance)
                {
                    columns[4] = new ColumnInfo(hallNode.Id, "Avg. X Voltage [V]", DataType.Voltage);
                    columns[5] = new ColumnInfo(hallNode.Id, "X SE [V]", DataType.Voltage);
                    columns[6] = new ColumnInfo(hallNode.Id, "Avg. Y Voltage [V]", DataType.Voltage);
                    columns[7] = new ColumnInfo(hallNode.Id, "Y SE [V]", DataType.Voltage);
                }
                // From here on, indices are written as a base plus columnOffset, so these lines
                // stay correct in both layouts.
                columns[4 + columnOffset] = new ColumnInfo(hallNode.Id, "Hall Voltage SNR", DataType.Float);
                columns[5 + columnOffset] = new ColumnInfo(hallNode.Id, "Type", DataType.String);
                columns[6 + columnOffset] = new ColumnInfo(hallNode.Id, "P Type Count", DataType.Int);
                columns[7 + columnOffset] = new ColumnInfo(hallNode.Id, "N Type Count", DataType.Int);
                columns[8 + columnOffset] = new ColumnInfo(hallNode.Id, $"Mobility [{mobilityUnits}]", DataType.Float);
                columns[9 + columnOffset] = new ColumnInfo(hallNode.Id, $"Mobility SE [{mobilityUnits}]", DataType.Float);
                {
                    // Each of the four blocks below picks a volume or sheet label from the same
                    // flag. They must use the same order (average, SE, Hall coefficient average,
                    // Hall coefficient SE) as positions 10 to 13 in the summary row.
                    var sampleConcentrationDisplayName = useCarrierConcentrationUnits
                        ? $"Carrier Concentration [{carrierConcentrationUnits}]"
                        : $"Sheet Carrier Concentration [{carrierConcentrationUnits}]";
                    columns[10 + columnOffset] =
                        new ColumnInfo(hallNode.Id, sampleConcentrationDisplayName, DataType.Float);
                }
                {
                    var sampleConcentrationDisplayName = useCarrierConcentrationUnits
                        ? $"Carrier Concentration SE [{carrierConcentrationUnits}]"
                        : $"Sheet Carrier Concentration SE [{carrierConcentrationUnits}]";
                    columns[11 + columnOffset] =
                        new ColumnInfo(hallNode.Id, sampleConcentrationDisplayName, DataType.Float);
                }
                {
                    var hallCoefficientDisplayName = useCarrierConcentrationUnits
                        ? $"Hall Coefficient [{hallCoefficientUnits}]"
                        : $"Sheet Hall Coefficient [{hallCoefficientUnits}]";
                    columns[12 + columnOffset] =
                        new ColumnInfo(hallNode.Id, hallCoefficientDisplayName, DataType.Float);
                }
                {
                    var hallCoefficientDisplayName = useCarrierConcentrationUnits
                        ? $"Hall Coefficient SE [{hallCoefficientUnits}]"
                        : $"Sheet Hall Coefficient SE [{hallCoefficientUnits}]";
                    columns[13 + columnOffset] =
                        new ColumnInfo(hallNode.Id, hallCoefficientDisplayName, DataType.Float);
                }
                // The last three boolean columns correspond to VoltageOverload, CurrentOverload
                // and InCompliance, in that order.
                columns[14 + columnOffset] = new ColumnInfo(hallNode.Id, "V.Over", DataType.Bool);
                columns[15 + columnOffset] = new ColumnInfo(hallNode.Id, "I.Over", DataType.Bool);
                columns[16 + columnOffset] = new ColumnInfo(hallNode.Id, "Compliance", DataType.Bool);

                var hallResultMetadata = hallNode.GetMeasurementResultsMetadata(
                    hallNode.ScriptFriendlyAddress, outputDisplayName, outputId, metadataBuilder.Loops, columns);
                hallResultMetadata.Id += "_DCHall";
                metadataBuilder.AddMetadata(hallResultMetadata);
            }

            // Records the metadata count after both entries are added, which marks the position
            // just past this node's two entries in the builder's list.
            hallNode.MetadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
        }

        /// <summary>
        /// Appends one row per element of DcHallSamples. Each row holds the loop values followed by
        /// the sample index, the voltage and the carrier type name. An empty sample list adds no
        /// rows.
        /// </summary>
        [Scriptable]
        public void ConvertToSampleMeasurementResults(MeasurementResults dcHallMeasurementSampleResults,
            params object[] loopValues)
        {
            if (dcHallMeasurementSampleResults is null)
            {
                throw new NullReferenceException("dcHallMeasurementResults cannot be null");
            }

            // Each row holds the loop values plus three sample values. For example, two loop
            // values give five values per row.
            var expectedColumnCount = loopValues.Length + 3;
            // The results must also have room for the FirstUserColumnIndex leading columns. With
            // two loop values, at least 5 plus FirstUserColumnIndex columns are required, or the
            // method throws before adding any row.
            if (dcHallMeasurementSampleResults.Columns.Count <
                expectedColumnCount + MeasurementResults.FirstUserColumnIndex)
            {
                throw new InvalidOperationException(
                    $"The MeasurementResults for DC Hall requires at least {expectedColumnCount} columns");
            }

            // A single array is used for every row. The loop prefix is copied once, and only the
            // three trailing slots are overwritten on each pass before the array goes to AddRow.
            var values = new object[expectedColumnCount];

            // first columns contain the values of any loops.
            var dcHallValuesOffset = loopValues.Length;
            Array.Copy(loopValues, values, dcHallValuesOffset);

            for (var i = 0; i < DcHallSamples.Count; i++)
            {
                var dcHallSample = DcHallSamples[i];
                // Sample numbers are zero-based list indices, so the first sample is written as 0.
                values[dcHallValuesOffset] = i;
                values[dcHallValuesOffset + 1] = dcHallSample.HallVoltageInVolts;
                values[dcHallValuesOffset + 2] = dcHallSample.CarrierType.ToString();
                dcHallMeasurementSampleResults.AddRow(values);
            }
        }

        /// <summary>
        /// Appends exactly one summary row whose values follow the metadata layout. Mobility,
        /// concentration and Hall coefficient are converted to CGS units when useSi is false.
        /// </summary>
        [Scriptable]
        public void ConvertToSummaryMeasurementResults(MeasurementResults dcHallSummaryMeasurementResults, bool useSi,
            params object[] loopValues)
        {
            if (dcHallSummaryMeasurementResults is null)
            {
                throw new NullReferenceException("dcHallMeasurementResults cannot be null");
            }

            // In low-resistance mode the row carries four extra X/Y values, so the required width
            // grows from 17 to 21 beyond the loop values. For example, one loop value in
            // low-resistance mode needs 22 values.
            var lowResistanceColumns = Setup.MeasurementMode == HallMeasurementMode.LowResistance ? LowResistanceColumns : 0;
            var expectedColumnCount = loopValues.Length + lowResistanceColumns + 17;
            if (dcHallSummaryMeasurementResults.Columns.Count <
                expectedColumnCount + MeasurementResults.FirstUserColumnIndex)
            {
                throw new InvalidOperationException(
                    $"The MeasurementResults for DC Hall requires at least {expectedColumnCount} columns");
            }

            // Thickness counts as present only when it has a value greater than zero. A zero or
            // negative thickness falls back to the sheet quantities.
            var sampleThicknessExists = Setup.SampleThicknessInMeters != null &&
                                        Setup.SampleThicknessInMeters.HasValue &&
                                        Setup.SampleThicknessInMeters.Value > 0;

            // SI values pass through unchanged. For CGS, per cubic metre becomes per cubic
            // centimetre by multiplying by 1e-6, and per square metre becomes per square
            // centimetre by multiplying by 1e-4. For example, 2e22 per cubic metre is written as
            // 2e16.
            var sheetConcentrationToUnitsMultiplier =
                useSi
                    ? 1d
                    : sampleThicknessExists
                        ? 1e-06
                        : 0.0001;

            // The Hall coefficient scales the opposite way: cubic metres per coulomb become cubic
            // centimetres per coulomb by multiplying by 1e6, and square metres per coulomb become
            // square centimetres per coulomb by multiplying by 1e4.
            var hallCoefficientToUnitsMultiplier = useSi
                ? 1d
                : sampleThicknessExists
                    ? 1e+06
                    : 10000d;

            // One square metre is 1e4 square centimetres, so 0.15 square metres per volt-second is
            // written as 1500 in CGS.
            var mobilityToUnitsMultiplier = useSi ? 1d : 10000d;

            var values = new object[expectedColumnCount];

            // first columns contain the values of any loops.
            var dcHallValuesOffset = loopValues.Length;
            Array.Copy(loopValues, values, dcHallValuesOffset);

            values[dcHallValuesOffset] = NumberOfSamples;
            // When the excitation type is Current, the configured excitation value is written;
            // otherwise the measured average current is written.
            values[dcHallValuesOffset + 1] = Setup.ExcitationType == ExcitationType.Current
                ? Setup.ExcitationValue
                : CurrentAverageInAmps;
            values[dcHallValuesOffset + 2] = HallVoltageAverageInVolts;
            values[dcHallValuesOffset + 3] = HallVoltageStandardErrorInVolts;
            if (Setup.MeasurementMode == HallMeasurementMode.LowResistance)
            {
                // The nullable X/Y values are boxed, so a missing component becomes a null cell
                // rather than zero.
                values[dcHallValuesOffset + 4] = HallVoltageXAverageInVolts;
                values[dcHallValuesOffset + 5] = HallVoltageXStandardErrorInVolts;
                values[dcHallValuesOffset + 6] = HallVoltageYAverageInVolts;
                values[dcHallValuesOffset + 7] = HallVoltageYStandardErrorInVolts;
            }
            // Shifting the offset lets the indices below match the metadata's
            // base-plus-columnOffset positions. For example, with two loop values in
            // low-resistance mode the offset becomes 6, and SNR lands at index 10.
            dcHallValuesOffset += lowResistanceColumns;
            values[dcHallValuesOffset + 4] = DcHallSnr;
            values[dcHallValuesOffset + 5] = CarrierType.ToString();
            values[dcHallValuesOffset + 6] = PTypeCount;
            values[dcHallValuesOffset + 7] = NTypeCount;
            values[dcHallValuesOffset + 8] = MobilityAverageInMetersSquaredPerVoltSecond *
                                             mobilityToUnitsMultiplier;
            values[dcHallValuesOffset + 9] = MobilityStandardErrorInMetersSquaredPerVoltSecond *
                                             mobilityToUnitsMultiplier;

            // Whether volume or sheet values are written is decided here from the setup's
            // thickness, while the header text was chosen from the node's SpecifySampleThickness
            // flag when the metadata was built.
            if (sampleThicknessExists)
            {
                values[dcHallValuesOffset + 10] =
                    CarrierConcentrationAveragePerMetersCubed * sheetConcentrationToUnitsMultiplier;
                values[dcHallValuesOffset + 11] =
                    CarrierConcentrationStandardErrorPerMetersCubed * sheetConcentrationToUnitsMultiplier;
                values[dcHallValuesOffset + 12] =
                    HallCoefficientAverageInMetersCubedPerCoulomb * hallCoefficientToUnitsMultiplier;
                values[dcHallValuesOffset + 13] =
                    HallCoefficientStandardErrorInMetersCubedPerCoulomb * hallCoefficientToUnitsMultiplier;
            }
            else
            {
                values[dcHallValuesOffset + 10] =
                    SheetCarrierConcentrationAveragePerMetersSquared * sheetConcentrationToUnitsMultiplier;
                values[dcHallValuesOffset + 11] =
                    SheetCarrierConcentrationStandardErrorPerMetersSquared *
                    sheetConcentrationToUnitsMultiplier;
                values[dcHallValuesOffset + 12] =
                    SheetHallCoefficientAverageInMetersSquaredPerCoulomb *
                    hallCoefficientToUnitsMultiplier;
                values[dcHallValuesOffset + 13] =
                    SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb *
                    hallCoefficientToUnitsMultiplier;
            }

            // The last three booleans follow the V.Over, I.Over and Compliance column order
            // declared in the metadata.
            values[dcHallValuesOffset + 14] = VoltageOverload;
            values[dcHallValuesOffset + 15] = CurrentOverload;
            values[dcHallValuesOffset + 16] = InCompliance;
            dcHallSummaryMeasurementResults.AddRow(values);
        }
    }
}
