/*
 * Converts AC field excitation frequencies between plain hertz values and the
 * AcFieldExcitationFrequency enum, in both directions. Only 0.05 Hz and 0.1 Hz are mapped, and any
 * other input throws ArgumentOutOfRangeException either way.
 */
using System;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    public static class AcFieldExcitationFrequencyExtension
    {
        /// <summary>
        /// Convert double to AcFieldExcitationFrequency.
        /// </summary>
        /// <returns>Returns AcFieldExcitationFrequency enum.</returns>
        public static AcFieldExcitationFrequency FromDouble(double frequencyInHz)
        {
            // Matching goes through MathHelper.AreEqual instead of ==, so the tolerance applied
            // there decides which inputs count as 0.05 or 0.1.
            if (MathHelper.AreEqual(frequencyInHz, 0.05))
            {
                return AcFieldExcitationFrequency._50mHz;
            }

            if (MathHelper.AreEqual(frequencyInHz, 0.1))
            {
                return AcFieldExcitationFrequency._100mHz;
            }

            throw new ArgumentOutOfRangeException(nameof(frequencyInHz), frequencyInHz, "Value is out of range.");
        }

        /// <summary>
        /// This is the inverse of FromDouble: _100mHz gives 0.1, and FromDouble(0.1) gives _100mHz
        /// back.
        /// </summary>
        public static double ToDouble(this AcFieldExcitationFrequency frequency)
        {
            switch (frequency)
            {
                case AcFieldExcitationFrequency._50mHz:
                    return 0.05;

                case AcFieldExcitationFrequency._100mHz:
                    return 0.1;

                default:
                    throw new ArgumentOutOfRangeException(nameof(frequency), frequency, "Value is out of range.");
            }
        }
    }
}
