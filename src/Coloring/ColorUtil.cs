using System;
using Hi.Geom;

namespace Hi.Coloring;

/// <summary>
/// Colour conversions. RGB and HSL components all run from 0 to 1; a hue of 1 is a full turn, so
/// hue wraps around.
/// </summary>
public static class ColorUtil
{
    public static vec3d_t HslToRgb(double hue, double saturation, double light)
    {
        var h6 = (hue - Math.Floor(hue)) * 6;
        var chroma = (1 - Math.Abs(2 * light - 1)) * saturation;
        var x = chroma * (1 - Math.Abs(h6 % 2 - 1));
        var m = light - chroma / 2;
        return h6 switch
        {
            < 1 => new vec3d_t(chroma + m, x + m, m),
            < 2 => new vec3d_t(x + m, chroma + m, m),
            < 3 => new vec3d_t(m, chroma + m, x + m),
            < 4 => new vec3d_t(m, x + m, chroma + m),
            < 5 => new vec3d_t(x + m, m, chroma + m),
            _ => new vec3d_t(chroma + m, m, x + m),
        };
    }

    /// <summary>
    /// hsl holds hue, saturation and light as x, y and z.
    /// </summary>
    public static vec3d_t HslToRgb(vec3d_t hsl) => HslToRgb(hsl.x, hsl.y, hsl.z);

    /// <summary>
    /// rgb moved by hslOffset in HSL: the hue wraps, saturation and light stop at 0 and 1.
    /// </summary>
    public static vec3d_t GetRgbByHslOffset(vec3d_t rgb, vec3d_t hslOffset)
    {
        var max = Math.Max(rgb.x, Math.Max(rgb.y, rgb.z));
        var min = Math.Min(rgb.x, Math.Min(rgb.y, rgb.z));
        var light = (max + min) / 2;
        var chroma = max - min;
        double hue = 0, saturation = 0;
        if (chroma > 0)
        {
            saturation = chroma / (1 - Math.Abs(2 * light - 1));
            hue = (max == rgb.x ? (rgb.y - rgb.z) / chroma : max == rgb.y ? (rgb.z - rgb.x) / chroma + 2 : (rgb.x - rgb.y) / chroma + 4) / 6;
        }
        return HslToRgb(hue + hslOffset.x, Math.Clamp(saturation + hslOffset.y, 0, 1), Math.Clamp(light + hslOffset.z, 0, 1));
    }
}
