using System;

namespace PrisaDex.MeasurementNodes;

public static class M91HallTimeEstimator
{
	public static TimeSpan Calculate(IHallMeasurementNode node)
	{
        // Without a blanking time nothing is estimated, so the result is zero even when sweeps are
        // enabled.
        if (node.BlankingTime is not { } blankingTime)
        {
            return TimeSpan.Zero;
        }

        var totalBlankingTime = 0.0;

		if (node.EnableHall)
		{
			var hallSampleCount = node.HallMaxNumberOfSamples;
			// Auto-ranging costs one extra sample on top of the maximum count.
			if (node.HallVoltageAutoRange)
			{
				hallSampleCount++;
			}
			// Sample modes not listed here add no sample time, though the extra field wait below
			// still counts.
			switch (node.SelectedHallSampleMode)
			{
				case HallSampleMode.FastHall:
				case HallSampleMode.DcHallNoReversal:
					// Example: 3 samples with a blanking time of 0.5 give 3 × (2 + 0.0667) ≈ 6.2
					// seconds.
					totalBlankingTime += hallSampleCount * ((4 * blankingTime) + 0.06666666666666667);
					break;
				case HallSampleMode.DcHall:
					totalBlankingTime += hallSampleCount * ((8 * blankingTime) + 0.13333333333333333);
					break;
			}

			if (node.AdditionalHallFieldWaitTime is { } additionalHallFieldWaitTime)
			{
				totalBlankingTime += additionalHallFieldWaitTime;
			}
		}

		if (node.EnableResistivity)
		{
			var resistivitySampleCount = node.ResistivityMaxNumberOfSamples;
			if (node.ResistivityVoltageAutoRange)
			{
				resistivitySampleCount++;
			}
			totalBlankingTime += resistivitySampleCount * ((8 * blankingTime) + 0.13333333333333333);
		}

		// Full optimization adds contact check time even when contact check is disabled.
		if (node.EnableContactCheck || node.FullOptimization)
		{
			var contactCheckCount = node.ContactCheckNumberOfPoints;
			if (node.ContactCheckVoltageAutoRange)
			{
				contactCheckCount++;
			}
			totalBlankingTime += contactCheckCount * ((8 * blankingTime) + 0.13333333333333333);
		}

		// The int cast drops fractional seconds, so 6.2 becomes 6 seconds.
		return totalBlankingTime >= 0 ? new TimeSpan(0, 0, (int)totalBlankingTime) : TimeSpan.Zero;
	}
}
