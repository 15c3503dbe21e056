using System.ComponentModel;

using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Represents the sample type.
    /// </summary>
    [Scriptable]
    public enum SampleType
    {
        /// <summary>
        /// The Van der Pauw (VDP) sample type.
        /// </summary>
        [Scriptable]
        [Description("Van der Pauw sample")]
        VanDerPauw,

        /// <summary>
        /// The Hall Bar sample type.
        /// </summary>
        [Scriptable]
        [Description("Hall Bar sample")]
        HallBar
    }
}
