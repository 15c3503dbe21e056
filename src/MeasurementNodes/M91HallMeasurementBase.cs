using System;
using System.Linq;
using System.ComponentModel;
using System.Text;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MCSPlatform.Sequence.SequencePieceInterfaces;
using PrisaDex.MCSPlatform.Sequence.SequencePieces;
using PrisaDex.MCSPlatformCommon.Extensions;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.CustomAttributes;
using MCSPlatformCommon.Models;
using PrisaDex;
using PrisaDex.MCSPlatform.Sequence.RestrictionAttributes;
using Prism.Ioc;
using Prism.Regions;

namespace PrisaDex.MeasurementNodes
{
	public abstract class M91HallMeasurementBase : HallMeasurementBase
	{
		protected M91HallMeasurementBase()
		{
			// Weak subscription, so listening to its own changes does not keep the node alive.
			Utilities.AddWeakPropertyChangedHandler(this, HallMeasurementBase_PropertyChanged);
		}

		/// <summary>
		/// Falls back to Hz60 when no instrument is assigned or its settings are null, so bindings
		/// always get a value.
		/// </summary>
		public OperationFrequency OperationFrequency => ((M91FastHallSettings)HallInstrument?.DeviceSettings)?.OperationFrequency ?? PrisaDex.OperationFrequency.Hz60;

		public override bool IsSingleRowMeasurement => false;

		/// <summary>
		/// Uses the registered name of the first M91FastHallDriver device so generated script calls
		/// target that instance, defaulting to "M91FastHall".
		/// </summary>
		public override string HallInstrumentName =>
			DeviceMetadata.FirstOrDefault(d => d.Device is M91FastHallDriver)?.Name ?? "M91FastHall";

		protected override Type HallInstrumentType => typeof(M91FastHallDriver);

		protected override string HallInstrumentContactCheckCommand =>
			HallInstrumentName + ".MeasureContactCheck";

		protected override string HallInstrumentResistivityCommand =>
			HallInstrumentName  + ".MeasureResistivity";

		public override void ShowProgress(StringBuilder subroutines, int currentIndent)
		{
			if (!IncludeProgressDialog)
			{
				return;
			}

			subroutines.Append(ScriptHelpers.Indent($"Script.ProgressShow(\"Hall Measurement\", \"Initializing measurement...\")", currentIndent));
		}

		/// <summary>
		/// Status bar is always updated; the progress dialog only when enabled. The message is
		/// inserted unescaped, so a quote inside it breaks the generated string literal.
		/// </summary>
		public override void UpdateProgress(StringBuilder subroutines, int currentIndent, int progressPercentage, string statusMessage)
		{

			if (IncludeProgressDialog)
			{
				subroutines.Append(ScriptHelpers.Indent($"Script.ProgressUpdate({progressPercentage}, \"{statusMessage}\")", currentIndent));
			}

			subroutines.Append(ScriptHelpers.Indent($"Script.UpdateStatusBar(\"{statusMessage}\", {progressPercentage})", currentIndent));
		}

		public override void UpdateProgress(StringBuilder subroutines, int currentIndent, string statusMessage)
		{

			if (IncludeProgressDialog)
			{
				subroutines.Append(ScriptHelpers.Indent($"Script.ProgressUpdate(\"{statusMessage}\")", currentIndent));
			}

			subroutines.Append(ScriptHelpers.Indent($"Script.UpdateStatusBar(\"{statusMessage}\")", currentIndent));
		}

		/// <summary>
		/// Emits nothing; no ProgressShow counterpart is closed here.
		/// </summary>
		public void HideProgress(StringBuilder targetSegment, int currentIndent)
		{
		}

		/// <summary>
		/// Emits a script-side guard that throws InvalidOperationException before any
		/// high-resistance measurement when the option is absent. UnIndent must follow Indent so
		/// later lines keep the caller's indent.
		/// </summary>
		protected override void GenerateHighResistanceModeCheck(IScriptBuilder scriptBuilder)
		{
			var exceptionMessage = "\"The High-resistance option is not installed on the M91.  High-resistance measurements are not available.\"";
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"If Not {HallInstrumentName}.HasHighResistanceOptionInstalled Then", scriptBuilder.CurrentIndent));
			scriptBuilder.Indent();
			scriptBuilder.Subroutines.Append(ScriptHelpers.Indent($"Throw New {nameof(InvalidOperationException)}({exceptionMessage})", scriptBuilder.CurrentIndent));
			scriptBuilder.UnIndent();
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent("End If", scriptBuilder.CurrentIndent));
		}

		protected override void GeneratePreMeasurementReset(IScriptBuilder scriptBuilder)
		{
			// Sends the SCPI-style *RST so each measurement starts from instrument defaults.
			scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($@"{HallInstrumentName}.Write(""*RST"")", scriptBuilder.CurrentIndent));
		}

		private void HallMeasurementBase_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// OperationFrequency is derived from HallInstrument, so its change must be re-raised
			// for bindings.
			if (e.PropertyName == nameof(HallInstrument))
			{
				RaisePropertyChanged(nameof(OperationFrequency));
			}
		}
	}
}
