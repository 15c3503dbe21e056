/*
 * Holds a four-wire resistance measurement: its setup, a list of samples, and statistics derived
 * from them. The setup-only constructor starts with an empty sample list; the caller fills it,
 * then calls CalculateStatisticalResults, which reads every sample to set means, standard errors
 * of the mean, the resistance SNR and the combined flags. The JSON constructor restores values
 * that were already computed and does not recompute them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaDex.MLInfrastructure;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using MathNet.Numerics.Statistics;

namespace PrisaDex
{
	/// <summary>
	/// The measurement settings and results of a four-wire resistance measurement.
	/// </summary>
	[DataContract(Namespace = ""), Scriptable]
	public class FourWireMeasurementResult : MeasurementResultBase
	{
		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="setup">The measurement setup.</param>
		public FourWireMeasurementResult(FourWireMeasurementSetup setup)
		{
			// The setup is kept by reference, so later edits to that object show in this result.
			Setup = setup;

			FourWireMeasurementSamples = new List<FourWireMeasurementSample>();
		}

		/// <summary>
		/// The Y-voltage statistics are not among its parameters, so this constructor leaves them
		/// null.
		/// </summary>
		[JsonConstructor]
		public FourWireMeasurementResult(FourWireMeasurementSetup setup, double resistanceSnr, double resistanceAverageInOhms,
			double voltageAverageInVolts, double currentAverageInAmps, double resistanceStandardErrorInOhms,
			double voltageStandardErrorInVolts, double currentStandardErrorInAmps, bool inCompliance, bool voltageOverload,
			bool currentOverload, List<FourWireMeasurementSample> fourWireMeasurementSamples, DateTime startTime,
			DateTime endTime, double durationInSeconds)
		{
			Setup = setup;
			ResistanceSnr = resistanceSnr;
			ResistanceAverageInOhms = resistanceAverageInOhms;
			VoltageAverageInVolts = voltageAverageInVolts;
			CurrentAverageInAmps = currentAverageInAmps;
			ResistanceStandardErrorInOhms = resistanceStandardErrorInOhms;
			VoltageStandardErrorInVolts = voltageStandardErrorInVolts;
			CurrentStandardErrorInAmps = currentStandardErrorInAmps;
			InCompliance = inCompliance;
			VoltageOverload = voltageOverload;
			CurrentOverload = currentOverload;
			FourWireMeasurementSamples = fourWireMeasurementSamples;
			StartTime = startTime;
			EndTime = endTime;
			DurationInSeconds = durationInSeconds;
		}

		[DataMember(Order = 1), Scriptable]
		public FourWireMeasurementSetup Setup { get; private set; }

		[DataMember(Order = 2), Scriptable]
		public double ResistanceAverageInOhms { get; private set; }

		[DataMember(Order = 3), Scriptable]
		public double ResistanceStandardErrorInOhms { get; private set; }

		[DataMember(Order = 4), Scriptable]
		public double ResistanceSnr { get; private set; }

		[DataMember(Order = 5), Scriptable]
		public double VoltageAverageInVolts { get; private set; }

		[DataMember(Order = 6), Scriptable]
		public double VoltageStandardErrorInVolts { get; private set; }

		[DataMember(Order = 7, EmitDefaultValue = false), Scriptable]
		public double? VoltageYAverageInVolts { get; private set; }

		[DataMember(Order = 8, EmitDefaultValue = false), Scriptable]
		public double? VoltageYStandardErrorInVolts { get; private set; }

		[DataMember(Order = 9), Scriptable]
		public double CurrentAverageInAmps { get; private set; }

		[DataMember(Order = 10), Scriptable]
		public double CurrentStandardErrorInAmps { get; private set; }

		[DataMember(Order = 11), Scriptable]
		public bool InCompliance { get; private set; }

		[DataMember(Order = 12), Scriptable]
		public bool VoltageOverload { get; private set; }

		[DataMember(Order = 13), Scriptable]
		public bool CurrentOverload { get; private set; }

		[DataMember(Order = 14), Scriptable]
		public List<FourWireMeasurementSample> FourWireMeasurementSamples { get; private set; }

		public void CalculateStatisticalResults()
		{
			// Shared divisor turning each sample standard deviation into a standard error of the
			// mean; with an empty list it is 0, so no finite standard error results.
			var numberOfSamplesSquareRoot = Math.Sqrt(FourWireMeasurementSamples.Count);

			(var resistance, var resistanceError) = FourWireMeasurementSamples.Select(s => s.ResistanceInOhms).MeanStandardDeviation();
			ResistanceAverageInOhms = resistance;
			// MathNet uses the n-1 sample deviation. Example: resistances 10, 12, 14 give mean 12,
			// deviation sqrt(8/2)=2, standard error 2/sqrt(3)≈1.155.
			ResistanceStandardErrorInOhms = resistanceError / numberOfSamplesSquareRoot;
			// Continuing the example, SNR is 12/1.155≈10.4; identical samples give a zero error
			// and an infinite SNR, or NaN if the mean is also 0.
			ResistanceSnr = ResistanceAverageInOhms / ResistanceStandardErrorInOhms;

			(double current, var currentError) = FourWireMeasurementSamples.Select(s => s.CurrentInAmps).MeanStandardDeviation();
			CurrentAverageInAmps = current;
			CurrentStandardErrorInAmps = currentError / numberOfSamplesSquareRoot;

			(double voltage, var voltageError) = FourWireMeasurementSamples.Select(s => s.VoltageInVolts).MeanStandardDeviation();
			VoltageAverageInVolts = voltage;
			VoltageStandardErrorInVolts = voltageError / numberOfSamplesSquareRoot;

			// only do Y voltage if available for all samples
			if (FourWireMeasurementSamples.All(s => s.VoltageYInVolts.HasValue))
			{
			  (var voltageY, var voltageYError) = FourWireMeasurementSamples.Select(s => s.VoltageYInVolts.Value).MeanStandardDeviation();
				// Also reached for an empty list, since All is true there. When any sample lacks a
				// Y value, both Y properties keep whatever they held before.
				VoltageYAverageInVolts = voltageY;
				VoltageYStandardErrorInVolts = voltageYError / numberOfSamplesSquareRoot;
			}

			// A single flagged sample marks the whole result; an empty list gives false for all
			// three flags.
			CurrentOverload = FourWireMeasurementSamples.Any(s => s.CurrentOverload);
			VoltageOverload = FourWireMeasurementSamples.Any(s => s.VoltageOverload);
			InCompliance = FourWireMeasurementSamples.Any(s => s.InCompliance);
		}
	}
}
