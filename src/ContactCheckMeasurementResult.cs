/*
 * Holds the outcome of a contact check measurement and turns its per-pair IV curves into rows of
 * measurement tables. BuildContactList fixes the pair order for a sample type.
 * BuildMeasurementResultsMetadata declares one seven-column table per pair in that order.
 * ConvertToMeasurementResults later fills each table from the ContactPairIvResults entry at the
 * same position. The tables, the contact list and ContactPairIvResults must therefore share one
 * order and count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MeasurementNodes;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    [Scriptable]
    public sealed class ContactCheckMeasurementResult : MeasurementResultBase
    {
        public ContactCheckMeasurementResult(ContactCheckMeasurementSetup setup, ContactCheckOptimizationMeasurementSetup optimizationSetup, ContactCheckDiagnosticResults optimizationDiagnostics, List<ContactPairData> contactPairIvResults, bool inCompliance, bool voltageOverload, bool currentOverload, DateTime startTime, DateTime endTime, double durationInSeconds)
        {
            Setup = setup;
            OptimizationSetup = optimizationSetup;
            OptimizationDiagnostics = optimizationDiagnostics;
            ContactPairIvResults = contactPairIvResults;
            InCompliance = inCompliance;
            VoltageOverload = voltageOverload;
            CurrentOverload = currentOverload;
            StartTime = startTime;
            EndTime = endTime;
            DurationInSeconds = durationInSeconds;
        }

        [DataMember]
        [Scriptable]
        public ContactCheckMeasurementSetup Setup { get; }

        [DataMember]
        [Scriptable]
        public ContactCheckOptimizationMeasurementSetup OptimizationSetup { get; }

        [DataMember]
        [Scriptable]
        public ContactCheckDiagnosticResults OptimizationDiagnostics { get; }

        [DataMember]
        [Scriptable]
        public List<ContactPairData> ContactPairIvResults { get; }

        [DataMember]
        [Scriptable]
        public bool InCompliance { get; }

        [DataMember]
        [Scriptable]
        public bool VoltageOverload { get; }

        [DataMember]
        [Scriptable]
        public bool CurrentOverload { get; }

        /// <summary>
        /// Adds one row per IV curve point to the table matched by position. Each row holds the
        /// loop values followed by seven fields, in the column order built by
        /// BuildMeasurementResultsMetadata.
        /// </summary>
        [Scriptable]
        public void ConvertToMeasurementResults(IReadOnlyCollection<MeasurementResults> contactCheckMeasurementResults, params object[] loopValues)
        {
            if (contactCheckMeasurementResults == null)
                throw new NullReferenceException("contactCheckMeasurementResults cannot be null");

            // The counts must match because tables and pairs are paired only by index. The
            // message's 4 and 6 are the list lengths BuildContactList returns.
            if(contactCheckMeasurementResults.Count != ContactPairIvResults.Count)
                throw new ArgumentException("The contactCheckMeasurementResults must be populated" +
                                            " with the correct number of MeasurementResults for your sample type" +
                                            " (4 for VDP, 6 for Hall bar).");

            // A single buffer is reused for all rows, with capacity for the loop values plus the
            // seven per-point fields.
            var values = new List<dynamic>(loopValues.Length + 7);
            int index = 0;

            foreach (var result in contactCheckMeasurementResults)
            {
                var contactPair = ContactPairIvResults[index++];

                foreach (var ivCurvePoint in contactPair.IvCurvePoints)
                {
                    // The buffer is cleared for every point, so each row starts again from the
                    // loop values.
                    values.Clear();
                    values.AddRange(loopValues);

                    var v = ivCurvePoint.VoltageInVolts;
                    var i = ivCurvePoint.CurrentInAmps;
                    // The fit is evaluated at the forced quantity: voltage under voltage
                    // excitation, otherwise current.
                    double forceValue = this.Setup.ExcitationType == ExcitationType.Voltage ? v : i;

                    values.Add(ivCurvePoint.Source);
                    values.Add(v);
                    values.Add(i);
                    // This is the Fit column. For example, forceValue 2e-3 with Slope 500 and
                    // Offset 0.1 gives 1.1.
                    values.Add(forceValue * contactPair.Slope + contactPair.Offset);
                    values.Add(ivCurvePoint.VoltageOverload);
                    values.Add(ivCurvePoint.CurrentOverload);
                    values.Add(ivCurvePoint.InCompliance);

                    result.AddRow(values.ToArray());
                }
            }
        }

        public static IReadOnlyCollection<string> BuildContactList(SampleType sampleType)
        {
            // Every sample type other than VanDerPauw gets the six Hall bar pairs, each starting
            // at contact 5 or 6. VanDerPauw gets the four pairs 1-2 through 4-1.
            if (sampleType != SampleType.VanDerPauw)
                return new List<string> { "5-6", "5-1", "5-2", "5-3", "5-4", "6-1" };

            return new List<string> { "1-2", "2-3", "3-4", "4-1" };
        }

        /// <summary>
        /// Registers one metadata table per contact pair with the builder, then records the
        /// builder's metadata count on the node.
        /// </summary>
        public static void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder, SampleType sampleType, bool isHighResistance, IHallMeasurementNode hallNode, string variableName = "hall", string tableName = "Hall")
        {
            var contactList = BuildContactList(sampleType);

            // High-resistance samples are forced with voltage and others with current. This choice
            // sets the first column's name and data type.
            var excitationType = isHighResistance ? DataType.Voltage : DataType.Current;

            var columns =
                new List<Tuple<string, DataType>>
                {
                    new Tuple<string, DataType>(isHighResistance ? "Force V" : "Force I", excitationType),
                    new Tuple<string, DataType>("Measure V", DataType.Voltage),
                    new Tuple<string, DataType>("Measure I", DataType.Current),
                    new Tuple<string, DataType>("Fit", DataType.Double),
                    new Tuple<string, DataType>("V.Over", DataType.Bool),
                    new Tuple<string, DataType>("I.Over", DataType.Bool),
                    new Tuple<string, DataType>("Compliance", DataType.Bool)
                };

            // One ColumnInfo array is built here and shared by the metadata of every contact pair.
            var columnInfo = new MCSPlatform.Sequence.ScriptGenerator.ColumnInfo[columns.Count];

            for (var index = 0; index < columns.Count; index++)
                columnInfo[index] = new MCSPlatform.Sequence.ScriptGenerator.ColumnInfo(hallNode.Id, columns[index].Item1,
                    columns[index].Item2, null);

            foreach (var contactPair in contactList)
            {
                // Dashes become underscores so the pair fits in a script variable name. With
                // variableName hall and pair 5-1, the name ends in _contact_5_1.
                var scriptVarName = $"{variableName}_{hallNode.ScriptFriendlyAddress}_contact_{contactPair.Replace('-', '_')}";
                var scriptTableName = $"{tableName} {hallNode.CurrentAddress} Contact {contactPair}";

                var m = hallNode.GetMeasurementResultsMetadata(hallNode.ScriptFriendlyAddress, scriptTableName, scriptVarName, metadataBuilder.Loops, columnInfo);

                // Each pair's suffix keeps its table Id distinct. A name containing Zero_field
                // gets _ZeroFieldContact_5-1 where others get _Contact_5-1.
                if (m.Name.Contains("Zero_field"))
                {
                    m.Id = $"{m.Id}_ZeroFieldContact_{contactPair}";
                }
                else
                {
                    m.Id = $"{m.Id}_Contact_{contactPair}";
                }

                metadataBuilder.AddMetadata(m);
            }

            // The count is read after this node's tables were added, so it includes them.
            hallNode.MetadataOffsets.Add(metadataBuilder.MeasurementResultsMetadata.Count);
        }
    }
}
