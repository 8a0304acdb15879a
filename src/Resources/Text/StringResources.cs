/*
 * Internal accessors for numbered strings. Each one is a method that takes no arguments, keeps no
 * state and returns string.Empty.
 */
namespace Resources.Text;

/// <summary>
/// The library's hidden strings. Their texts are not part of this source, so each member is a
/// blank placeholder.
/// </summary>
internal static class StringResources
{
    /// <summary>
    /// The numbers in the names are not consecutive; only the numbers listed here have an accessor.
    /// </summary>
    internal static string GetString45() => string.Empty;
    internal static string GetString50() => string.Empty;
    internal static string GetString206() => string.Empty;
    internal static string GetString207() => string.Empty;
    internal static string GetString208() => string.Empty;
    internal static string GetString219() => string.Empty;
    internal static string GetString220() => string.Empty;
    internal static string GetString221() => string.Empty;
    internal static string GetString222() => string.Empty;
    internal static string GetString223() => string.Empty;
    internal static string GetString224() => string.Empty;
    internal static string GetString225() => string.Empty;
    internal static string GetString226() => string.Empty;
    internal static string GetString227() => string.Empty;
    internal static string GetString228() => string.Empty;
    internal static string GetString229() => string.Empty;
    internal static string GetString230() => string.Empty;
    internal static string GetString233() => string.Empty;
    internal static string GetString234() => string.Empty;
    internal static string GetString235() => string.Empty;
    internal static string GetString241() => string.Empty;
    internal static string GetString242() => string.Empty;
    internal static string GetString243() => string.Empty;
    internal static string GetString244() => string.Empty;
}
