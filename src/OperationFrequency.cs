using System.ComponentModel;

namespace PrisaDex
{
    /// <summary>
    /// Two operation frequencies, each labelled by its Description attribute.
    /// </summary>
    public enum OperationFrequency
    {
        [Description("50 Hz")]
        Hz50,
        [Description("60 Hz")]
        Hz60
    }
}
