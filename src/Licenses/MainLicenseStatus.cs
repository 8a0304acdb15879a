using System.Runtime.CompilerServices;

namespace Hi.Licenses;

/// <summary>
/// Pure status precedence for the launch door: lease-backed
/// acceptance must not be overridden by the legacy <c>HiApi</c>
/// feature miss.
/// </summary>
public static class MainLicenseStatus
{
    public const int FeatureNotFound = 31;

    /// <summary>
    /// Chooses the decisive main-license status. A substitute acceptance
    /// wins over an absent legacy <c>HiApi</c> row. Otherwise the original
    /// <c>HiApi</c> answer is reported unchanged.
    /// </summary>
    public static int? Decisive(int? hiApiStatus, int? substituteStatus)
    {
        // Both null and 31 count as the legacy HiApi row being absent.
        bool hiApiAbsent = hiApiStatus is null or FeatureNotFound;
        bool substituteAccepted =
            substituteStatus is { } status and not 0 and not FeatureNotFound;
        return hiApiAbsent && substituteAccepted ?
            substituteStatus : hiApiStatus;
    }
}
