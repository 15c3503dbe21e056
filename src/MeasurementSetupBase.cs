/*
 * Base for measurement setups. Each subclass builds its own start command, and they share helpers
 * that turn plain or special values into SCPI argument text, falling back to a default when a
 * value is null.
 */
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    public abstract class MeasurementSetupBase
    {
        [DataMember]
        [Scriptable]
        public string Guid { get; private set; }
        public abstract string GenerateStartMeasurementCommand(int firmwareVersion);

        protected string FormatValueForScpi(bool formatAsVoltage, double value)
        {
            // Non-voltage values use a compact exponent form with at most four decimals: 0.000123
            // gives "1.23e-4" and 12345 gives "1.2345e4".
            if (!formatAsVoltage)
            {
                return value.ToString("#.####e-0", CultureInfo.InvariantCulture);
            }

            // The invariant culture keeps a decimal point, whatever the machine's culture; a comma
            // would split the value into two command arguments.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        protected string FormatValueForScpi(bool formatAsVoltage, SpecialDouble value, SpecialDouble defaultValue)
        {
            // A null value falls back to defaultValue, and ArgumentNullException is thrown when
            // both are null.
            var valueToFormat = value ?? defaultValue ?? throw new ArgumentNullException(nameof(defaultValue));
            // A special value without a number returns its ParameterValue text instead of a
            // formatted number.
            if (!valueToFormat.HasValue)
            {
                return valueToFormat.ParameterValue;
            }

            return FormatValueForScpi(formatAsVoltage, valueToFormat.Value);
        }

        /// <summary>
        /// Unlike the overload above, this overload and the integer one return ParameterValue as it
        /// stands, without numeric formatting.
        /// </summary>
        protected string FormatValueForScpi(SpecialDouble value, SpecialDouble defaultValue)
        {
            if (value != null)
            {
                return value.ParameterValue;
            }

            ArgumentNullException.ThrowIfNull(defaultValue, nameof(defaultValue));

            return defaultValue.ParameterValue;
        }

        protected string FormatValueForScpi(SpecialInteger value, SpecialInteger defaultValue)
        {
            if (value != null)
            {
                return value.ParameterValue;
            }

            ArgumentNullException.ThrowIfNull(defaultValue, nameof(defaultValue));

            return defaultValue.ParameterValue;
        }
    }
}
