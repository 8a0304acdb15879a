using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>
/// Axis-aligned box in native order, Min then Max. ReversedPoleBox, with Min above Max, is the empty
/// box: expanding anything by it changes nothing, and expanding it by a box gives that box.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct box3d_t
{
    public vec3d_t Min;
    public vec3d_t Max;

    public box3d_t(vec3d_t min, vec3d_t max)
    {
        Min = min;
        Max = max;
    }

    public box3d_t(box3d_t src) : this(src.Min, src.Max) { }

    public static box3d_t ReversedPoleBox => new(
        new vec3d_t(double.MaxValue, double.MaxValue, double.MaxValue),
        new vec3d_t(double.MinValue, double.MinValue, double.MinValue));

    /// <summary>
    /// Grows dst so that it also holds this box.
    /// </summary>
    public readonly void ExpandToBox3d(ref box3d_t dst)
    {
        dst.Min = new vec3d_t(Math.Min(dst.Min.x, Min.x), Math.Min(dst.Min.y, Min.y), Math.Min(dst.Min.z, Min.z));
        dst.Max = new vec3d_t(Math.Max(dst.Max.x, Max.x), Math.Max(dst.Max.y, Max.y), Math.Max(dst.Max.z, Max.z));
    }

    /// <summary>
    /// Adds the 12 triangles of the box's surface, two per face, each turning counter-clockwise
    /// seen from outside so that its normal points out.
    /// </summary>
    public readonly void GetTris(List<tri3d_t> dst)
    {
        // Corner i takes Max on x, y and z where bit 0, 1 and 2 of i is set.
        var c = new vec3d_t[8];
        for (var i = 0; i < 8; i++)
            c[i] = new vec3d_t((i & 1) == 0 ? Min.x : Max.x, (i & 2) == 0 ? Min.y : Max.y, (i & 4) == 0 ? Min.z : Max.z);
        ReadOnlySpan<int> quads = [0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5];
        for (var q = 0; q < quads.Length; q += 4)
        {
            dst.Add(new tri3d_t(c[quads[q]], c[quads[q + 1]], c[quads[q + 2]]));
            dst.Add(new tri3d_t(c[quads[q]], c[quads[q + 2]], c[quads[q + 3]]));
        }
    }
}
