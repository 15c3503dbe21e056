/*
 * Holds one resistivity result: a validity flag, an identifier string, two actual time values and
 * per-contact data, all fixed at construction.
 */
using System.Collections.Generic;

namespace PrisaDex
{
    public class ResistivityResult
    {
        /// <summary>
        /// Every argument is optional, so new ResistivityResult() is invalid, with an empty Guid,
        /// zero times and a null list. The list is stored as passed.
        /// </summary>
        public ResistivityResult(bool valid = false,
            string guid = "",
            double actualBlankingTimeInSeconds = 0.0,
            double actualSamplingTimeInSeconds = 0.0,
            List<ResistivityContactData> contactConfigurationMeasurements = null)
        {
            Valid = valid;
            Guid = guid;
            ActualBlankingTimeInSeconds = actualBlankingTimeInSeconds;
            ActualSamplingTimeInSeconds = actualSamplingTimeInSeconds;
            ContactConfigurationMeasurements = contactConfigurationMeasurements;
        }

        public bool Valid { get; }

        public string Guid { get; }

        public double ActualBlankingTimeInSeconds { get; }

        public double ActualSamplingTimeInSeconds { get; }

        public List<ResistivityContactData> ContactConfigurationMeasurements { get; }
    }
}
