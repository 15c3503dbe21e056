// Stand-in for the host's script engine: the script builder that steps write their code into, the
// runner that makes one Visual Basic module of it (a global per connected device, named by the
// device's name, and the Script object), compiles it with Microsoft.CodeAnalysis.VisualBasic and
// runs it, and the script API the generated code names (Script, results tabs, tables, charts,
// reports). Where the host would show something, this writes it as plain text to a TextWriter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure;
using PrisaDex.ResultsDisplay.Charts;
using PrisaDex.MLInfrastructure.Services;

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>Collects the parts of one script while each step adds its code.</summary>
    public class ScriptBuilder : IScriptBuilder
    {
        private readonly List<MeasurementResultsMetadata> metadata = new List<MeasurementResultsMetadata>();

        public ScriptBuilder(params LoopInfo[] loops)
        {
            Loops = loops.ToList();
        }

        public List<VariableInfo> GlobalVariables { get; } = new List<VariableInfo>();

        public StringBuilder StartOfMain { get; } = new StringBuilder();

        public StringBuilder NodeCode { get; } = new StringBuilder();

        public StringBuilder Subroutines { get; } = new StringBuilder();

        public int CurrentIndent { get; private set; }

        public IReadOnlyCollection<LoopInfo> Loops { get; }

        public IReadOnlyList<MeasurementResultsMetadata> MeasurementResultsMetadata => metadata;

        public void AddMetadata(MeasurementResultsMetadata resultsMetadata) => metadata.Add(resultsMetadata);

        public void Indent() => CurrentIndent++;

        public void UnIndent() => CurrentIndent = Math.Max(0, CurrentIndent - 1);

        public void BuildIncrementSeries(VariableInfo chart)
        {
            Subroutines.Append($"{chart.Name}.IncrementSeries()".Indent(CurrentIndent));
        }
    }

    /// <summary>The script's Script object: what a run shows, as plain text.</summary>
    public class ScriptCommands
    {
        private readonly List<object> shown = new List<object>();
        private string runningStep;

        public ScriptCommands(TextWriter output)
        {
            Output = output ?? Console.Out;
        }

        public TextWriter Output { get; }

        /// <summary>Real seconds per second a script waits; 0 does not wait.</summary>
        public double WaitScale { get; set; } = 1;

        /// <summary>Every results table the script made.</summary>
        public List<MeasurementResults> MeasurementResults { get; } = new List<MeasurementResults>();

        /// <summary>Every report the script made, shown or not.</summary>
        public List<Report> Reports { get; } = new List<Report>();

        /// <summary>What the host would show (tabs, tables, charts, reports), in the order shown.</summary>
        public IReadOnlyList<object> Shown => shown;

        public void SetRunningStep(string address)
        {
            runningStep = address;
            Output.WriteLine($"[step] {address}");
        }

        public MeasurementResults CreateMeasurementResults(string name, ColumnInfo[] columns)
        {
            var results = new MeasurementResults(name, columns) { RunningStep = () => runningStep };
            MeasurementResults.Add(results);
            return results;
        }

        public Table CreateTable(MeasurementResults results) => new Table(results);

        public Table ShowTable(MeasurementResults results) => Show(new Table(results));

        public ResultsTab CreateResultsTab(string caption, int rows, int columns) => new ResultsTab(this, caption, rows, columns);

        public Chart CreateChart() => new Chart();

        public Chart ShowChart(string label) => Show(new Chart { Title = label });

        public ChartPen CreatePen(Color color, PointShape pointShape, double pointSize, LineStyle lineStyle, double lineWidth)
        {
            return new ChartPen(color, pointShape, pointSize, lineStyle, lineWidth);
        }

        public Report CreateReport()
        {
            var report = new Report(string.Empty);
            Reports.Add(report);
            return report;
        }

        public Report ShowReport(string title)
        {
            var report = new Report(title);
            Reports.Add(report);
            return Show(report);
        }

        public string FormatJson(string json)
        {
            try
            {
                return JToken.Parse(json).ToString(Formatting.Indented);
            }
            catch (JsonException)
            {
                return json;
            }
        }

        /// <summary>The value with an SI prefix and the full unit name, to the digits its relative error calls for.</summary>
        public string FormatEngineeringWithFullUnits(double value, double relativeError, string units) => FormatEngineeringHelper.FormatEngineeringWithFullUnits(value, relativeError, units);

        public void ProgressShow(string title, string message) => Output.WriteLine($"[progress] {title}: {message}");

        public void ProgressUpdate(int percentage, string message) => Output.WriteLine($"[progress] {percentage}% {message}");

        public void ProgressUpdate(string message) => Output.WriteLine($"[progress] {message}");

        public void UpdateStatusBar(string message, int percentage) => UpdateStatusBar($"{message} ({percentage}%)");

        public void UpdateStatusBar(string message)
        {
            Output.WriteLine($"[status] {message}");
        }

        public void Wait(double seconds)
        {
            if (seconds > 0 && WaitScale > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(seconds * WaitScale));
            }
        }

        /// <summary>Writes what was shown: tables as rows, charts as their series, reports as text.</summary>
        public void WriteShown()
        {
            foreach (object item in shown)
            {
                Write(item, Output);
            }

            // The host's data view shows every results table that got rows; those not shown above
            // are printed after what was shown.
            var printed = shown.SelectMany(i => i is ResultsTab tab ? tab.Items : new List<object> { i }).OfType<Table>().Select(t => t.Results);
            foreach (MeasurementResults results in MeasurementResults.Where(r => r.RowCount > 0).Except(printed.ToList()))
            {
                Write(new Table(results), Output);
            }
        }

        internal T Show<T>(T item)
        {
            if (!shown.Contains(item))
            {
                shown.Add(item);
            }

            return item;
        }

        private static void Write(object item, TextWriter output)
        {
            switch (item)
            {
                case ResultsTab tab:
                    output.WriteLine($"=== Tab: {tab.Caption} ===");
                    foreach (object content in tab.Items)
                    {
                        Write(content, output);
                    }

                    break;
                case Table table:
                    output.WriteLine(table.ToText());
                    break;
                case Chart chart:
                    output.WriteLine(chart.ToText());
                    break;
                case Report report:
                    output.WriteLine($"=== Report: {report.Title} ===");
                    output.WriteLine(report.ToText());
                    break;
            }
        }
    }

    /// <summary>The Script object, as the measurement steps name it.</summary>
    public class MeasurementScript : ScriptCommands, IScript
    {
        public MeasurementScript(TextWriter output) : base(output)
        {
        }
    }

    /// <summary>The object bound to the name Script in a generated script.</summary>
    public class Script : MeasurementScript
    {
        public Script(TextWriter output) : base(output)
        {
        }
    }

    /// <summary>A table view of a results table.</summary>
    public class Table
    {
        public Table(MeasurementResults results)
        {
            Results = results;
        }

        public MeasurementResults Results { get; }

        public string ToText()
        {
            var text = new StringBuilder();
            text.AppendLine($"--- Table: {Results.Name} ({Results.RowCount} rows) ---");
            text.AppendLine(string.Join("\t", Results.Columns.Select(c => c.Name)));
            for (int i = 0; i < Results.RowCount; i++)
            {
                text.AppendLine(string.Join("\t", ((object[])Results.GetRow(i)).Select(Format)));
            }

            return text.ToString().TrimEnd();
        }

        internal static string Format(object value) => value switch
        {
            null => "",
            double d => d.ToString("G6", CultureInfo.InvariantCulture),
            float f => f.ToString("G6", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }

    /// <summary>A results tab: a grid of tables and charts.</summary>
    public class ResultsTab
    {
        private readonly ScriptCommands script;

        public ResultsTab(ScriptCommands script, string caption, int rows, int columns)
        {
            this.script = script;
            Caption = caption;
        }

        public string Caption { get; }

        public List<object> Items { get; } = new List<object>();

        public void Add(object item) => Add(item, 0, 0);

        public void Add(object item, int row, int column) => Items.Add(item);

        public void Show() => script.Show(this);
    }

    /// <summary>An HTML report.</summary>
    public class Report : IReport
    {
        private readonly StringBuilder content = new StringBuilder();

        public Report(string title)
        {
            Title = title;
        }

        public string Title { get; }

        public string Content
        {
            get => content.ToString();
            set
            {
                content.Clear();
                content.Append(value);
            }
        }

        public void AppendHtml(string html) => content.Append(html);

        public void AppendText(string text) => content.Append("<pre>" + WebUtility.HtmlEncode(text) + "</pre>");

        /// <summary>The report as plain text: line breaks for br, p, tr, h and pre; cells apart by tabs.</summary>
        public string ToText()
        {
            string text = Content;
            // As a browser reads it, a new row or cell closes an open one, and a "<" before a space is text.
            text = Regex.Replace(text, @"<br\s*/?>|</br/?>|</(p|tr|h\d|pre|div)>|<(pre|h\d)[^>]*>|(?<!</tr>\s*)(?<!<table[^>]*>\s*)<tr\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</td>|(?<=</span>)(?=<td\b)", "\t", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<[^>\\s][^>]*>", string.Empty);
            text = WebUtility.HtmlDecode(text).Replace('\u00a0', ' ');
            var lines = text.Split('\n').Select(l => l.TrimEnd()).ToList();
            return string.Join(Environment.NewLine, lines.Where((l, i) => l.Length > 0 || (i > 0 && lines[i - 1].Length > 0))).Trim('\r', '\n');
        }
    }

    /// <summary>A VB compile error of a generated script.</summary>
    public class ScriptCompilationException : Exception
    {
        public ScriptCompilationException(IReadOnlyList<string> errors, string source)
            : base("The script does not compile:" + Environment.NewLine + string.Join(Environment.NewLine, errors))
        {
            Errors = errors;
            Source = source;
        }

        public IReadOnlyList<string> Errors { get; }

        /// <summary>The whole generated module.</summary>
        public new string Source { get; }
    }

    /// <summary>Makes one VB module of a script, compiles it and runs it.</summary>
    public static class ScriptRunner
    {
        private const string ModuleName = "GeneratedScript";

        /// <summary>The namespaces a script sees without qualification.</summary>
        public static readonly string[] Imports =
        {
            "System", "System.Collections.Generic", "System.Linq", "Microsoft.VisualBasic",
            "PrisaDex", "PrisaDex.MeasurementNodes", "PrisaDex.MLInfrastructure", "PrisaDex.MLInfrastructure.Types",
            "PrisaDex.MCSPlatform.Models", "PrisaDex.MCSPlatform.Sequence.Interfaces", "PrisaDex.MCSPlatform.Sequence.ScriptGenerator",
            "PrisaDex.ResultsDisplay.Charts", "MCSPlatformCommon.Drivers"
        };

        /// <summary>The module for a builder's script: its globals, then Main (StartOfMain and NodeCode), then its subroutines.</summary>
        public static string BuildSource(IScriptBuilder builder, IDictionary<string, object> devices)
        {
            var declarations = builder.GlobalVariables.GroupBy(v => v.Name).Select(g => $"Public {g.Key} As {g.First().Type}");
            string main = "Sub Main()" + Environment.NewLine + (builder.StartOfMain.ToString() + builder.NodeCode).Indent(1) + "End Sub";
            return Module(devices, declarations, main + Environment.NewLine + builder.Subroutines);
        }

        /// <summary>
        /// The module for a user's script file: when it has a Sub Main it is whole Subs and
        /// Functions, else it is the statements of Main.
        /// </summary>
        public static string BuildUserSource(string code, IDictionary<string, object> devices)
        {
            bool hasMain = Regex.IsMatch(code, @"^\s*(Public\s+|Private\s+)?Sub\s+Main\s*\(", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            string body = hasMain ? code : "Sub Main()" + Environment.NewLine + code.Indent(1) + "End Sub";
            return Module(devices, Array.Empty<string>(), body);
        }

        /// <summary>Runs a builder's script; gives the Script object with what the run made and showed.</summary>
        public static Script Run(IScriptBuilder builder, IDictionary<string, object> devices, TextWriter output = null, double waitScale = 1)
        {
            return Execute(BuildSource(builder, devices), devices, output, waitScale);
        }

        /// <summary>Runs a user's script text; gives the Script object with what the run made and showed.</summary>
        public static Script RunUserScript(string code, IDictionary<string, object> devices, TextWriter output = null, double waitScale = 1)
        {
            return Execute(BuildUserSource(code, devices), devices, output, waitScale);
        }

        /// <summary>Compiles a module; a compile error throws <see cref="ScriptCompilationException"/> with the lines it is on.</summary>
        public static Assembly Compile(string source)
        {
            var tree = VisualBasicSyntaxTree.ParseText(source);
            var options = new VisualBasicCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                optionStrict: OptionStrict.Off, optionInfer: true, optionExplicit: true);
            var compilation = VisualBasicCompilation.Create("Script" + Guid.NewGuid().ToString("N"), new[] { tree }, References(), options);
            using var stream = new MemoryStream();
            var result = compilation.Emit(stream);
            if (!result.Success)
            {
                string[] lines = source.Split('\n');
                var errors = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(d =>
                {
                    int line = d.Location.GetLineSpan().StartLinePosition.Line;
                    string text = line < lines.Length ? lines[line].Trim() : string.Empty;
                    return $"line {line + 1}: {d.Id} {d.GetMessage(CultureInfo.InvariantCulture)}{Environment.NewLine}    {text}";
                }).ToList();
                throw new ScriptCompilationException(errors, source);
            }

            return Assembly.Load(stream.ToArray());
        }

        private static Script Execute(string source, IDictionary<string, object> devices, TextWriter output, double waitScale)
        {
            output ??= Console.Out;
            Type module = Compile(source).GetType(ModuleName, true);
            var script = new Script(output) { WaitScale = waitScale };
            module.GetField("Script").SetValue(null, script);
            foreach (var device in devices ?? new Dictionary<string, object>())
            {
                module.GetField(device.Key).SetValue(null, device.Value);
            }

            // What the script writes to the console is what the script step shows.
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                module.GetMethod("Main").Invoke(null, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                output.WriteLine($"[error] {e.InnerException.Message}");
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                Console.SetOut(console);
                script.WriteShown();
            }

            return script;
        }

        private static string Module(IDictionary<string, object> devices, IEnumerable<string> declarations, string body)
        {
            var text = new StringBuilder();
            text.AppendLine("Option Strict Off");
            text.AppendLine("Option Infer On");
            foreach (string name in Imports)
            {
                text.AppendLine($"Imports {name}");
            }

            text.AppendLine();
            text.AppendLine($"Public Module {ModuleName}");
            text.AppendLine("    Public Script As Global.PrisaDex.MCSPlatform.Sequence.ScriptGenerator.Script");
            foreach (var device in devices ?? new Dictionary<string, object>())
            {
                text.AppendLine($"    Public {device.Key} As Global.{device.Value.GetType().FullName.Replace('+', '.')}");
            }

            foreach (string declaration in declarations)
            {
                text.AppendLine("    " + declaration);
            }

            text.AppendLine();
            text.AppendLine("    Sub Wait(seconds As Double)");
            text.AppendLine("        Script.Wait(seconds)");
            text.AppendLine("    End Sub");
            text.AppendLine();
            text.Append(body.Indent(1));
            text.AppendLine("End Module");
            return text.ToString();
        }

        private static IEnumerable<MetadataReference> References()
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string platform = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? string.Empty;
            foreach (string path in platform.Split(Path.PathSeparator).Where(p => p.Length > 0))
            {
                paths.Add(path);
            }

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location.Length > 0))
            {
                paths.Add(assembly.Location);
            }

            // The module and the stand-ins may not be loaded yet when a user script names them.
            paths.Add(typeof(ScriptRunner).Assembly.Location);
            return paths.Where(File.Exists).Select(p => MetadataReference.CreateFromFile(p));
        }
    }
}

