/*
 * Maps an excitation type to its SCPI parameter token; any value other than Voltage yields the
 * current token.
 */
namespace PrisaDex
{
    public static class ExcitationTypeExtension
    {
        public static string GetParameter(this ExcitationType type)
        {
            switch (type)
            {
                case ExcitationType.Voltage:
                    return "VOLTage";

                case ExcitationType.Current:
                default:
                    return "CURRent";
            }
        }
    }
}
