/*
 * Holds the final result of one fast Hall measurement: the setup used, per-run statistics for Hall
 * voltage, Hall coefficient, carrier concentration and mobility, status flags, timing, and the
 * list of individual samples. The static builder registers two result tables for a Hall node, one
 * row per sample and one summary row. The two Convert methods then fill rows for those tables from
 * this object. Column count and column order in the builder must match the row layout written by
 * the Convert methods, so the three methods have to change together.
 */
namespace PrisaDex
{
    #region Using Directives

    using MCSPlatform.Sequence.Interfaces;
    using MCSPlatform.Sequence.ScriptGenerator;
    using MLInfrastructure;
    using System;
    using System.Linq;
    using MeasurementNodes;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    #endregion Using Directives

    /// <summary>
    /// Only the [DataMember] properties are serialized. The Scriptable properties that are computed
    /// from other values, such as the unit strings, current and resistance, are rebuilt on read.
    /// </summary>
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class FastHallMeasurementResult : MeasurementResultBase
    {
        /// <summary>
        /// Stores every argument as given, with no validation or derivation. Values are expected in
        /// SI units; unit conversion happens only when rows are written. The sample list is kept by
        /// reference, so later changes the caller makes to that list show up in
        /// CurrentAverageInAmps and in the sample rows.
        /// </summary>
        public FastHallMeasurementResult(FastHallMeasurementSetup setup,
            int numberOfSamples,
            double hallVoltageAverageInVolts,
            double hallVoltageStandardErrorInVolts,
            double hallVoltageSnr,
            double hallCoefficientAverageInMetersCubedPerCoulomb,
            double sheetHallCoefficientAverageInMetersSquaredPerCoulomb,
            double hallCoefficientStandardErrorInMetersCubedPerCoulomb,
            double sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb,
            CarrierType carrierType,
            int pTypeCount,
            int nTypeCount,
            double carrierConcentrationAveragePerMetersCubed,
            double sheetCarrierConcentrationAveragePerMetersSquared,
            double carrierConcentrationStandardErrorPerMetersCubed,
            double sheetCarrierConcentrationStandardErrorPerMetersSquared,
            double mobilityAverageInMetersSquaredPerVoltSecond,
            double mobilityStandardErrorInMetersSquaredPerVoltSecond,
            bool inCompliance,
            bool voltageOverload,
            bool currentOverload,
            bool inconsistentGeometries,
            DateTime startTime,
            DateTime endTime,
            double durationInSeconds,
            List<FastHallSample> fastHallSamples)
        {
            Setup = setup;
            NumberOfSamples = numberOfSamples;
            HallVoltageAverageInVolts = hallVoltageAverageInVolts;
            HallVoltageStandardErrorInVolts = hallVoltageStandardErrorInVolts;
            HallVoltageSnr = hallVoltageSnr; 
            HallCoefficientAverageInMetersCubedPerCoulomb = hallCoefficientAverageInMetersCubedPerCoulomb;
            SheetHallCoefficientAverageInMetersSquaredPerCoulomb = sheetHallCoefficientAverageInMetersSquaredPerCoulomb;
            HallCoefficientStandardErrorInMetersCubedPerCoulomb = hallCoefficientStandardErrorInMetersCubedPerCoulomb;
            SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb = sheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb;
            CarrierType = carrierType;
            PTypeCount = pTypeCount;
            NTypeCount = nTypeCount;
            CarrierConcentrationAveragePerMetersCubed = carrierConcentrationAveragePerMetersCubed;
            SheetCarrierConcentrationAveragePerMetersSquared = sheetCarrierConcentrationAveragePerMetersSquared;
            CarrierConcentrationStandardErrorPerMetersCubed = carrierConcentrationStandardErrorPerMetersCubed;
            SheetCarrierConcentrationStandardErrorPerMetersSquared = sheetCarrierConcentrationStandardErrorPerMetersSquared;
            MobilityAverageInMetersSquaredPerVoltSecond = mobilityAverageInMetersSquaredPerVoltSecond;
            MobilityStandardErrorInMetersSquaredPerVoltSecond = mobilityStandardErrorInMetersSquaredPerVoltSecond;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            InconsistentGeometries = inconsistentGeometries;

            StartTime = startTime;
            EndTime = endTime;
            DurationInSeconds = durationInSeconds;
            FastHallSamples = fastHallSamples;
        }

        #region Dynamic Script Properties

        #region Units

        /// <summary>
        /// The unit strings are read from resources on every access. They are exposed so scripts
        /// can label values without hard-coding units.
        /// </summary>
        [Scriptable]
        public string HallCoefficientUnitsSi => HallMeasurementResources.HallCoefficientUnitsSi;

        [Scriptable]
        public string HallCoefficientUnitsCgs => HallMeasurementResources.HallCoefficientUnitsCgs;

        [Scriptable]
        public string SheetHallCoefficientUnitsSi => HallMeasurementResources.SheetHallCoefficientUnitsSi;

        [Scriptable]
        public string SheetHallCoefficientUnitsCgs => HallMeasurementResources.SheetHallCoefficientUnitsCgs;

        [Scriptable]
        public string CarrierConcentrationUnitsSi => HallMeasurementResources.CarrierConcentrationUnitsSi;

        [Scriptable]
        public string CarrierConcentrationUnitsCgs => HallMeasurementResources.CarrierConcentrationUnitsCgs;

        [Scriptable]
        public string SheetCarrierConcentrationUnitsSi => HallMeasurementResources.SheetCarrierConcentrationUnitsSi;

        [Scriptable]
        public string SheetCarrierConcentrationUnitsCgs => HallMeasurementResources.SheetCarrierConcentrationUnitsCgs;

        [Scriptable]
        public string MobilityUnitsSi => HallMeasurementResources.MobilityUnitsSi;

        [Scriptable]
        public string MobilityUnitsCgs => HallMeasurementResources.MobilityUnitsCgs;

        #endregion Units

        /// <summary>
        /// When the excitation is not current, the current is averaged over the measured per-sample
        /// currents; for example, samples of 1.0e-3 and 1.2e-3 A give 1.1e-3 A. Otherwise the
        /// configured excitation value is returned. Enumerable.Average throws on an empty sequence,
        /// so a non-current run with no samples fails here.
        /// </summary>
        [Scriptable]
        public double CurrentAverageInAmps => Setup.ExcitationType != ExcitationType.Current ? FastHallSamples.Select(fhs => fhs.CurrentAverageInAmps).Average() : Setup.ExcitationValue;

        /// <summary>
        /// This is computed from the stored average Hall voltage and the current above; for
        /// example, 2e-3 V / 1e-3 A gives 2 Ω. Zero current gives infinity or NaN under double
        /// division rather than an exception.
        /// </summary>
        [Scriptable]
        public double HallResistanceAverageInOhms => HallVoltageAverageInVolts / CurrentAverageInAmps;

        #endregion Dynamic Script Properties

        [DataMember]
        [Scriptable]
        public FastHallMeasurementSetup Setup { get; }

        /// <summary>
        /// The value comes from the constructor argument and is not derived from
        /// FastHallSamples.Count, so the two can differ.
        /// </summary>
        [DataMember]
        [Scriptable]
        public int NumberOfSamples { get; private set; }

        [DataMember]
        [Scriptable]
        public double HallVoltageAverageInVolts{ get; }

        [DataMember]
        [Scriptable]
        public double HallVoltageStandardErrorInVolts { get; }

        [DataMember]
        [Scriptable]
        public double HallVoltageSnr { get; }

        [DataMember]
        [Scriptable]
        public double CarrierConcentrationAveragePerMetersCubed { get; }

        [DataMember]
        [Scriptable]
        public double SheetCarrierConcentrationAveragePerMetersSquared { get; }

        [DataMember]
        [Scriptable]
        public double CarrierConcentrationStandardErrorPerMetersCubed { get; }

        [DataMember]
        [Scriptable]
        public double SheetCarrierConcentrationStandardErrorPerMetersSquared { get; }

        [DataMember]
        [Scriptable]
        public double HallCoefficientAverageInMetersCubedPerCoulomb { get; }

        [DataMember]
        [Scriptable]
        public double SheetHallCoefficientAverageInMetersSquaredPerCoulomb { get; }

        [DataMember]
        [Scriptable]
        public double HallCoefficientStandardErrorInMetersCubedPerCoulomb { get; }

        [DataMember]
        [Scriptable]
        public double SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb { get; }

        /// <summary>
        /// PTypeCount and NTypeCount below record how many samples were classified as each carrier
        /// type, and CarrierType is the overall result stored alongside them.
        /// </summary>
        [DataMember]
        [Scriptable]
        public CarrierType CarrierType { get; }

        [DataMember]
        [Scriptable]
        public int PTypeCount { get; }

        [DataMember]
        [Scriptable]
        public int NTypeCount { get; }

        [DataMember]
        [Scriptable]
        public double MobilityAverageInMetersSquaredPerVoltSecond { get; }

        [DataMember]
        [Scriptable]
        public double MobilityStandardErrorInMetersSquaredPerVoltSecond { get; }

        [DataMember]
        [Scriptable]
        public bool InCompliance { get; }

        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; }

        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; }

        [DataMember]
        [Scriptable]
        public bool InconsistentGeometries { get; private set; }

        [DataMember]
        [Scriptable]
        public List<FastHallSample> FastHallSamples { get; }

        #region Builders

        /// <summary>
        /// Registers two metadata entries for the node, the per-sample table and then the summary
        /// table, and records an offset afterward. Unit labels follow hallNode.UseSiUnits.
        /// hallNode.SpecifySampleThickness chooses between bulk and sheet quantities. The current
        /// column is labeled as measured current in high-resistance mode and as source current
        /// otherwise.
        /// </summary>
        public static void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder,
            IHallMeasurementNode hallNode)
        {
            #region Samples

            // "_FastHallSamples" distinguishes this table from the summary table, which uses
            // "_FastHall" for the same node address.
            string idWithoutSuffix = "hall_" + hallNode.ScriptFriendlyAddress + "_FastHallSamples";
            string description = "Fast Hall " + hallNode.CurrentAddress + " Samples";
            // There are 11 columns here, matching the 11 values that
            // ConvertToSampleMeasurementResults writes after the loop values and in the same
            // order. Adding or reordering a column here requires the same change there.
            var columnInfo = new[]
            {
                new ColumnInfo(hallNode.Id, "Sample Number", DataType.Int32),
                new ColumnInfo(hallNode.Id, "Hall Resistance [Ohms]", DataType.Resistance),
                new ColumnInfo(hallNode.Id, ((hallNode.MeasurementMode == HallMeasurementMode.HighResistance) ? "Average Measured Current" : "Source Current") + " [Amps]", DataType.Current),
                new ColumnInfo(hallNode.Id, "Hall Voltage [Volts]", DataType.Voltage),
                new ColumnInfo(hallNode.Id, "Type", DataType.String),                
                new ColumnInfo(hallNode.Id, "Mobility [" +
                                            ((hallNode.UseSiUnits) ? HallMeasurementResources.MobilityUnitsSi : HallMeasurementResources.MobilityUnitsCgs) + "]",
                    DataType.Float32),
                new ColumnInfo(hallNode.Id,
                    ((hallNode.SpecifySampleThickness) ? "Carrier Concentration [" : "Sheet Carrier Concentration [") +
                    ((hallNode.UseSiUnits) ? (hallNode.SpecifySampleThickness) ? HallMeasurementResources.CarrierConcentrationUnitsSi : HallMeasurementResources.SheetCarrierConcentrationUnitsSi
                        : (hallNode.SpecifySampleThickness) ? HallMeasurementResources.CarrierConcentrationUnitsCgs : HallMeasurementResources.SheetCarrierConcentrationUnitsCgs) + "]", DataType.Float32),
                new ColumnInfo(hallNode.Id,
                    ((hallNode.SpecifySampleThickness) ? "Hall Coefficient [" : "Sheet Hall Coefficient [") +
                    ((hallNode.UseSiUnits) ? (hallNode.SpecifySampleThickness) ? HallMeasurementResources.HallCoefficientUnitsSi : HallMeasurementResources.SheetHallCoefficientUnitsSi
                        : (hallNode.SpecifySampleThickness) ? HallMeasurementResources.HallCoefficientUnitsCgs : HallMeasurementResources.SheetHallCoefficientUnitsCgs) + "]", DataType.Float32),
                new ColumnInfo(hallNode.Id, "V.Over", DataType.Boolean),
                new ColumnInfo(hallNode.Id, "I.Over", DataType.Boolean),                
                new ColumnInfo(hallNode.Id, "Compliance", DataType.Boolean)
            };
            // The loops from the builder are passed in so each table carries the loop columns that
            // ConvertTo…MeasurementResults fills from loopValues.
            var metadata = hallNode.GetMeasurementResultsMetadata(hallNode.ScriptFriendlyAddress,
                description,
                idWithoutSuffix,
                metadataBuilder.Loops,
                columnInfo);
            //modify ID to reflect the summary vs samples measurement results
            metadata.Id = metadata.Id + "_FastHallSamples";
            // The samples entry is added before the summary entry, so the summary is the later of
            // the two in the builder's list.
            metadataBuilder.AddMetadata(metadata);
            #endregion Samples

            #region Summary

            idWithoutSuffix = "hall_" + hallNode.ScriptFriendlyAddress + "_FastHall";
            description = "Fast Hall " + hallNode.CurrentAddress;
            // There are 19 columns here, matching the 19 values that
            // ConvertToSummaryMeasurementResults writes, in the same order: count, resistance,
            // current, voltage and its SE and SNR, type and counts, mobility, concentration and
            // Hall coefficient with SEs, then the four flags.
            columnInfo = new[]
            {
                new ColumnInfo(hallNode.Id, "Number Samples", DataType.Int32),
                new ColumnInfo(hallNode.Id, "Avg. Hall Resistance [Ohms]", DataType.Resistance),
                new ColumnInfo(hallNode.Id, ((hallNode.MeasurementMode == HallMeasurementMode.HighResistance) ? "Average Measured Current" : "Source Current") + " [Amps]", DataType.Current),
                new ColumnInfo(hallNode.Id, "Avg. Hall Voltage [Volts]", DataType.Voltage),
                new ColumnInfo(hallNode.Id, "Hall Voltage SE [Volts]", DataType.Voltage),
                new ColumnInfo(hallNode.Id, "Hall Voltage SNR", DataType.Float32),
                new ColumnInfo(hallNode.Id, "Type", DataType.String),
                new ColumnInfo(hallNode.Id, "P Type Count", DataType.Int32),
                new ColumnInfo(hallNode.Id, "N Type Count", DataType.Int32),
                new ColumnInfo(hallNode.Id,
                    "Mobility [" +
                    ((hallNode.UseSiUnits) ? HallMeasurementResources.MobilityUnitsSi : HallMeasurementResources.MobilityUnitsCgs) + "]",
                    DataType.Float32),
                new ColumnInfo(hallNode.Id,
                    "Mobility SE [" +
                    ((hallNode.UseSiUnits) ? HallMeasurementResources.MobilityUnitsSi : HallMeasurementResources.MobilityUnitsCgs) + "]",
                    DataType.Float32),
                new ColumnInfo(hallNode.Id,
                    ((hallNode.SpecifySampleThickness) ? "Carrier Concentration [" : "Sheet Carrier Concentration [") +
                    ((hallNode.UseSiUnits) ? (hallNode.SpecifySampleThickness) ? HallMeasurementResources.CarrierConcentrationUnitsSi : HallMeasurementResources.SheetCarrierConcentrationUnitsSi
                        : (hallNode.SpecifySampleThickness) ? HallMeasurementResources.CarrierConcentrationUnitsCgs : HallMeasurementResources.SheetCarrierConcentrationUnitsCgs) + "]", DataType.Float32),
                new ColumnInfo(hallNode.Id,
                    ((hallNode.SpecifySampleThickness) ? "Carrier Concentration SE [" : "Sheet Carrier Concentration SE [") +
                    ((hallNode.UseSiUnits) ? (hallNode.SpecifySampleThickness) ? HallMeasurementResources.CarrierConcentrationUnitsSi : HallMeasurementResources.SheetCarrierConcentrationUnitsSi
                        : (hallNode.SpecifySampleThickness) ? HallMeasurementResources.CarrierConcentrationUnitsCgs : HallMeasurementResources.SheetCarrierConcentrationUnitsCgs) + "]", DataType.Float32),
                new ColumnInfo(hallNode.Id,
                    ((hallNode.SpecifySampleThickness) ? "Hall Coefficient [" : "Sheet Hall Coefficient [") +
                    ((hallNode.UseSiUnits) ? (hallNode.SpecifySampleThickness) ? HallMeasurementResources.HallCoefficientUnitsSi : HallMeasurementResources.SheetHallCoefficientUnitsSi
                        : (hallNode.SpecifySampleThickness) ? HallMeasurementResources.HallCoefficientUnitsCgs : HallMeasurementResources.SheetHallCoefficientUnitsCgs) + "]", DataType.Float32),
                new ColumnInfo(hallNode.Id,
                    ((hallNode.SpecifySampleThickness) ? "Hall Coefficient SE [" : "Sheet Hall Coefficient SE [") +
                    ((hallNode.UseSiUnits) ? (hallNode.SpecifySampleThickness) ? HallMeasurementResources.HallCoefficientUnitsSi : HallMeasurementResources.SheetHallCoefficientUnitsSi
                        : (hallNode.SpecifySampleThickness) ? HallMeasurementResources.HallCoefficientUnitsCgs : HallMeasurementResources.SheetHallCoefficientUnitsCgs) + "]", DataType.Float32),
                new ColumnInfo(hallNode.Id, "Inconsistent Geometries", DataType.Boolean),
                new ColumnInfo(hallNode.Id, "V.Over", DataType.Boolean),
                new ColumnInfo(hallNode.Id, "I.Over", DataType.Boolean),                
                new ColumnInfo(hallNode.Id, "Compliance", DataType.Boolean)
            };
            metadata = hallNode.GetMeasurementResultsMetadata(hallNode.ScriptFriendlyAddress,
                description,
                idWithoutSuffix,
                metadataBuilder.Loops,
                columnInfo);
            //modify ID to reflect the summary vs samples measurement results
            metadata.Id = metadata.Id + "_FastHall";
            metadataBuilder.AddMetadata(metadata);

            // Runs after both entries are added, so the recorded value is the builder's metadata
            // count including this node's two tables.
            hallNode.MetadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);

            #endregion Summary
        }

        /// <summary>
        /// Writes one row per element of FastHallSamples into the given results. Each row starts
        /// with the loop values, followed by a zero-based sample index and 10 measured values. If
        /// there are no samples, no rows are added, but the argument checks still run. useSi should
        /// agree with the UseSiUnits setting used to build the column headers; otherwise values and
        /// unit labels disagree.
        /// </summary>
        [Scriptable]
        public void ConvertToSampleMeasurementResults(MeasurementResults fastHallSampleMeasurementResults, bool useSi,
            params object[] loopValues)
        {
            // This check runs before loopValues is read, so a null results object is reported
            // first.
            if (fastHallSampleMeasurementResults == null) throw new NullReferenceException("fastHallMeasurementResults cannot be null");
            // columns = loopValues + sample number + 10 results columns
            int requiredColumns = loopValues.Length + 11;
            // The results object reserves FirstUserColumnIndex leading columns of its own. For
            // example, with 2 loop values it needs at least 13 user columns plus that offset.
            if (fastHallSampleMeasurementResults.Columns.Count < requiredColumns + MeasurementResults.FirstUserColumnIndex)
            {
                throw new InvalidOperationException($"The MeasurementResults for FastHall requires at least {requiredColumns} columns");
            }
            // A thickness counts only when it is present and positive. Zero or a negative value
            // switches the output to sheet quantities, like a missing thickness.
            bool hasThickness = (Setup.SampleThicknessInMeters != null && Setup.SampleThicknessInMeters.HasValue && Setup.SampleThicknessInMeters.Value > 0);
            // These factors convert from SI to CGS. Carrier concentration goes from m⁻³ to cm⁻³
            // (×1e-6) or from m⁻² to cm⁻² (×1e-4); for example, 1e22 m⁻³ becomes 1e16 cm⁻³. Hall
            // coefficient uses the inverse factors, m³/C to cm³/C (×1e6) or m²/C to cm²/C (×1e4).
            // Mobility goes from m²/Vs to cm²/Vs (×1e4), so 0.1 becomes 1000.
            double carrierConcentrationUnitFactor = useSi ? 1 : hasThickness ? 1e-6 : 1e-4;
            double hallCoefficientUnitFactor = useSi ? 1 : hasThickness ? 1e6 : 1e4;
            double mobilityUnitFactor = useSi ? 1 : 1e4;

            // One array is reused for every row. The loop values are copied into its first slots
            // once, and each iteration overwrites only the slots after them.
            var resultRow = new object[requiredColumns];
            int loopSize = loopValues.Length;
            Array.Copy(loopValues, resultRow, loopSize);
            // for each fast hall sample
            for (int sampleIndex = 0; sampleIndex < FastHallSamples.Count; ++sampleIndex)
            {
                FastHallSample fastHallSample = FastHallSamples[sampleIndex];
                // The index written here is the position in FastHallSamples, starting at 0, not a
                // count starting at 1.
                resultRow[loopSize] = sampleIndex;
                resultRow[loopSize + 1] = fastHallSample.HallResistanceInOhms;
                resultRow[loopSize + 2] = fastHallSample.CurrentAverageInAmps;
                resultRow[loopSize + 3] = fastHallSample.HallVoltageInVolts;
                // The carrier type is written as its enum name, to match the String column in the
                // metadata.
                resultRow[loopSize + 4] = fastHallSample.CarrierType.ToString();
                resultRow[loopSize + 5] = fastHallSample.MobilityInMetersSquaredPerVoltSecond * mobilityUnitFactor;
                // Bulk values need a thickness, so without one the sheet quantities are written
                // into the same two columns.
                if (hasThickness) {
                    resultRow[loopSize + 6] = fastHallSample.CarrierConcentrationPerMetersCubed * carrierConcentrationUnitFactor;
                    resultRow[loopSize + 7] = fastHallSample.HallCoefficientInMetersCubedPerCoulomb * hallCoefficientUnitFactor;
                } else {
                    resultRow[loopSize + 6] = fastHallSample.SheetCarrierConcentrationPerMetersSquared * carrierConcentrationUnitFactor;
                    resultRow[loopSize + 7] = fastHallSample.SheetHallCoefficientInMetersSquaredPerCoulomb * hallCoefficientUnitFactor;
               }

                resultRow[loopSize + 8] = fastHallSample.VoltageOverload;
                resultRow[loopSize + 9] = fastHallSample.CurrentOverload;
                resultRow[loopSize + 10] = fastHallSample.InCompliance;
                fastHallSampleMeasurementResults.AddRow(resultRow);
            }
        }

		/// <summary>
		/// Writes a single summary row: the loop values, then 19 values in the order of the summary
		/// metadata columns. The average current and resistance are computed at this point, so the
		/// empty-sample case in CurrentAverageInAmps can throw here.
		/// </summary>
		[Scriptable]
		public void ConvertToSummaryMeasurementResults( MeasurementResults fastHallSummaryMeasurementResults, bool useSi, params object[] loopValues )
		{
			if( fastHallSummaryMeasurementResults == null ) throw new NullReferenceException( "fastHallMeasurementResults cannot be null" );
			// columns = loopValues + 19 results columns
			int requiredColumns = loopValues.Length + 19;
			if( fastHallSummaryMeasurementResults.Columns.Count < requiredColumns + MeasurementResults.FirstUserColumnIndex )
			{
				throw new InvalidOperationException( $"The MeasurementResults for FastHall requires at least {requiredColumns} columns" );
			}
			// This uses the same thickness and unit-factor rules as the sample conversion, so
			// summary and sample rows for one result share units.
			bool hasThickness = ( Setup.SampleThicknessInMeters != null && Setup.SampleThicknessInMeters.HasValue && Setup.SampleThicknessInMeters.Value > 0 );
			double carrierConcentrationUnitFactor = useSi ? 1 : hasThickness ? 1e-6 : 1e-4;
			double hallCoefficientUnitFactor = useSi ? 1 : hasThickness ? 1e6 : 1e4;
			double mobilityUnitFactor = useSi ? 1 : 1e4;

			var resultRow = new object[requiredColumns];
			int loopSize = loopValues.Length;
			Array.Copy( loopValues, resultRow, loopSize );

			resultRow[loopSize] = NumberOfSamples;
			resultRow[loopSize + 1] = HallResistanceAverageInOhms;
			// CurrentAverageInAmps is evaluated again here, after HallResistanceAverageInOhms has
			// already evaluated it once. For non-current excitation, that means averaging the
			// samples twice.
			resultRow[loopSize + 2] = CurrentAverageInAmps;
			resultRow[loopSize + 3] = HallVoltageAverageInVolts;
			resultRow[loopSize + 4] = HallVoltageStandardErrorInVolts;
			resultRow[loopSize + 5] = HallVoltageSnr;			
			resultRow[loopSize + 6] = CarrierType.ToString();
			resultRow[loopSize + 7] = PTypeCount;
			resultRow[loopSize + 8] = NTypeCount;
			// Both the mean and the standard error of mobility are scaled by the same factor,
			// since a standard error has the same units as its mean.
			resultRow[loopSize + 9] = MobilityAverageInMetersSquaredPerVoltSecond * mobilityUnitFactor;
			resultRow[loopSize + 10] = MobilityStandardErrorInMetersSquaredPerVoltSecond * mobilityUnitFactor;
			// Each average and its standard error come from the same family, bulk or sheet, so the
			// pairs in columns 11–14 always share units.
			if (hasThickness) {
                resultRow[loopSize + 11] = CarrierConcentrationAveragePerMetersCubed * carrierConcentrationUnitFactor;
                resultRow[loopSize + 12] = CarrierConcentrationStandardErrorPerMetersCubed * carrierConcentrationUnitFactor;
                resultRow[loopSize + 13] = HallCoefficientAverageInMetersCubedPerCoulomb * hallCoefficientUnitFactor;
                resultRow[loopSize + 14] = HallCoefficientStandardErrorInMetersCubedPerCoulomb * hallCoefficientUnitFactor;
            } else {
                resultRow[loopSize + 11] = SheetCarrierConcentrationAveragePerMetersSquared * carrierConcentrationUnitFactor;
                resultRow[loopSize + 12] = SheetCarrierConcentrationStandardErrorPerMetersSquared * carrierConcentrationUnitFactor;
                resultRow[loopSize + 13] = SheetHallCoefficientAverageInMetersSquaredPerCoulomb * hallCoefficientUnitFactor;
                resultRow[loopSize + 14] = SheetHallCoefficientStandardErrorInMetersSquaredPerCoulomb * hallCoefficientUnitFactor;
            }
			resultRow[loopSize + 15] = InconsistentGeometries;
			resultRow[loopSize + 16] = VoltageOverload;
			resultRow[loopSize + 17] = CurrentOverload;
			resultRow[loopSize + 18] = InCompliance;
			// The row is added once. Calling this method again appends another summary row rather
			// than replacing the earlier one.
			fastHallSummaryMeasurementResults.AddRow( resultRow );
		}
		#endregion Builders
	}
}
