using System.Runtime.InteropServices;

namespace Hi.Licenses;

/// <summary>
/// The C# face of the native locker's feature login.
/// </summary>
public static class License
{
    /// <summary>
    /// True only when the native locker holds a licence that grants the feature.
    /// </summary>
    public static bool IsLoggedIn(AuthFeature feature) => is_logged_in((int)feature) != 0;

    [DllImport("core.dll", EntryPoint = "locker__is_logged_in")] static extern int is_logged_in(int feature);
}
