// Stand-in for the host's sequence framework (PrisaDex.MCSPlatform.Sequence.* and friends): the step
// node base classes (Node, NodeWithResults) with their properties, validation, copy and
// DataContract serialisation; the device entries a node holds (DeviceInfo); the results metadata
// that describes a step's tables (ColumnInfo, LoopInfo, MeasurementResultsMetadata); the script
// builder contract (IScriptBuilder, VariableInfo, ScriptHelpers); the step registry and the known
// types of saved sequences. Only the members the module's code uses, plus what the runner needs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using FluentValidation.Results;
using MCSPlatformCommon.Models;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.ResultsDisplay.Tabs;

using MCSPlatformCommon.Interfaces;
namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    /// <summary>The data type of a results column.</summary>
    public enum DataType
    {
        Bool,
        Boolean,
        Current,
        Double,
        DoubleCollection1,
        DoubleCollection2,
        DoubleCollection3,
        Float,
        Float32,
        Int,
        Int32,
        NullableDouble,
        PrimaryDouble,
        Resistance,
        String,
        Temperature,
        Voltage
    }

    /// <summary>An enclosing loop step: its script variables and the columns it puts before a step's own.</summary>
    public class LoopInfo
    {
        public LoopInfo(VariableInfo nominalValueVar, VariableInfo measuredValueVar, string loopDescription, string shortLoopDescription, params ColumnInfo[] resultsColumns)
        {
            NominalValueVar = nominalValueVar;
            MeasuredValueVar = measuredValueVar;
            LoopDescription = loopDescription;
            ShortLoopDescription = shortLoopDescription;
            ResultsColumns = resultsColumns.ToList();
        }

        public VariableInfo NominalValueVar { get; }

        /// <summary>Null when the loop has no measured value.</summary>
        public VariableInfo MeasuredValueVar { get; }

        public string LoopDescription { get; }

        public string ShortLoopDescription { get; }

        public List<ColumnInfo> ResultsColumns { get; }
    }

    /// <summary>Describes one results table of a step: its script variable and its columns.</summary>
    public class MeasurementResultsMetadata
    {
        public MeasurementResultsMetadata(string id, string name, string variableName, IEnumerable<ColumnInfo> columns)
        {
            Id = id;
            Name = name;
            VariableName = variableName;
            Columns = columns.ToList();
        }

        public string Id { get; set; }

        public string Name { get; }

        public string VariableName { get; }

        public List<ColumnInfo> Columns { get; }
    }

    public interface IMeasurementResultsMetadataBuilder
    {
        /// <summary>The enclosing loops, innermost first.</summary>
        IReadOnlyCollection<LoopInfo> Loops { get; }

        /// <summary>The tables added so far, in the order added.</summary>
        IReadOnlyList<MeasurementResultsMetadata> MeasurementResultsMetadata { get; }

        void AddMetadata(MeasurementResultsMetadata metadata);
    }

    /// <summary>Collects the parts of one script while each step adds its code.</summary>
    public interface IScriptBuilder : IMeasurementResultsMetadataBuilder
    {
        List<VariableInfo> GlobalVariables { get; }

        StringBuilder StartOfMain { get; }

        StringBuilder NodeCode { get; }

        StringBuilder Subroutines { get; }

        int CurrentIndent { get; }

        void Indent();

        void UnIndent();

        /// <summary>Adds, to the subroutines, the line that moves a chart on to the newest row.</summary>
        void BuildIncrementSeries(VariableInfo chart);
    }

    /// <summary>Rebuilds the results metadata of a script group after a step changes its tables.</summary>
    public interface IMeasurementResultsMetadataService
    {
        void RebuildMetadata(string scriptGroupId);
    }

    // The script API names that the generated code takes through nameof.
    public interface IScript
    {
        void SetRunningStep(string address);

        PrisaDex.ResultsDisplay.Charts.Chart ShowChart(string label);
    }

    public interface IChart
    {
        void AddSeries(MeasurementResults results, string xColumn, string yColumn);
    }

    public interface IReport
    {
        void AppendText(string text);
    }

    /// <summary>The host's step list: groups and step types.</summary>
    public interface IGeneratedSequenceNodeRegistry
    {
        void AddGroup(string name, System.Windows.Controls.Image icon);

        void Register(StepNodeInfo nodeInfo);
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Enums
{
    public enum NodeCategory
    {
        Measurement
    }
}

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>One column of a results table.</summary>
    public class ColumnInfo
    {
        public ColumnInfo(string nodeId, string name, DataType dataType, string description = null)
        {
            NodeId = nodeId;
            Name = name;
            DataType = dataType;
            Description = description;
        }

        public string NodeId { get; }

        public string Name { get; }

        public DataType DataType { get; }

        public string Description { get; }

        public override string ToString() => Name;
    }

    /// <summary>A variable of the generated script.</summary>
    public class VariableInfo
    {
        public VariableInfo(string name, string type, string initialValue = null, string inlineCode = null, bool returnDeclaration = false, bool byRef = false)
        {
            Name = name;
            Type = type;
            InitialValue = initialValue;
            this.inlineCode = inlineCode;
        }

        private readonly string inlineCode;

        public string Name { get; }

        public string Type { get; }

        public string InitialValue { get; }

        /// <summary>The expression that reads the value; the name unless one was given.</summary>
        public string InlineCode => inlineCode ?? Name;

        /// <summary>The Dim line, indented <paramref name="iteratorCount"/> levels, with its initial value unless told not to.</summary>
        public string BuildCode(int iteratorCount = 0, bool loadInitValue = true)
        {
            string line = $"Dim {Name} As {Type}";
            if (loadInitValue && InitialValue != null)
            {
                line += $" = {InitialValue}";
            }

            return line.Indent(iteratorCount);
        }
    }

    public static class ScriptHelpers
    {
        public const string IndentText = "    ";

        /// <summary>Each line of the text indented by <paramref name="indent"/> levels, ending in a line break.</summary>
        public static string Indent(this string text, int indent)
        {
            string prefix = string.Concat(Enumerable.Repeat(IndentText, Math.Max(indent, 0)));
            string body = (text ?? string.Empty).TrimEnd('\r', '\n');
            return string.Join(Environment.NewLine, body.Split('\n').Select(l => prefix + l.TrimEnd('\r'))) + Environment.NewLine;
        }
    }
}

