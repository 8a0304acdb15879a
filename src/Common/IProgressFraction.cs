/*
 * Defines a read-only contract for reporting a progress message, a numerator/denominator fraction
 * and detail text.
 */
namespace Hi.Common
{
    public interface IProgressFraction
    {
        string GetMsg();
        int GetDenominator();
        int GetNumerator();
        string GetDetail();
    }
}