namespace PrisaDex.ResultsDisplay.Charts
{
    public enum XAxisScale
    {
        Linear,
        Logarithmic
    }

    public enum YAxisScale
    {
        Linear,
        Logarithmic
    }

    public enum PointShape
    {
        None,
        Circle,
        Square
    }

    public enum LineStyle
    {
        None,
        Connected
    }

    /// <summary>A colour by name, as the script's Colors gives it.</summary>
    public class Color
    {
        public Color(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    /// <summary>The colours a script names.</summary>
    public static class Colors
    {
        public static Color SteelBlue => new Color(nameof(SteelBlue));
    }

    public class ChartPen
    {
        public ChartPen(Color color, PointShape pointShape, double pointSize, LineStyle lineStyle, double lineWidth)
        {
        }
    }

    public class XAxis
    {
        public XAxis(string title, string format, XAxisScale scale)
        {
            Title = title;
        }

        public string Title { get; }
    }

    public class YAxis
    {
        public YAxis(string title, string format, YAxisScale scale)
        {
            Title = title;
        }

        public string Title { get; }
    }

    /// <summary>A chart of series, each two columns of a results table; it shows the rows the table has.</summary>
    public class Chart : IChart
    {
        public string Title { get; set; }

        public List<(MeasurementResults Results, string X, string Y)> Series { get; } = new List<(MeasurementResults, string, string)>();

        /// <summary>Times a script moved the chart on to a new row.</summary>
        public int Increments { get; private set; }

        public XAxis AddXAxis(string title, string format, XAxisScale scale) => new XAxis(title, format, scale);

        public YAxis AddYAxis(string title, string format, YAxisScale scale) => new YAxis(title, format, scale);

        public void AddSeries(MeasurementResults results, string xColumn, string yColumn) => Series.Add((results, xColumn, yColumn));

        public void AddSeries(MeasurementResults results, XAxis xAxis, string xColumn, YAxis yAxis, string yColumn, ChartPen pen)
        {
            AddSeries(results, xColumn, yColumn);
        }

        public void IncrementSeries() => Increments++;

        public string ToText()
        {
            var text = new StringBuilder();
            text.AppendLine($"--- Chart: {Title} ---");
            foreach (var (results, x, y) in Series)
            {
                var points = results.GetColumn(x).Zip(results.GetColumn(y), (a, b) => $"({Table.Format(a)}, {Table.Format(b)})");
                text.AppendLine($"{y} vs {x}: {string.Join(" ", points)}");
            }

            return text.ToString().TrimEnd();
        }
    }
}