namespace PrisaDex.MCSPlatform.Resources
{
    /// <summary>The host's shared message texts.</summary>
    public static class McsPlatformResources
    {
        public const string Instrument_NotSelected = "An instrument must be selected.";
        public const string Instrument_NotPresent = "The selected instrument is not present.";
    }
}

namespace MCSPlatformCommon.Drivers
{
    /// <summary>A device that sets the magnetic field.</summary>
    public interface IFieldController
    {
        Field MaximumFieldSetpoint { get; }

        void GoToField(Field field);
    }
}

namespace PrisaDex.MCSPlatform.FieldSteps.Validators
{
    using FluentValidation;

    /// <summary>
    /// The host's rules for a step that drives the field: a field setting must lie within the
    /// maximum of the step's field controller (any field passes while no controller is selected).
    /// </summary>
    public class FieldControlNodeValidator<T> : FluentValidation.AbstractValidator<T> where T : Node
    {
        public void BuildRuleForPropertyWithinMaxField(System.Linq.Expressions.Expression<Func<T, Field>> property, string label)
        {
            RuleFor(property)
                .Must((node, field) => MaximumField(node) is not { } maximum || field?.Value == null ||
                                       Math.Abs(field.ConvertTo(FieldUnits.Tesla).Value.Value) <= maximum.ConvertTo(FieldUnits.Tesla).Value)
                .WithMessage((node, field) => $"{label} must be within the field controller's maximum of ±{MaximumField(node)}.");
        }

        private static Field MaximumField(T node)
        {
            return node.DeviceMetadata.Select(d => d.Device).OfType<MCSPlatformCommon.Drivers.IFieldController>().FirstOrDefault()?.MaximumFieldSetpoint;
        }
    }
}

namespace PrisaDex.MCSPlatform.Models
{
    using MCSPlatformCommon.Drivers;

