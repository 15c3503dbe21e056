/*
 * One resistance sample: measured voltage, optional second voltage, current, resistance and status
 * flags, plus the list of excitation records it carries, all fixed at construction. The result
 * statistics read the voltages, current, resistance and the three flags from each sample.
 */
using System.Collections.Generic;
using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace PrisaDex
{
	[DataContract(Namespace = ""), Scriptable]
    public class FourWireMeasurementSample
	{
		public FourWireMeasurementSample(
			double voltageInVolts, double? voltageYInVolts, double currentInAmps, double resistanceInOhms,
      bool inCompliance, bool voltageOverload, bool currentOverload, List<FourWireMeasurementExcitation> excitations)
		{
			VoltageInVolts = voltageInVolts;
			VoltageYInVolts = voltageYInVolts;
			CurrentInAmps = currentInAmps;
			ResistanceInOhms = resistanceInOhms;
      InCompliance = inCompliance;
			VoltageOverload = voltageOverload;
			CurrentOverload = currentOverload;
			// The list reference is stored as given, not copied, so later changes by the caller
			// show through this read-only property.
			Excitations = excitations;
    }

    [DataMember(Order = 1), Scriptable]
    public List<FourWireMeasurementExcitation> Excitations { get; }

		[DataMember(Order = 2), Scriptable]
		public double VoltageInVolts { get; }

		/// <summary>
		/// Omitted from serialized output when null; a single sample without it keeps the result
		/// from computing Y statistics.
		/// </summary>
		[DataMember(Order = 3, EmitDefaultValue = false), Scriptable]
		public double? VoltageYInVolts { get; }

		[DataMember(Order = 4), Scriptable]
		public double CurrentInAmps { get; }

		[DataMember(Order = 5), Scriptable]
		public double ResistanceInOhms { get; }

		[DataMember(Order = 6), Scriptable]
		public bool InCompliance { get; }

		[DataMember(Order = 7), Scriptable]
		public bool VoltageOverload { get; }

		[DataMember(Order = 8), Scriptable]
		public bool CurrentOverload { get; }
	}
}
