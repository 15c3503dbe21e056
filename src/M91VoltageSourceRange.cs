using System.ComponentModel;

using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Represents some possible source ranges for a measurement
    /// </summary>
    [Scriptable]
    public enum M91VoltageSourceRange
    {
        /// <summary>
        /// The source ranges start at 10 mV; there is no 1 mV entry here, unlike the measure
        /// ranges.
        /// </summary>
        [Description("10 mV")]
        _10mV,

        [Description("100 mV")]
        _100mV,

        [Description("1 V")]
        _1V,

        [Description("10 V")]
        _10V,
    }
}