    /// <summary>
    /// The stand-in field controller: it holds the last field it was sent (in tesla) and its
    /// maximum, and refuses a field above the maximum.
    /// </summary>
    public class FieldControllerDevice : IFieldController
    {
        public FieldControllerDevice(double maximumFieldInTesla = 9)
        {
            MaximumFieldSetpoint = Field.Tesla(maximumFieldInTesla);
            Field = Field.Tesla(0);
        }

        public Field MaximumFieldSetpoint { get; }

        public Field Field { get; private set; }

        public void GoToField(Field field)
        {
            Field tesla = field.ConvertTo(FieldUnits.Tesla);
            if (tesla.Value == null || Math.Abs(tesla.Value.Value) > MaximumFieldSetpoint.Value)
            {
                throw new InvalidOperationException($"The field {field} is outside the controller's range of ±{MaximumFieldSetpoint}.");
            }

            Field = tesla;
        }
    }

    /// <summary>Describes a step type to the step list.</summary>
    public class StepNodeInfo
    {
        public StepNodeInfo(Type nodeType, PrisaDex.MCSPlatform.Sequence.Enums.NodeCategory category, string name, string description, string group, string helpTopic, System.Windows.Controls.Image icon)
        {
            NodeType = nodeType;
            Category = category;
            Name = name;
            Description = description;
            Group = group;
            HelpTopic = helpTopic;
            Icon = icon;
        }

        public Type NodeType { get; }

        public PrisaDex.MCSPlatform.Sequence.Enums.NodeCategory Category { get; }

        public string Name { get; }

        public string Description { get; }

        public string Group { get; }

        public string HelpTopic { get; }

        public System.Windows.Controls.Image Icon { get; }
    }

    /// <summary>
    /// A step of a sequence. Saved with DataContractSerializer: the constructor does not run on
    /// load, so the base sets up its own collections before the members are read.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class Node : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        private string name;
        private bool isEnabled = true;

