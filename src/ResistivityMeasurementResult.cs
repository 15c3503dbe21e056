/*
 * Holds the outcome of a resistivity measurement: per-sample readings for two contact geometries,
 * A and B, plus averages, standard errors, f-value averages, a signal-to-noise ratio and status
 * flags, all exposed to data contract serialization and to scripts. CalculateStatisticalResults
 * derives every summary value from ResistivitySamples, so the samples must be complete and Setup
 * assigned before it runs. BuildMeasurementResultsMetadata describes two result tables for a Hall
 * node, one per geometry. ConvertToMeasurementResults later fills tables laid out that way: one
 * row per sample into each geometry table and, when a third table is passed, one row of summary
 * values. The values written for each row must follow the column order that the metadata builder
 * chose for the same sample type and thickness.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.MeasurementNodes;
using MathNet.Numerics;
using MathNet.Numerics.Statistics;

namespace PrisaDex;

[DataContract(Namespace = "")]
[Scriptable]
public class ResistivityMeasurementResult : MeasurementResultBase
{
    [Scriptable]
    public string ResistivityUnitsSi => HallMeasurementResources.ResistivityUnitsSi;

    /// <summary>
    /// ConvertToMeasurementResults looks for this label inside a column name to decide whether to
    /// multiply bulk values by 100.
    /// </summary>
    [Scriptable]
    public string ResistivityUnitsCgs => HallMeasurementResources.ResistivityUnitsCgs;

    [Scriptable]
    public string ResistivitySheetUnits => HallMeasurementResources.ResistivitySheetUnits;

    /// <summary>
    /// Starts with an empty sample list, so NumberOfSamples and the sample loops work before any
    /// sample is added.
    /// </summary>
    public ResistivityMeasurementResult(ResistivityMeasurementSetup setup)
    {
        Setup = setup;
        ResistivitySamples = new List<ResistivitySample>();
    }

    /// <summary>
    /// Leaves Setup unset. CalculateStatisticalResults reads Setup.MeasurementMode, so Setup must
    /// be assigned before that call.
    /// </summary>
    public ResistivityMeasurementResult()
    {
        ResistivitySamples = new List<ResistivitySample>();
    }

    /// <summary>
    /// Restores a result from values that were already computed and recalculates nothing.
    /// AverageMeasuredCurrent is not a parameter, so it stays null. The given list is stored by
    /// reference, and NumberOfSamples reads its count.
    /// </summary>
    public ResistivityMeasurementResult(ResistivityMeasurementSetup setup,
        double resistivitySnr, double resistivityAverageInOhmMeters, double sheetResistivityAverageInOhmsPerSquare,
        double resistivityStandardErrorInOhmMeters, double sheetResistivityStandardErrorInOhmsPerSquare,
        double geometryAResistivityAverageInOhmMeters, double geometryASheetResistivityAverageInOhmsPerSquare,
        double geometryAResistivityStandardErrorInOhmMeters, double geometryASheetResistivityStandardErrorInOhmsPerSquare,
        double? geometryAfValueAverage, double geometryBResistivityAverageInOhmMeters, double geometryBSheetResistivityAverageInOhmsPerSquare,
        double geometryBResistivityStandardErrorInOhmMeters, double geometryBSheetResistivityStandardErrorInOhmsPerSquare,
        double? geometryBfValueAverage, double actualBlankingTimeInSeconds,
        bool inCompliance, bool voltageOverload, bool currentOverload, bool negativeResistivity, bool inconsistentGeometries,
        List<ResistivitySample> resistivitySamples, DateTime startTime, DateTime endTime, double durationInSeconds) 
    {
        Setup = setup;
        ResistivitySnr = resistivitySnr;
        ResistivityAverageInOhmMeters = resistivityAverageInOhmMeters;
        SheetResistivityAverageInOhmsPerSquare = sheetResistivityAverageInOhmsPerSquare;
        ResistivityStandardErrorInOhmMeters = resistivityStandardErrorInOhmMeters;
        SheetResistivityStandardErrorInOhmsPerSquare = sheetResistivityStandardErrorInOhmsPerSquare;
        GeometryAResistivityAverageInOhmMeters = geometryAResistivityAverageInOhmMeters;
        GeometryASheetResistivityAverageInOhmsPerSquare = geometryASheetResistivityAverageInOhmsPerSquare;
        GeometryAResistivityStandardErrorInOhmMeters = geometryAResistivityStandardErrorInOhmMeters;
        GeometryASheetResistivityStandardErrorInOhmsPerSquare = geometryASheetResistivityStandardErrorInOhmsPerSquare;
        GeometryAFValueAverage = geometryAfValueAverage;
        GeometryBResistivityAverageInOhmMeters = geometryBResistivityAverageInOhmMeters;
        GeometryBSheetResistivityAverageInOhmsPerSquare = geometryBSheetResistivityAverageInOhmsPerSquare;
        GeometryBResistivityStandardErrorInOhmMeters = geometryBResistivityStandardErrorInOhmMeters;
        GeometryBSheetResistivityStandardErrorInOhmsPerSquare = geometryBSheetResistivityStandardErrorInOhmsPerSquare;
        GeometryBFValueAverage = geometryBfValueAverage;
        ActualBlankingTimeInSeconds = actualBlankingTimeInSeconds;
        InCompliance = inCompliance;
        VoltageOverload = voltageOverload;
        CurrentOverload = currentOverload;
        NegativeResistivity = negativeResistivity;
        InconsistentGeometries = inconsistentGeometries;
        ResistivitySamples = resistivitySamples;
        StartTime = startTime;
        EndTime = endTime;
        DurationInSeconds = durationInSeconds;
    }

    /// <summary>
    /// Its MeasurementMode decides whether CalculateStatisticalResults fills
    /// AverageMeasuredCurrent.
    /// </summary>
    [DataMember]
    [Scriptable]
    public ResistivityMeasurementSetup Setup { get; protected set; }

    /// <summary>
    /// Derived from the sample list, so it can never disagree with the stored samples. The setter,
    /// which the data contract serializer requires, drops the value read back.
    /// </summary>
    [DataMember]
    [Scriptable]
    public int NumberOfSamples { get => ResistivitySamples.Count; private set { } }

    /// <summary>
    /// Set by CalculateStatisticalResults to the absolute ratio of an average to its standard
    /// error: the bulk pair when the bulk average is a number, otherwise the sheet pair.
    /// </summary>
    [DataMember]
    [Scriptable]
    public double ResistivitySnr { get; private set; }

    [DataMember]
    [Scriptable]
    public double ResistivityAverageInOhmMeters { get; private set; }

    [DataMember]
    [Scriptable]
    public double SheetResistivityAverageInOhmsPerSquare { get; private set; }

    /// <summary>
    /// Standard error of the mean, set by CalculateStatisticalResults: the sample standard
    /// deviation divided by the square root of the sample count.
    /// </summary>
    [DataMember]
    [Scriptable]
    public double ResistivityStandardErrorInOhmMeters { get; private set; }

    [DataMember]
    [Scriptable]
    public double SheetResistivityStandardErrorInOhmsPerSquare { get; private set; }

    /// <summary>
    /// Nullable, although the matching constructor parameter is a plain double. In
    /// ConvertToMeasurementResults, multiplying a null value by the scale gives null.
    /// </summary>
    [DataMember]
    [Scriptable]
    public double? GeometryAResistivityAverageInOhmMeters { get; private set; }

    [DataMember]
    [Scriptable]
    public double? GeometryASheetResistivityAverageInOhmsPerSquare { get; private set; }

    [DataMember]
    [Scriptable]
    public double GeometryAResistivityStandardErrorInOhmMeters { get; private set; }

    [DataMember]
    [Scriptable]
    public double GeometryASheetResistivityStandardErrorInOhmsPerSquare { get; private set; }

    /// <summary>
    /// Mean of the per-sample geometry A f values. FValueLessThanPoint95 compares it with 0.95.
    /// </summary>
    [DataMember]
    [Scriptable]
    public double? GeometryAFValueAverage { get; private set; }

    [DataMember]
    [Scriptable]
    public double GeometryBResistivityAverageInOhmMeters { get; private set; }

    [DataMember]
    [Scriptable]
    public double? GeometryBSheetResistivityAverageInOhmsPerSquare { get; private set; }

    [DataMember]
    [Scriptable]
    public double GeometryBResistivityStandardErrorInOhmMeters { get; private set; }

    [DataMember]
    [Scriptable]
    public double GeometryBSheetResistivityStandardErrorInOhmsPerSquare { get; private set; }

    [DataMember]
    [Scriptable]
    public double? GeometryBFValueAverage { get; private set; }
    
    /// <summary>
    /// Mean magnitude of the excitation current, filled only in high-resistance mode. Otherwise it
    /// stays null, including for results built with the full constructor.
    /// </summary>
    [DataMember]
    [Scriptable]
    public double? AverageMeasuredCurrent { get; private set; }

    [DataMember]
    [Scriptable]
    public double ActualBlankingTimeInSeconds { get; private set; }

    [DataMember]
    [Scriptable]
    public bool InCompliance { get; private set; }

    [DataMember]
    [Scriptable]
    public bool VoltageOverload { get; private set; }

    [DataMember]
    [Scriptable]
    public bool CurrentOverload { get; private set; }

    [DataMember]
    [Scriptable]
    public bool NegativeResistivity { get; private set; }

    /// <summary>
    /// A null average makes its comparison false. The flag is therefore true only when at least one
    /// geometry has a non-null average below 0.95: averages of 0.97 and 0.93 give true, while 0.97
    /// and null give false.
    /// </summary>
    [Scriptable]
    public bool FValueLessThanPoint95 => GeometryAFValueAverage < 0.95 || GeometryBFValueAverage < 0.95;

    [DataMember]
    [Scriptable]
    public bool InconsistentGeometries { get; private set; }

    [DataMember]
    [Scriptable]
    public List<ResistivitySample> ResistivitySamples { get; private set; }

    /// <summary>
    /// Registers two table descriptions for a Hall node, geometry A first and then geometry B,
    /// using one shared column array. It then records the builder's metadata count in the node's
    /// MetadataOffsets.
    /// </summary>
    public static void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder, 
        IHallMeasurementNode hallNode, string variableName = "hall", string tableName = "Hall")
    {
        // Bulk nodes use SI or CGS resistivity units according to UseSiUnits; non-bulk nodes use
        // sheet units.
        var units = hallNode.IsBulk ? hallNode.UseSiUnits ? 
                HallMeasurementResources.ResistivityUnitsSi : HallMeasurementResources.ResistivityUnitsCgs : 
                    HallMeasurementResources.ResistivitySheetUnits;
        // The second column holds the primary value. Its title depends on SampleThickness rather
        // than IsBulk, and ConvertToMeasurementResults uses the same thickness test to choose
        // between bulk and sheet values.
        var columnNames = new List<Tuple<string, DataType>>
        {
            new("Sample Number", DataType.Int32),
            new(hallNode.SampleThickness > 0 ? $"Resistivity [{units}]" : $"Sheet Resistivity [{units}]", 
                DataType.PrimaryDouble)
        };
        // Hall bars get one resistance column, three columns in all. Other geometries get an f
        // value and two resistances, five in all. These counts must match the values written per
        // sample row.
        if (hallNode.SampleGeometry == SampleType.HallBar)
            columnNames.Add(new Tuple<string, DataType>($"R5614 [{units}]", DataType.Double));
        else
        {
            columnNames.Add(new Tuple<string, DataType>("f value", DataType.NullableDouble));
            columnNames.Add(new Tuple<string, DataType>($"R2134 [{units}]", DataType.Double));
            columnNames.Add(new Tuple<string, DataType>($"R3241 [{units}]", DataType.Double));
        }
        var columnInfo = new ColumnInfo[columnNames.Count];
        for (var index = 0; index < columnNames.Count; index++)
            columnInfo[index] = new ColumnInfo(hallNode.Id, columnNames[index].Item1, columnNames[index].Item2, null);

        // Builds and registers one table for the given geometry letter; both the variable name and
        // the table name embed the node address and that letter.
        void buildMetadataFor(string geometry)
        {
            string varName = $"{variableName}_{hallNode.ScriptFriendlyAddress}_ResistivityGeometry{geometry}";
            string tableNameAppender = $"{tableName} {hallNode.CurrentAddress} Resistivity Geometry {geometry}";
            // Geometry B reuses the array filled for A and overwrites only the resistance titles
            // in place, so A must be built first. After the B call, the array holds B's titles.
            if (geometry == "B")
            {
                if (hallNode.SampleGeometry == SampleType.HallBar)
                    columnInfo[2] = new ColumnInfo(hallNode.Id, $"R5623 [{units}]", DataType.Double, null);
                else
                {
                    columnInfo[3] = new ColumnInfo(hallNode.Id, $"R4312 [{units}]", DataType.Double, null);
                    columnInfo[4] = new ColumnInfo(hallNode.Id, $"R1423 [{units}]", DataType.Double, null);
                }
            }
            var metadata = hallNode.GetMeasurementResultsMetadata(hallNode.ScriptFriendlyAddress, tableNameAppender, 
                varName, metadataBuilder.Loops, columnInfo);
            // Metadata whose name contains Zero_field gets a distinct suffix, so an id ends in
            // _ZeroFieldResistivityB rather than _ResistivityB, for example.
            if (metadata.Name.Contains("Zero_field"))
                metadata.Id += $"_ZeroFieldResistivity{geometry}";
            else
                metadata.Id += $"_Resistivity{geometry}";
            metadataBuilder.AddMetadata(metadata);
        }

        buildMetadataFor("A");
        buildMetadataFor("B");

        // Recorded after both tables are added, so the stored offset is the builder's count
        // including these two entries.
        hallNode.MetadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
    }

    #region Script Method Overloads

    /// <summary>
    /// Treats the first table as geometry A, the second as geometry B and an optional third as the
    /// summary table. Every row starts with the loop values and is followed by that row's data.
    /// </summary>
    [Scriptable]
    public void ConvertToMeasurementResults(IReadOnlyCollection<MeasurementResults> resistivityMeasurementResults, 
        SampleType sampleType, double sampleThickness, params object[] loopValues)
    {
        if (resistivityMeasurementResults == null)
            throw new NullReferenceException("resistivityMeasurementResults cannot be null");
        // Fewer than two tables is rejected. More than three is accepted, but only the first three
        // receive rows.
        if (resistivityMeasurementResults.Count < 2)
            throw new ArgumentException("The resistivityMeasurementResults must have two MeasurementResults for" +
                                        "geometry A and geometry B");
        // Five columns for van der Pauw and three otherwise, matching the metadata layout. Here
        // the count only sets the initial list capacity.
        int dataColumnCount = sampleType == SampleType.VanDerPauw ? 5 : 3;
        List<object> loopParameters = new List<object>(loopValues.Length + dataColumnCount);
        List<object> loopParametersB = new List<object>(loopValues.Length + dataColumnCount);
        List<object> loopParametersAverage = new List<object>(loopValues.Length + dataColumnCount);
        List<MeasurementResults> resultTables = resistivityMeasurementResults.ToList();
        // The scale is 100, the ohm-metre to ohm-centimetre ratio, only when table A has exactly
        // one column whose name contains Resistivity and that name includes the CGS label. With no
        // such column the scale is 1, and with more than one, SingleOrDefault throws.
        int scale = resultTables[0].Columns.SingleOrDefault(c => c.Name.Contains("Resistivity"))?.Name?.Contains(
            ResistivityUnitsCgs) ?? false ? 100 : 1;
        // Sample numbers are zero-based list indexes, so the first row carries 0.
        for (var sampleNumber = 0; sampleNumber < ResistivitySamples.Count; sampleNumber++)
        {
            // The lists are reused for every sample, so they are cleared first to keep values from
            // the previous row out.
            loopParameters.Clear();
            loopParametersB.Clear();
            loopParameters.AddRange(loopValues);
            loopParametersB.AddRange(loopValues);
            ResistivitySample resistivitySample = ResistivitySamples[sampleNumber];
            loopParameters.Add(sampleNumber);
            loopParametersB.Add(sampleNumber);
            // A thickness above zero writes bulk resistivity times the scale; otherwise sheet
            // resistivity is written unscaled. This test mirrors the column title chosen in
            // BuildMeasurementResultsMetadata.
            if (sampleThickness > 0)
            {
                // Hall bar samples need at least two measurements: index 0 feeds geometry A and
                // index 1 feeds geometry B.
                if (sampleType == SampleType.HallBar)
                {
                    loopParameters.Add(resistivitySample.GeometryAResistivityInOhmMeters * scale);
                    loopParameters.Add(resistivitySample.Measurements[0].ResistanceInOhms);
                    loopParametersB.Add(resistivitySample.GeometryBResistivityInOhmMeters * scale);
                    loopParametersB.Add(resistivitySample.Measurements[1].ResistanceInOhms);
                }
                else
                {
                    // Other geometries need four measurements: indexes 0 and 1 feed geometry A and
                    // indexes 2 and 3 feed geometry B, each pair placed after that geometry's f
                    // value.
                    loopParameters.Add(resistivitySample.GeometryAResistivityInOhmMeters * scale);
                    loopParameters.Add(resistivitySample.GeometryAFValue);
                    loopParameters.Add(resistivitySample.Measurements[0].ResistanceInOhms);
                    loopParameters.Add(resistivitySample.Measurements[1].ResistanceInOhms);
                    loopParametersB.Add(resistivitySample.GeometryBResistivityInOhmMeters * scale);
                    loopParametersB.Add(resistivitySample.GeometryBFValue);
                    loopParametersB.Add(resistivitySample.Measurements[2].ResistanceInOhms);
                    loopParametersB.Add(resistivitySample.Measurements[3].ResistanceInOhms);
                }
            }
            else
            {
                if (sampleType == SampleType.HallBar)
                {
                    loopParameters.Add(resistivitySample.GeometryASheetResistivityInOhmsPerSquare);
                    loopParameters.Add(resistivitySample.Measurements[0].ResistanceInOhms);
                    loopParametersB.Add(resistivitySample.GeometryBSheetResistivityInOhmsPerSquare);
                    loopParametersB.Add(resistivitySample.Measurements[1].ResistanceInOhms);
                }
                else
                {
                    loopParameters.Add(resistivitySample.GeometryASheetResistivityInOhmsPerSquare);
                    loopParameters.Add(resistivitySample.GeometryAFValue);
                    loopParameters.Add(resistivitySample.Measurements[0].ResistanceInOhms);
                    loopParameters.Add(resistivitySample.Measurements[1].ResistanceInOhms);
                    loopParametersB.Add(resistivitySample.GeometryBSheetResistivityInOhmsPerSquare);
                    loopParametersB.Add(resistivitySample.GeometryBFValue); 
                    loopParametersB.Add(resistivitySample.Measurements[2].ResistanceInOhms);
                    loopParametersB.Add(resistivitySample.Measurements[3].ResistanceInOhms);
                }
            }
            // Each sample adds one row to table A and one row to table B.
            resultTables[0].AddRow(loopParameters.ToArray());
            resultTables[1].AddRow(loopParametersB.ToArray());
        } // End loop for samples
        // The summary row holds the overall, geometry A and geometry B averages, each followed by
        // its standard error, with no sample number. In CGS, for example, an overall value of
        // 2.0e-3 with an error of 1.0e-5 ohm-metres is written as 0.2 and 0.001.
        if (resistivityMeasurementResults.Count >= 3)
        {
            loopParametersAverage.Clear();
            loopParametersAverage.AddRange(loopValues);
            if (sampleThickness > 0)
            {
                loopParametersAverage.Add(ResistivityAverageInOhmMeters * scale);
                loopParametersAverage.Add(ResistivityStandardErrorInOhmMeters * scale);
                loopParametersAverage.Add(GeometryAResistivityAverageInOhmMeters * scale);
                loopParametersAverage.Add(GeometryAResistivityStandardErrorInOhmMeters * scale);
                loopParametersAverage.Add(GeometryBResistivityAverageInOhmMeters * scale);
                loopParametersAverage.Add(GeometryBResistivityStandardErrorInOhmMeters * scale);
            }
            else
            {
                loopParametersAverage.Add(SheetResistivityAverageInOhmsPerSquare);
                loopParametersAverage.Add(SheetResistivityStandardErrorInOhmsPerSquare);
                loopParametersAverage.Add(GeometryASheetResistivityAverageInOhmsPerSquare);
                loopParametersAverage.Add(GeometryASheetResistivityStandardErrorInOhmsPerSquare);
                loopParametersAverage.Add(GeometryBSheetResistivityAverageInOhmsPerSquare);
                loopParametersAverage.Add(GeometryBSheetResistivityStandardErrorInOhmsPerSquare);
            }
            resultTables[2].AddRow(loopParametersAverage.ToArray());
        }
    }

    #endregion
    /// <summary>
    /// Recomputes every summary value from the current sample list, so call it once the list is
    /// complete. Both the bulk and the sheet statistics are filled on each call.
    /// </summary>
    public void CalculateStatisticalResults()
    {
        // One square root of the sample count divides every standard deviation. With four samples
        // and a standard deviation of 2.0e-5, the standard error is 1.0e-5.
        double numberOfSamplesSquareRoot = Math.Sqrt(ResistivitySamples.Count);
        (double mean, double stdDev) = Statistics.MeanStandardDeviation(
            ResistivitySamples.Select(sample => sample.ResistivityInOhmMeters));
        ResistivityAverageInOhmMeters = mean;
        ResistivityStandardErrorInOhmMeters = stdDev / numberOfSamplesSquareRoot;

        (mean, stdDev) = Statistics.MeanStandardDeviation(ResistivitySamples.Select(sample => sample.GeometryAResistivityInOhmMeters));
        GeometryAResistivityAverageInOhmMeters = mean;
        GeometryAResistivityStandardErrorInOhmMeters = stdDev / numberOfSamplesSquareRoot;
        // f values are averaged on their own, with no standard error.
        GeometryAFValueAverage = Statistics.Mean(ResistivitySamples.Select(sample => sample.GeometryAFValue));

        (mean, stdDev) = Statistics.MeanStandardDeviation(ResistivitySamples.Select(sample => sample.GeometryBResistivityInOhmMeters));
        GeometryBResistivityAverageInOhmMeters = mean;
        GeometryBResistivityStandardErrorInOhmMeters = stdDev / numberOfSamplesSquareRoot;
        GeometryBFValueAverage = Statistics.Mean(ResistivitySamples.Select(sample => sample.GeometryBFValue));

        (mean, stdDev) = Statistics.MeanStandardDeviation(ResistivitySamples.Select(sample => sample.SheetResistivityInOhmsPerSquare));
        SheetResistivityAverageInOhmsPerSquare = mean;
        SheetResistivityStandardErrorInOhmsPerSquare = stdDev / numberOfSamplesSquareRoot;

        (mean, stdDev) = Statistics.MeanStandardDeviation(ResistivitySamples.Select(sample => sample.GeometryASheetResistivityInOhmsPerSquare));
        GeometryASheetResistivityAverageInOhmsPerSquare = mean;
        GeometryASheetResistivityStandardErrorInOhmsPerSquare = stdDev / numberOfSamplesSquareRoot;
        GeometryAFValueAverage = Statistics.Mean(ResistivitySamples.Select(sample => sample.GeometryAFValue));

        (mean, stdDev) = Statistics.MeanStandardDeviation(ResistivitySamples.Select(sample => sample.GeometryBSheetResistivityInOhmsPerSquare));
        GeometryBSheetResistivityAverageInOhmsPerSquare = mean;
        GeometryBSheetResistivityStandardErrorInOhmsPerSquare = stdDev / numberOfSamplesSquareRoot;
        GeometryBFValueAverage = Statistics.Mean(ResistivitySamples.Select(sample => sample.GeometryBFValue));

        // Uses the bulk values unless the bulk average is NaN, as it is when any sample's bulk
        // value is NaN. For example, an average of 2.0e-3 with a standard error of 1.0e-5 gives
        // 200.
        ResistivitySnr = !double.IsNaN(ResistivityAverageInOhmMeters) ? 
            Math.Abs(ResistivityAverageInOhmMeters / ResistivityStandardErrorInOhmMeters) :
            Math.Abs(SheetResistivityAverageInOhmsPerSquare / SheetResistivityStandardErrorInOhmsPerSquare);

        // Averages the magnitudes of the negative and positive excitation currents over every
        // measurement of every sample. Measurements at ±1e-6 A and ±3e-6 A give 8e-6 / 4 = 2e-6 A.
        // With no measurements the division is 0 / 0, which yields NaN.
        double? CalculateAverageMeasuredCurrent()
        {
            var measurementData = ResistivitySamples.SelectMany(sample => sample.Measurements).ToList();
            return measurementData.Sum(measurement => Math.Abs(measurement.NegativeExcitation.CurrentInAmps) + 
                                                     Math.Abs(measurement.PositiveExcitation.CurrentInAmps)) / (measurementData.Count * 2.0);
        }

        // Outside high-resistance mode, AverageMeasuredCurrent keeps its previous value.
        if (Setup.MeasurementMode == HallMeasurementMode.HighResistance)
            AverageMeasuredCurrent = CalculateAverageMeasuredCurrent();
    }
}
