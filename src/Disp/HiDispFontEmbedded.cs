namespace Hi.Disp;

/// <summary>
/// The default font, embedded in this assembly as the resource Font/WCL06.ttf.
/// </summary>
internal static class HiDispFontEmbedded
{
    internal static byte[] GetBytes()
    {
        using var stream = typeof(HiDispFontEmbedded).Assembly.GetManifestResourceStream("Font/WCL06.ttf");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
}