        protected Node()
        {
            Init();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised by <see cref="ValidateModel"/> for each property whose errors it may have changed.</summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>The step's title.</summary>
        [DataMember]
        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [DataMember]
        public bool IsEnabled
        {
            get => isEnabled;
            set => SetProperty(ref isEnabled, value);
        }

        /// <summary>The step's place in the sequence, such as "1" or "2.1"; the sequence sets it.</summary>
        public string CurrentAddress { get; set; } = "1";

        /// <summary>The address as a script identifier suffix, such as "2_1".</summary>
        public string ScriptFriendlyAddress => CurrentAddress.Replace('.', '_').Replace(' ', '_');

        public string ScriptGroupId { get; set; }

        public bool IsBranchNode { get; set; }

        public virtual bool CanDelete => true;

        /// <summary>The step's icon as the resource loader gives it.</summary>
        public object Icon { get; set; }

        /// <summary>The devices selected for the step.</summary>
        [DataMember]
        public DeviceMetadataCollection DeviceMetadata { get; private set; }

        public ObservableCollection<object> ChildModels { get; private set; }

        /// <summary>The user's preferences (units); the host sets them, tesla by default.</summary>
        public IUserPreferences UserPreferences { get; set; }

        public bool TimeEstimateDirty { get; set; }

        /// <summary>The result of the last <see cref="ValidateModel"/>.</summary>
        public ValidationResult ValidationResult { get; private set; } = new ValidationResult();

        public bool HasErrors => !ValidationResult.IsValid;

        public IEnumerable<string> ValidationErrors => ValidationResult.Errors.Select(e => e.ErrorMessage);

        /// <summary>Runs the step's validator and keeps the result.</summary>
        public void ValidateModel()
        {
            var before = ValidationResult.Errors.Select(e => e.PropertyName);
            ValidationResult = Validate() ?? new ValidationResult();
            RaisePropertyChanged(nameof(HasErrors));
            foreach (string propertyName in before.Concat(ValidationResult.Errors.Select(e => e.PropertyName)).Distinct().ToList())
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        /// <summary>The validator's messages for the property, or for the whole step when the name is empty.</summary>
        public System.Collections.IEnumerable GetErrors(string propertyName)
        {
            return ValidationResult.Errors.Where(e => string.IsNullOrEmpty(propertyName) || e.PropertyName == propertyName).Select(e => e.ErrorMessage).ToList();
        }

        public abstract void BuildScript(IScriptBuilder scriptBuilder);

        public abstract Node CopyNode();

        public virtual bool Equals(Node model)
        {
            return model != null && Name == model.Name && IsEnabled == model.IsEnabled;
        }

        public override bool Equals(object obj) => obj is Node node && Equals(node);

        public override int GetHashCode() => GetType().GetHashCode();

        protected virtual ValidationResult Validate() => new ValidationResult();

        /// <summary>Copies the base settings; the devices are left to each step.</summary>
        protected virtual void CopyHelper(Node copy)
        {
            copy.Name = Name;
            copy.IsEnabled = IsEnabled;
            copy.UserPreferences = UserPreferences;
            copy.CurrentAddress = CurrentAddress;
            copy.ScriptGroupId = ScriptGroupId;
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        [OnDeserializing]
        private void OnNodeDeserializing(StreamingContext context)
        {
            Init();
        }

        private void Init()
        {
            isEnabled = true;
            DeviceMetadata = new DeviceMetadataCollection();
            ChildModels = new ObservableCollection<object>();
            UserPreferences = new UserPreferences();
            ValidationResult = new ValidationResult();
            CurrentAddress = "1";
        }
    }

    /// <summary>A step that makes results tables.</summary>
    [DataContract(Namespace = "")]
    public abstract class NodeWithResults : Node
    {
        /// <summary>Does one run of the step give one row?</summary>
        public abstract bool IsSingleRowMeasurement { get; }

        public virtual IMeasurementResultsMetadataService MeasurementResultsMetadataService { get; set; }

        [DataMember]
        public ResultsTabCollection ResultsTabCollection { get; set; } = new ResultsTabCollection();

        [DataMember]
        public int ResultsTabIndex { get; set; }

        public List<MeasurementResults> MeasurementResultsCollection { get; } = new List<MeasurementResults>();

        private ResultsTabManager resultsTabManager;

        /// <summary>Shows the step's results tabs in its screen (made on first use, so also after loading).</summary>
        public ResultsTabManager ResultsTabManager => resultsTabManager ??= new ResultsTabManager();

        public abstract void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder);

        /// <summary>A table's metadata: the enclosing loops' columns (outermost first), then the step's own.</summary>
        public MeasurementResultsMetadata GetMeasurementResultsMetadata(string address, string measurementResultsName, string mrVariableName, IReadOnlyCollection<LoopInfo> parentLoopStack, params ColumnInfo[] nodeColumns)
        {
            var columns = (parentLoopStack ?? Array.Empty<LoopInfo>()).Reverse().SelectMany(l => l.ResultsColumns).Concat(nodeColumns);
            return new MeasurementResultsMetadata($"{Id}_{address}", measurementResultsName, mrVariableName, columns);
        }

        /// <summary>Adds to the subroutines the line that makes the table variable.</summary>
        public void DeclareMeasurementResult(IScriptBuilder scriptBuilder, string variableName, string measurementResultsName, IEnumerable<ColumnInfo> columns)
        {
            string Text(string value) => value == null ? "Nothing" : "\"" + value.Replace("\"", "\"\"") + "\"";
            var columnCode = columns.Select(c => $"New ColumnInfo({Text(c.NodeId)}, {Text(c.Name)}, DataType.{c.DataType}, {Text(c.Description)})");
            string code = $"{variableName} = Script.CreateMeasurementResults({Text(measurementResultsName)}, New ColumnInfo() {{{string.Join(", ", columnCode)}}})";
            scriptBuilder.Subroutines.Append(code.Indent(scriptBuilder.CurrentIndent));
        }

        public void DeclareMeasurementResult(IScriptBuilder scriptBuilder, MeasurementResultsMetadata metadata)
        {
            DeclareMeasurementResult(scriptBuilder, metadata.VariableName, metadata.Name, metadata.Columns);
        }
    }

    /// <summary>The devices of a step; equal when they hold equal entries in the same order.</summary>
    [CollectionDataContract(Namespace = "", ItemName = "Device")]
    public class DeviceMetadataCollection : ObservableCollection<DeviceInfo>
    {
        public void AddRange(IEnumerable<DeviceInfo> devices)
        {
            foreach (var device in devices.ToList())
            {
                Add(device);
            }
        }

        public override bool Equals(object obj) => obj is DeviceMetadataCollection other && this.SequenceEqual(other);

        public override int GetHashCode() => Count;
    }

    /// <summary>The units the user prefers.</summary>
    public class UserPreferences : IUserPreferences
    {
        public FieldUnits PreferredFieldUnits { get; set; } = FieldUnits.Tesla;
    }
}

namespace MCSPlatformCommon.Models
{
    /// <summary>A driver type as the device list knows it.</summary>
    public class DriverInfo
    {
        public DriverInfo(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    /// <summary>
    /// A device selected for a step: its name (the script variable), its driver type, and, while
    /// connected, the driver object and its settings. Saved by name and driver type; after loading
    /// it is <see cref="Invalid"/> until the host binds the device again.
    /// </summary>
    [DataContract(Namespace = "")]
    public class DeviceInfo
    {
        public DeviceInfo(string name, object device, object deviceSettings = null)
        {
            Name = name;
            Device = device;
            DeviceSettings = deviceSettings;
            DriverTypeName = device?.GetType().AssemblyQualifiedName;
        }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        private string DriverTypeName { get; set; }

        public DriverInfo DriverInfo => new DriverInfo(DriverTypeName == null ? null : Type.GetType(DriverTypeName));

        public object Device { get; set; }

        public object DeviceSettings { get; set; }

        /// <summary>No device is bound to the entry.</summary>
        public bool Invalid => Device == null;

        public override bool Equals(object obj) => obj is DeviceInfo other && other.Name == Name && other.DriverTypeName == DriverTypeName;

        public override int GetHashCode() => Name?.GetHashCode() ?? 0;

        public override string ToString() => Name;
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Models
{
    /// <summary>A saved sequence: its steps.</summary>
    [DataContract(Namespace = "")]
    public class ProfileSequence
    {
        [DataMember]
        public NodeList Nodes { get; set; } = new NodeList();

        /// <summary>The sequence as XML, with every registered step type known.</summary>
        public string Save()
        {
            var serializer = new DataContractSerializer(typeof(ProfileSequence), SerializerKnownTypes.GetKnownTypes(typeof(ProfileSequence)));
            var text = new StringBuilder();
            using (var writer = System.Xml.XmlWriter.Create(text, new System.Xml.XmlWriterSettings { Indent = true }))
            {
                serializer.WriteObject(writer, this);
            }

            return text.ToString();
        }

        public static ProfileSequence Load(string xml)
        {
            var serializer = new DataContractSerializer(typeof(ProfileSequence), SerializerKnownTypes.GetKnownTypes(typeof(ProfileSequence)));
            using var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(xml));
            return (ProfileSequence)serializer.ReadObject(reader);
        }
    }

    [CollectionDataContract(Namespace = "", ItemName = "Node")]
    public class NodeList : List<Node>
    {
    }

    /// <summary>The step types a saved sequence may hold, by the container type they are saved in.</summary>
    public static class SerializerKnownTypes
    {
        private static readonly Dictionary<Type, List<Type>> KnownTypes = new Dictionary<Type, List<Type>>();

        public static void RegisterType(Type containerType, Type knownType)
        {
            lock (KnownTypes)
            {
                if (!KnownTypes.TryGetValue(containerType, out var list))
                {
                    KnownTypes[containerType] = list = new List<Type>();
                }

                if (!list.Contains(knownType))
                {
                    list.Add(knownType);
                }
            }
        }

        public static IReadOnlyList<Type> GetKnownTypes(Type containerType)
        {
            lock (KnownTypes)
            {
                return KnownTypes.TryGetValue(containerType, out var list) ? list.ToList() : new List<Type>();
            }
        }
    }
}

namespace PrisaDex.ResultsDisplay.Tabs
{
    /// <summary>The captions of the results tabs a step showed on its last run.</summary>
    [CollectionDataContract(Namespace = "", ItemName = "Tab")]
    public class ResultsTabCollection : ObservableCollection<string>
    {
    }
}
