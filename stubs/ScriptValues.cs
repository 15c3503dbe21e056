// Stand-in for the host's script values (in PrisaDex.MLInfrastructure): the magnetic field with its
// units, the results table a script fills (MeasurementResults) and the data-file writer
// (DataWriter) that a Hall step carries as its save settings. Only the members the module uses,
// plus what the runner needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

namespace PrisaDex.MLInfrastructure
{
    public enum FieldUnits
    {
        Tesla,
        Gauss,
        Oersted
    }

    /// <summary>A magnetic field; its value is null when it is not known.</summary>
    [DataContract(Namespace = "")]
    [System.ComponentModel.TypeConverter(typeof(FieldConverter))]
    public class Field : IEquatable<Field>
    {
        public Field(double? value, FieldUnits units)
        {
            Value = value;
            Units = units;
        }

        [DataMember]
        public double? Value { get; private set; }

        [DataMember]
        public FieldUnits Units { get; private set; }

        public static Field Create(double? value, FieldUnits units) => new Field(value, units);

        public static Field Tesla(double? value) => new Field(value, FieldUnits.Tesla);

        public static Field Gauss(double? value) => new Field(value, FieldUnits.Gauss);

        public static Field Oersted(double? value) => new Field(value, FieldUnits.Oersted);

        /// <summary>The same field in other units (1 T = 10000 G = 10000 Oe).</summary>
        public Field ConvertTo(FieldUnits units)
        {
            return new Field(Value / PerTesla(Units) * PerTesla(units), units);
        }

        public bool Equals(Field other)
        {
            if (other is null)
            {
                return false;
            }

            double? mine = ConvertTo(FieldUnits.Tesla).Value;
            double? theirs = other.ConvertTo(FieldUnits.Tesla).Value;
            return mine == null || theirs == null ? mine == theirs : Math.Abs(mine.Value - theirs.Value) < 1e-12;
        }

        public override bool Equals(object obj) => Equals(obj as Field);

        public override int GetHashCode() => ConvertTo(FieldUnits.Tesla).Value?.GetHashCode() ?? 0;

        public override string ToString()
        {
            string symbol = Units switch { FieldUnits.Tesla => "T", FieldUnits.Gauss => "G", _ => "Oe" };
            return Value == null ? $"-- {symbol}" : $"{Value.Value.ToString("G6", CultureInfo.InvariantCulture)} {symbol}";
        }

        private static double PerTesla(FieldUnits units) => units == FieldUnits.Tesla ? 1 : 10000;
    }

