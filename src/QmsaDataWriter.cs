/*
 * Builds a tab-separated text report from a block of measurement rows and saves it through the
 * assigned DataWriter, using the sweep, excitation and sample settings held in the properties.
 * WriteQmsaInputFile writes a fixed parameter header, then one line per row starting at
 * startingRowIndex. On each line the field is converted to gauss and, when UseSiUnits is set, the
 * Hall columns are converted to centimetre-based units. When more than 30 rows are given, a random
 * set of rows beyond that count goes to a second "_excess" file instead of the main one.
 * GetFieldLoopStepParameter supplies the step written in the header, and BuildUniqueModifier turns
 * the loop values into the name suffix shared by both saves.
 */
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Exceptions;
using MCSPlatformCommon.Interfaces;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrisaDex
{
    /// <summary>
    /// Create QMSA data file compatible with the input of the QMSA Diagnostic Tool
    /// </summary>
    [Scriptable]
    public class QmsaDataWriter
    {
        /// <summary>
        /// The constructor copies these constants into the settable properties, so a script that
        /// sets nothing writes a van der Pauw, standard-resistance, linear 0 to 1 G sweep of 5
        /// points.
        /// </summary>
        public const bool DefaultUseSiUnits = true;
        public const double DefaultFieldLoopStartFieldInGauss = 0;
        public const double DefaultFieldLoopEndFieldInGauss = 1;
        public const FieldLoopSpacing DefaultFieldLoopSpacing = FieldLoopSpacing.Linear;
        public const int DefaultFieldLoopNumberOfPoints = 5;
        public const int DefaultFieldLoopPointsPerDecade = 5;
        public const HallMeasurementMode DefaultMeasurementMode = HallMeasurementMode.StandardResistance;
        public const SampleType DefaultSampleType = SampleType.VanDerPauw;
        public const double DefaultResistivityExcitationValue = 0;
        public const double DefaultResistivityBlankingTimeInSeconds = 0;
        public const double DefaultSheetZeroFieldResistivity = 0;

        /// <summary>
        /// Resolved from the Prism container in the constructor and used only to learn which units
        /// the field column is recorded in.
        /// </summary>
        private readonly IUserPreferences userPreferences;

        /// <summary>
        /// Set from the name that DataWriter.Save returns, and empty until a file has been written.
        /// </summary>
        public string FileName { get; private set; } = string.Empty;
        public string ExcessFileName { get; private set; } = string.Empty;

        public QmsaDataWriter()
        {
            // The container must be set up before construction, because the preferences are
            // resolved here rather than passed in.
            this.userPreferences = ContainerLocator.Container.Resolve<IUserPreferences>();
            this.UseSiUnits = DefaultUseSiUnits;
            // StartTime defaults to construction time, so the header's elapsed time covers
            // creation to writing unless a script sets it.
            this.StartTime = DateTime.Now;
            this.FieldLoopStartFieldInGauss = DefaultFieldLoopStartFieldInGauss;
            this.FieldLoopEndFieldInGauss = DefaultFieldLoopEndFieldInGauss;
            this.FieldLoopSpacing = DefaultFieldLoopSpacing;
            this.FieldLoopNumberOfPoints = DefaultFieldLoopNumberOfPoints;
            this.FieldLoopPointsPerDecade = DefaultFieldLoopPointsPerDecade;
            this.MeasurementMode = DefaultMeasurementMode;
            this.SampleType = DefaultSampleType;
            this.ResistivityExcitationValue = DefaultResistivityExcitationValue;
            this.ResistivityBlankingTimeInSeconds = DefaultResistivityBlankingTimeInSeconds;
            this.SheetZeroFieldResistivity = DefaultSheetZeroFieldResistivity;
        }

        /// <summary>
        /// Must be assigned before WriteQmsaInputFile, which saves both files through it; the
        /// constructor leaves it unset.
        /// </summary>
        [Scriptable]
        public DataWriter DataWriter { get; set; }

        /// <summary>
        /// Source rows for the data section, which must also be assigned before writing. Each row
        /// is an object array whose leading columns, up to FirstUserColumnIndex plus one per loop
        /// value, are skipped.
        /// </summary>
        [Scriptable]
        public MeasurementResults QmsaLoopResults { get; set; }

        [Scriptable]
        public bool UseSiUnits { get; set; }

        [Scriptable]
        public DateTime StartTime { get; set; }

        [Scriptable]
        public double FieldLoopStartFieldInGauss { get; set; }

        [Scriptable]
        public double FieldLoopEndFieldInGauss { get; set; }

        [Scriptable]
        public FieldLoopSpacing FieldLoopSpacing { get; set; }

        [Scriptable]
        public int FieldLoopNumberOfPoints { get; set; }

        [Scriptable]
        public int FieldLoopPointsPerDecade { get; set; }

        [Scriptable]
        public HallMeasurementMode MeasurementMode { get; set; }

        [Scriptable]
        public SampleType SampleType { get; set; }

        [Scriptable]
        public double ResistivityExcitationValue { get; set; }

        [Scriptable]
        public double ResistivityBlankingTimeInSeconds { get; set; }

        [Scriptable]
        public double SheetZeroFieldResistivity { get; set; }

        /// <summary>
        /// Rebuilt on every WriteQmsaInputFile call and left holding the last file's text after the
        /// save.
        /// </summary>
        public StringBuilder? FileContents { get; private set; }
        public StringBuilder? ExcessFileContents { get; private set; }

        /// <summary>
        /// Create QmsaFileWriter Unit
        /// </summary>
        /// <returns>QmsaFileWriter object</returns>
        [Scriptable]
        public static QmsaDataWriter Create()
        {
            return new QmsaDataWriter();
        }

        /// <summary>
        /// Write a QMSA data file to text file using a common format readable by the QMSA Diagnostic Tool.
        /// </summary>
        /// <param name="baseFileName">The generated name for the data file being written.</param>
        /// <param name="startingRowIndex">Starting index in which to pull data from for Qmsa loop</param>
        /// <param name="loopValues"></param>
        [Scriptable]
        public void WriteQmsaInputFile(string baseFileName, int startingRowIndex, params object[] loopValues)
        {
            // New builders on each call mean a reused writer never carries rows from an earlier
            // file into the next one.
            FileContents = new StringBuilder();
            ExcessFileContents = new StringBuilder();

            // Write header sample parameters
            FileContents.AppendLine("[Sample Parameters]");

            // Sample type
            var sampleType = this.SampleType switch
            {
                SampleType.VanDerPauw => "van der Pauw",
                SampleType.HallBar => "Hall bar",
                _ => throw new ArgumentOutOfRangeException()
            };
            // Any SampleType other than the two mapped above throws before anything is saved.
            FileContents.AppendLine($"Sample Type: {sampleType}");

            // These three header lines are fixed values and are not taken from any property.
            FileContents.AppendLine("Hall Factor = 1");
            FileContents.AppendLine("Thickness = 0");
            FileContents.AppendLine("L = unknown");
            FileContents.AppendLine();

            // Write measurements parameters
            FileContents.AppendLine("[Measurements]");
            FileContents.AppendLine($"<Step 1 : Variable Field Measurement>");
            FileContents.AppendLine($"Start Time: {this.StartTime.ToString(System.Globalization.CultureInfo.CurrentCulture)}");
            // Both timestamps use the current culture, so the date format follows the machine
            // running the script. Elapsed time is now minus StartTime; for example, a writer
            // created 10 minutes before writing reports 00:10:00.
            FileContents.AppendLine($"Time Completed: {DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture)}");
            FileContents.AppendLine($"Elapsed Time: {DateTime.Now.Subtract(this.StartTime)}");

            // spacing type
            FileContents.AppendLine();
            double fieldLoopStepParameter;
            try
            {
                // The step is computed before any field lines are written, so a failure aborts the
                // call. An InvalidOperationException from it is rewrapped as
                // OperationFailedException, while other exceptions pass through unchanged.
                fieldLoopStepParameter = GetFieldLoopStepParameter();
            }
            catch (InvalidOperationException ex)
            {
                throw new OperationFailedException("Unable to write QMSA file.", ex);
            }

            FileContents.AppendLine($"Field profile: {this.FieldLoopSpacing}");
            // A sweep may run up or down, so the larger of its two ends is the maximum.
            FileContents.AppendLine($"Maximum Field: {Math.Max(this.FieldLoopStartFieldInGauss, this.FieldLoopEndFieldInGauss)} [G]");
            FileContents.AppendLine($"Minimum Field: {Math.Min(this.FieldLoopStartFieldInGauss, this.FieldLoopEndFieldInGauss)} [G]");
            // For linear spacing this is the increment in gauss; for log spacing it is the ratio
            // between successive fields.
            FileContents.AppendLine($"Field Step: {fieldLoopStepParameter} [G]");

            // current reversal
            FileContents.AppendLine($"Measurement Type: Hall and Resistivity Measurement");
            // The same ResistivityExcitationValue is written as a current in standard mode and as
            // a voltage in high-resistance mode; any other mode throws.
            switch (this.MeasurementMode)
            {
                case HallMeasurementMode.StandardResistance:
                    FileContents.AppendLine($"Excitation Current: {this.ResistivityExcitationValue} [amp]");
                    FileContents.AppendLine("Resistance Range: Standard");
                    break;
                case HallMeasurementMode.HighResistance:
                    FileContents.AppendLine($"Excitation Voltage: {this.ResistivityExcitationValue} [Volt]");
                    FileContents.AppendLine($"Resistance Range: High Resistance");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            FileContents.AppendLine($"Dwell Time: {this.ResistivityBlankingTimeInSeconds} [Sec]");
            // Fixed lines, independent of the writer's properties.
            FileContents.AppendLine("Current Reversal: True");
            FileContents.AppendLine("Geometry Selection: A and B");
            FileContents.AppendLine("Use Zero-field Resistivity to calculate Hall Mobility: yes");
            FileContents.AppendLine($"Zero-field Sheet Resistivity [ohm/sqr] = {this.SheetZeroFieldResistivity}");

            // Rows are read from startingRowIndex to the last row. A start at or past RowCount
            // gives zero or fewer rows, so only the headers are written.
            var numberOfRows = this.QmsaLoopResults.RowCount - startingRowIndex;

            // setup file for excess data, as well as the random data points to be sent into this file.
            int excessPoint = numberOfRows - 30;
            // Indices holds the picked rows as one-based positions. The main file keeps 30 rows
            // and each row past that count goes to the excess file: with 50 rows, excessPoint is
            // 20, and 20 distinct rows chosen at random are moved out.
            List<int> Indices = new();
            // The generator is unseeded, so which rows go to the excess file differs from run to
            // run.
            Random random = new();

            if (excessPoint > 0)
            {
                // Because excessPoint is always below numberOfRows, enough unpicked rows remain
                // for each redraw loop to end.
                for (int i = 1; i <= excessPoint; i++)
                {
                    // This pulls from the rows specified.
                    var randomRow = random.Next(numberOfRows) + startingRowIndex + 1;

                    // Redraws while the index is already picked, so each pick is distinct.
                    while (Indices.IndexOf(randomRow) != -1)
                    {
                        randomRow = random.Next(numberOfRows) + startingRowIndex + 1;
                    }

                    Indices.Add(randomRow);
                }

                // The excess file gets a column header only when rows will be moved. Otherwise its
                // builder stays empty and no second file is saved.
                ExcessFileContents.AppendLine("Field [G]\tSheet Resistivity [ohm/sqr]\tSheet Hall Coefficient [cm²/C]\tType\tSheet Carrier Density [1/cm²]\tHall Mobility [cm²/(VS)]\tTemperature [K]");
            }

            FileContents.AppendLine("at Field [G] = 0");
            // The column order here must match the columnIndex cases below: 1 is field, 3 is Hall
            // coefficient, 5 is carrier density and 6 is mobility, while columns 2, 4 and 7 are
            // copied as they are.
            FileContents.AppendLine("Field [G]\tSheet Resistivity [ohm/sqr]\tSheet Hall Coefficient [cm²/C]\tType\tSheet Carrier Density [1/cm²]\tHall Mobility [cm²/(VS)]\tTemperature [K]");

            // Write a measurement row for each scan
            StringBuilder valuesToAppend = new();
            // valuesToAppend is reused across rows and cleared at the end of each pass.
            for (int i = startingRowIndex; i < startingRowIndex+numberOfRows; i++)
            {
                // skip sample no. column
                int columnIndex = 1;

                // Convert Magnetic Field to G and changes units in the QMSA file depending on column reached.
                for (int j = MeasurementResults.FirstUserColumnIndex + loopValues.Length; j < ((object[])this.QmsaLoopResults.GetRow(i)).GetLength(0); j++)
                {
                    // Data columns start after FirstUserColumnIndex plus one column per loop
                    // value, so loopValues must match the number of loop columns in the results
                    // for the field to land in column 1.
                    var measurementValue = ((object[])this.QmsaLoopResults.GetRow(i))[j];

                    // A value that does not parse as a double becomes "<error>" in a converted
                    // column, which keeps the tab count and column alignment intact.
                    switch (columnIndex)
                    {
                        case 1: // Field [G]
                            // convert to gauss
                            if (!double.TryParse(measurementValue.ToString(), out var fieldValue))
                            {
                                valuesToAppend.Append($"<error>\t");
                                columnIndex++;
                                continue;
                            }

                            // The raw value is taken to be in the user's preferred field units and
                            // converted to gauss; for example, 0.1 tesla is written as 1000.000,
                            // with three decimals.
                            var field = Field.Create(fieldValue, userPreferences.PreferredFieldUnits).ConvertTo(FieldUnits.Gauss);
                            valuesToAppend.Append(field.Value is null ? "<error>\t" : $"{field.Value:F3}\t");
                            columnIndex++;
                            continue;
                        case 3: // Sheet Hall coefficient [cm^2/C]
                            if (!double.TryParse(measurementValue.ToString(), out var hallCoefficientValue))
                            {
                                valuesToAppend.Append($"<error>\t");
                                columnIndex++;
                                continue;
                            }

                            // convert to cm^2/C
                            if (this.UseSiUnits)
                            {
                                // 1 m² is 10000 cm², so 2e-3 m²/C becomes 20 cm²/C.
                                hallCoefficientValue *= 10000;
                            }

                            valuesToAppend.Append($"{hallCoefficientValue}\t");
                            columnIndex++;
                            continue;
                        case 5: // Sheet Carrier Density [1/cm^2]
                            if (!double.TryParse(measurementValue.ToString(), out var sheetCarrierDensityValue))
                            {
                                valuesToAppend.Append($"<error>\t");
                                columnIndex++;
                                continue;
                            }

                            // convert to 1/cm^2
                            if (this.UseSiUnits)
                            {
                                // A per-area density scales the other way: 1e16 per m² becomes
                                // 1e12 per cm².
                                sheetCarrierDensityValue /= 10000;
                            }

                            valuesToAppend.Append($"{sheetCarrierDensityValue}\t");
                            columnIndex++;
                            continue;
                        case 6: // Hall Mobility [cm^2/(VS)]
                            if (!double.TryParse(measurementValue.ToString(), out var hallMobilityValue))
                            {
                                valuesToAppend.Append($"<error>\t");
                                columnIndex++;
                                continue;
                            }

                            // convert to cm^2/(VS)
                            if (this.UseSiUnits)
                            {
                                // Mobility in m²/(V·s) scales like the Hall coefficient, so 0.01
                                // becomes 100.
                                hallMobilityValue *= 10000;
                            }

                            valuesToAppend.Append($"{hallMobilityValue}\t");
                            columnIndex++;
                            continue;
                        default:
                            // Sheet resistivity, type, temperature and any column past the seventh
                            // are written unconverted, in the value's default string form.
                            valuesToAppend.Append($"{measurementValue}\t");
                            columnIndex++;
                            // This break has the same effect as the continue statements above:
                            // each ends the current column and moves the inner loop on to the next
                            // one.
                            break;
                    }
                }

                // With no picked rows, every line goes to the main file.
                if (Indices.Count == 0)
                {
                    FileContents.AppendLine(valuesToAppend.ToString());
                }
                else
                {
                    // The picked indices run from startingRowIndex + 1 to startingRowIndex +
                    // numberOfRows and are compared with i + 1, so each picks one row.
                    if (Indices.IndexOf(i + 1) == -1)
                    {
                        FileContents.AppendLine(valuesToAppend.ToString());
                    }
                    else
                    {
                        // A picked row is written only here and not to the main file.
                        ExcessFileContents.AppendLine(valuesToAppend.ToString());
                    }
                }

                valuesToAppend.Clear();
            }

            // The same suffix is passed to both saves, so the main and excess files can be matched
            // by name.
            string uniqueModifier = BuildUniqueModifier(loopValues);

            FileName = DataWriter.Save(baseFileName, FileContents.ToString(), "txt", uniqueModifier);
            if (ExcessFileContents.Length > 0)
            {
                // The excess file reuses the base name with "_excess" appended.
                ExcessFileName = DataWriter.Save(baseFileName + "_excess", ExcessFileContents.ToString(), "txt", uniqueModifier);
            }
        }

        /// <summary>
        /// Returns 0 when the two ends match according to MathHelper.AreEqual; otherwise the step
        /// depends on FieldLoopSpacing.
        /// </summary>
        private double GetFieldLoopStepParameter()
        {
            var fieldLoopStepParameter = 0.0;

            if (MathHelper.AreEqual(this.FieldLoopStartFieldInGauss, this.FieldLoopEndFieldInGauss))
            {
                return fieldLoopStepParameter;
            }

            switch (this.FieldLoopSpacing)
            {
                case FieldLoopSpacing.Linear:
                    if (this.FieldLoopNumberOfPoints > 1)
                    {
                        // The step is signed: 0 to 1000 G over 5 points gives 250, and 1000 to 0
                        // gives -250. With one point or fewer, the step stays 0.
                        fieldLoopStepParameter = (this.FieldLoopEndFieldInGauss - this.FieldLoopStartFieldInGauss) / (this.FieldLoopNumberOfPoints - 1);
                    }
                    break;

                // Log spacing yields the factor between successive points, 10^(1/(PointsPerDecade
                // - 1)). For 5 points per decade that is 10^0.25, about 1.778, so four steps span
                // one decade.
                case FieldLoopSpacing.Log:
                    {
                        // calculate scale factor
                        fieldLoopStepParameter = Math.Pow(10, 1.0 / (this.FieldLoopPointsPerDecade - 1));
                    }
                    break;

                default:
                    // An undefined spacing value throws ArgumentOutOfRangeException, which the
                    // caller does not rewrap.
                    throw new ArgumentOutOfRangeException();
            }

            return fieldLoopStepParameter;
        }

        /// <summary>
        /// Formats the loop values in reverse order: [10, 300] gives "- Loop values 300 10", a
        /// single value gives "- Loop value 10", and none gives an empty string.
        /// </summary>
        private string BuildUniqueModifier(IEnumerable<object> loopValues)
        {
            var loopList = loopValues.Reverse().ToList();

            if (loopList.Count == 0)
            {
                return string.Empty;
            }

            var values = string.Empty;
            var spacer = string.Empty;

            foreach (var loopValue in loopList)
            {
                values += $"{spacer}{loopValue}";
                spacer = " ";
            }

            var pluralSuffix = loopList.Count() > 1
                ? "s"
                : string.Empty;

            return $"- Loop value{pluralSuffix} {values}";
        }
    }
}
