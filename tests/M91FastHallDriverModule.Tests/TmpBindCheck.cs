using System; using System.IO; using System.Linq; using System.Collections.Generic; using System.Reflection; using System.Text.RegularExpressions; using Xunit;
public class TmpBindCheck { [Fact] public void Check() { var output = new StringWriter();
var asm = typeof(PrisaDex.M91FastHallDriver).Assembly; var args = new string[0];
Type[] all; try { all = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { all = e.Types.Where(x => x != null).ToArray(); }
Type T(string n) => all.FirstOrDefault(x => x.FullName == n) ?? throw new Exception(n);
var views = new Dictionary<string, string[]> {
  ["M91FastHallSettingsView.xaml"] = new[]{"PrisaDex.M91FastHallSettingsViewModel"},
  ["MeasurementNodes/Views/HallMeasurementUserControl.xaml"] = args.Length > 0 ? new[]{"PrisaDex.MeasurementNodes.ViewModels.M91FastHallMeasurementNodeViewModel","PrisaDex.MeasurementNodes.ViewModels.M91VariableFieldFastHallMeasurementNodeViewModel"} : new[]{"PrisaDex.MeasurementNodes.ViewModels.M91FastHallMeasurementNodeViewModel"},
  ["MeasurementNodes/Views/EmpAcHallSettingsUserControl.xaml"] = new[]{"PrisaDex.MeasurementNodes.ViewModels.M91FastHallMeasurementNodeViewModel"},
  ["MeasurementNodes/Views/EmpDcHallSettingsUserControl.xaml"] = new[]{"PrisaDex.MeasurementNodes.ViewModels.M91FastHallMeasurementNodeViewModel"},
};
foreach (var v in new[]{"M91FastHallMeasurementNode","M91FourWireMeasurementNode","M91FourWireIvCurveNode","M91VoltageVsSettleNode","M91VoltageVsSettleTimeNode","M91VariableFieldFastHallMeasurementNode"})
  if (args.Length > 0 || v != "M91VariableFieldFastHallMeasurementNode")
    views[$"MeasurementNodes/Views/{v}View.xaml"] = new[]{$"PrisaDex.MeasurementNodes.ViewModels.{v}ViewModel"};
int bad = 0;
foreach (var (file, vms) in views) {
  string text = File.ReadAllText("/work/main/src/" + file);
  text = Regex.Replace(text, "<DataTemplate>.*?</DataTemplate>", "", RegexOptions.Singleline);
  foreach (Match m in Regex.Matches(text, @"\{Binding ([A-Za-z0-9_.]+)([^}]*)\}")) {
    if (m.Groups[2].Value.Contains("ElementName")) continue;
    foreach (var vm in vms) {
      Type t = T(vm);
      foreach (var part in m.Groups[1].Value.Split('.')) {
        var p = t.GetProperties().Where(x => x.Name == part).OrderBy(x => x.DeclaringType == t ? 0 : 1).FirstOrDefault();
        if (p == null) { output.WriteLine($"{file}: {m.Groups[1].Value} missing on {vm} at {part} ({t.Name})"); bad++; break; }
        t = p.PropertyType;
      }
    }
  }
}
output.WriteLine($"bad={bad} checked={Regex.Matches(string.Join("", views.Keys.Select(k => File.ReadAllText("/work/main/src/" + k))), "Binding ").Count}");

File.WriteAllText("/tmp/bindchk/out.txt", output.ToString()); } }