    /// <summary>A field from the text a field entry takes: a number and its unit (T, G or Oe), tesla when none is given.</summary>
    public class FieldConverter : System.ComponentModel.TypeConverter
    {
        public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);

        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string[] parts = ((string)value).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double number = double.Parse(parts[0], CultureInfo.InvariantCulture);
            string unit = parts.Length > 1 ? parts[1] : "T";
            return new Field(number, unit == "G" ? FieldUnits.Gauss : unit == "Oe" ? FieldUnits.Oersted : FieldUnits.Tesla);
        }
    }

    /// <summary>
    /// A results table. Every row starts with <see cref="FirstUserColumnIndex"/> columns the table
    /// fills itself (row number, time, step), then the values a script adds.
    /// </summary>
    public class MeasurementResults
    {
        public const int FirstUserColumnIndex = 3;

        private readonly List<object[]> rows = new List<object[]>();

        public MeasurementResults(string name, IEnumerable<ColumnInfo> columns)
        {
            Name = name;
            Columns = new List<ColumnInfo>
            {
                new ColumnInfo(null, "Row", DataType.Int),
                new ColumnInfo(null, "Time Stamp", DataType.String),
                new ColumnInfo(null, "Step", DataType.String)
            };
            Columns.AddRange(columns);
        }

        public string Name { get; }

        public List<ColumnInfo> Columns { get; }

        /// <summary>Gives the running step, shown in the Step column of each row added.</summary>
        public Func<string> RunningStep { get; set; }

        public int RowCount => rows.Count;

        /// <summary>Adds a row of the given values (copied) after the table's own columns.</summary>
        public void AddRow(params object[] values)
        {
            var row = new object[FirstUserColumnIndex + values.Length];
            row[0] = rows.Count + 1;
            row[1] = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            row[2] = RunningStep?.Invoke();
            Array.Copy(values, 0, row, FirstUserColumnIndex, values.Length);
            rows.Add(row);
        }

        /// <summary>The whole row, the table's own columns first, as an object[].</summary>
        public object GetRow(int index) => rows[index];

        /// <summary>The values of one column, by name, over all rows (null where a row is short).</summary>
        public IEnumerable<object> GetColumn(string columnName)
        {
            int index = Columns.FindIndex(c => c.Name == columnName);
            if (index < 0)
            {
                throw new ArgumentException($"The table \"{Name}\" has no column \"{columnName}\".", nameof(columnName));
            }

            return rows.Select(r => index < r.Length ? r[index] : null);
        }
    }

    /// <summary>
    /// Writes a step's data files: into <see cref="DataFolderRoot"/>, named from
    /// <see cref="BaseFileName"/> and the name given to <see cref="Save(string,string,string,string)"/>.
    /// </summary>
    [DataContract(Namespace = "")]
    public class DataWriter : System.ComponentModel.INotifyPropertyChanged
    {
        private bool saveExternalData;

        /// <summary>The stand-in's default data folder, under the temporary folder.</summary>
        public static readonly string DefaultDataFolderRoot = Path.Combine(Path.GetTempPath(), "PrisaDex", "Data");

        public enum SaveStrategies
        {
            OverWrite_ExistingData,
            Increment_FileName
        }

        public DataWriter()
        {
            Init();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public bool SaveExternalData
        {
            get => saveExternalData;
            set
            {
                saveExternalData = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SaveExternalData)));
            }
        }

        [DataMember]
        public string BaseFileName { get; set; }

        [DataMember]
        public SaveStrategies SaveStrategy { get; set; }

        [DataMember]
        public string DataFolderRoot { get; set; }

        [DataMember]
        public int SelectedSaveOption { get; set; }

        public string[] SaveOptions { get; set; }

        public bool IsDefaultDataFolderRoot => DataFolderRoot == DefaultDataFolderRoot;

        public static DataWriter Create() => new DataWriter();

        public string Save(string name, string content, string extension) => Save(name, content, extension, null);

        /// <summary>Writes the text and gives the file's full path.</summary>
        public string Save(string name, string content, string extension, string uniqueModifier)
        {
            Directory.CreateDirectory(DataFolderRoot);
            string stem = string.Join("_", new[] { BaseFileName, name, uniqueModifier }.Where(s => !string.IsNullOrEmpty(s)));
            string ext = "." + (extension ?? "txt").TrimStart('.');
            string path = Path.Combine(DataFolderRoot, stem + ext);
            for (int i = 1; SaveStrategy == SaveStrategies.Increment_FileName && File.Exists(path); i++)
            {
                path = Path.Combine(DataFolderRoot, $"{stem}_{i}{ext}");
            }

            File.WriteAllText(path, content ?? string.Empty);
            return path;
        }

        public DataWriter Copy()
        {
            return new DataWriter
            {
                SaveExternalData = SaveExternalData,
                BaseFileName = BaseFileName,
                SaveStrategy = SaveStrategy,
                DataFolderRoot = DataFolderRoot,
                SelectedSaveOption = SelectedSaveOption,
                SaveOptions = SaveOptions?.ToArray()
            };
        }

        public override bool Equals(object obj)
        {
            return obj is DataWriter other && other.SaveExternalData == SaveExternalData && other.BaseFileName == BaseFileName &&
                   other.SaveStrategy == SaveStrategy && other.DataFolderRoot == DataFolderRoot && other.SelectedSaveOption == SelectedSaveOption;
        }

        public override int GetHashCode() => BaseFileName?.GetHashCode() ?? 0;

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) => Init();

        private void Init()
        {
            SaveExternalData = true;
            BaseFileName = string.Empty;
            SaveStrategy = SaveStrategies.OverWrite_ExistingData;
            DataFolderRoot = DefaultDataFolderRoot;
        }
    }
}

namespace MCSPlatformCommon.Interfaces
{
    using PrisaDex.MLInfrastructure;

    /// <summary>The user's preferred units.</summary>
    public interface IUserPreferences
    {
        FieldUnits PreferredFieldUnits { get; }
    }
}
