/*
 * Immutable record of one excitation step: measured voltage, an optional second voltage, current,
 * setpoint and three status flags, all set once by the constructor. The DataMember orders fix the
 * element sequence in data-contract serialization, and EmitDefaultValue = false drops
 * VoltageYInVolts from the output when it is null.
 */
using PrisaDex.MLInfrastructure;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using MathNet.Numerics.Statistics;

namespace PrisaDex
{
	[DataContract(Namespace = ""), Scriptable]
	public class FourWireMeasurementExcitation
	{
		/// <summary>
		/// Parameter order differs from serialization order: the setpoint comes last here but
		/// fourth in the contract.
		/// </summary>
		public FourWireMeasurementExcitation(double voltageInVolts, double? voltageYInVolts, double currentInAmps,
			bool inCompliance, bool voltageOverload, bool currentOverload, double excitationSetpoint)
		{
			VoltageInVolts = voltageInVolts;
			VoltageYInVolts = voltageYInVolts;
			CurrentInAmps = currentInAmps;
			InCompliance = inCompliance;
			VoltageOverload = voltageOverload;
			CurrentOverload = currentOverload;
			ExcitationSetpoint = excitationSetpoint;
		}

		[DataMember(Order = 1), Scriptable]
		public double VoltageInVolts { get; }

		[DataMember(Order = 2, EmitDefaultValue = false), Scriptable]
		public double? VoltageYInVolts { get; }

		[DataMember(Order = 3), Scriptable]
		public double CurrentInAmps { get; }

		[DataMember(Order = 4), Scriptable]
		public double ExcitationSetpoint { get; }

		[DataMember(Order = 5), Scriptable]
		public bool InCompliance { get; }

		[DataMember(Order = 6), Scriptable]
		public bool CurrentOverload { get; }

		[DataMember(Order = 7), Scriptable]
		public bool VoltageOverload { get; }
	}
}
