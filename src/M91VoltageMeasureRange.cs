using System.ComponentModel;

using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Represents some possible measure ranges for a measurement
    /// </summary>
    [Scriptable]
    public enum M91VoltageMeasureRange
    {
        /// <summary>
        /// Ranges are listed smallest first, so the declared order matches increasing full scale
        /// and the Description text is what users see.
        /// </summary>
        [Description("1 mV")]
        _1mV,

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
