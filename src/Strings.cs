namespace Hi;

/// <summary>
/// The library's hidden resource strings. Their texts are not part of this source, so each member
/// is a blank placeholder.
/// </summary>
internal static class Strings
{
    internal static string Hi_HiDisp_DispEngine___embedded____ => string.Empty;
    internal static string Hi_HiDisp_DispEngine_defaultFontFile => string.Empty;
}
