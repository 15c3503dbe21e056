/*
 * Maps the display labels of the voltage and current ranges to their values in volts and amps.
 */
namespace PrisaDex;

using System.Collections.Generic;

public static class M91DesignResources
{
    /// <summary>
    /// Expression-bodied, so each read builds a new dictionary and a caller's changes never reach
    /// other readers.
    /// </summary>
    public static Dictionary<string, double> VoltageRangeChoices => new Dictionary<string, double>()
    {
        {"10 V", 10 },
        {"1 V", 1 },
        {"100 mV", 0.1 },
        {"10 mV", 0.01 },
        {"1 mV", 0.001 },
    };
    public static Dictionary<string, double> CurrentRangeChoices => new Dictionary<string, double>()
    {
        {"100 mA", 0.1 },
        {"10 mA", 0.01 },
        {"10 µA", 0.00001 },
        {"10 nA", 0.00000001 },
    };

}
