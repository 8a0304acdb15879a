using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Hi.Geom;

namespace Hi.Disp;

public static class Tri3dDispUtil
{
    /// <summary>
    /// Reinterprets n doubles starting at p as n/3 vectors, e.g. p=18, n=18 gives six vectors over
    /// a[18..35].
    /// </summary>
    internal static Span<vec3d_t> GetSpan(double[] a, int p, int n)
    {
        return MemoryMarshal.Cast<double, vec3d_t>(a.AsSpan(p, n));
    }

    /// <summary>
    /// Writes three normal/position pairs, 18 doubles, at p and advances p past them; dst must have
    /// room.
    /// </summary>
    public static int ToFaceBuf(this tri3d_t src, double[] dst, ref int p)
    {
        var Break = GetSpan(dst, p, 6 * 3);
        var normal = src.GetNormal();
        Break[0] = normal;
        Break[1] = src.p0;
        Break[2] = normal;
        Break[3] = src.p1;
        Break[4] = normal;
        Break[5] = src.p2;
        p += 6 * 3;
        return 6 * 3;
    }

    /// <summary>
    /// Buffer holds 18 doubles per triangle in normal-then-vertex order, matching Stamp.NV; an
    /// empty sequence yields an empty buffer.
    /// </summary>
    public static Drawing GetFaceDrawing(this IEnumerable<tri3d_t> tris)
    {
        // The sequence is enumerated twice, so it must give the same triangles both times.
        var i = tris.Count();
        double[] a = new double[6 * 3 * i];
        var j = 0;
        foreach (var k in tris)
            k.ToFaceBuf(a, ref j);
        return new Drawing(a, Stamp.NV, 4 /*GL_TRIANGLES*/);
    }

    /// <summary>
    /// Three edges as separate segments for GL_LINES, so each corner appears twice: 18 doubles per
    /// triangle.
    /// </summary>
    public static int ToLineBuf(this tri3d_t src, double[] dst, ref int p)
    {
        var Break = GetSpan(dst, p, 6 * 3);
        Break[0] = src.p0;
        Break[1] = src.p1;
        Break[2] = src.p1;
        Break[3] = src.p2;
        Break[4] = src.p2;
        Break[5] = src.p0;
        p += 6 * 3;
        return 6 * 3;
    }

    /// <summary>
    /// draw edges
    /// </summary>
    public static Drawing ToLineDrawing(this IEnumerable<tri3d_t> tris)
    {
        var i = tris.Count();
        double[] a = new double[6 * 3 * i];
        var j = 0;
        foreach (var k in tris)
            k.ToLineBuf(a, ref j);
        return new Drawing(a, Stamp.V, 1 /*GL_LINES*/);
    }


    /// <summary>
    /// Each edge endpoint carries the face normal so the outline can be lit; 36 doubles per
    /// triangle.
    /// </summary>
    public static int ToSparkleLineBuf(this tri3d_t src, double[] dst, ref int p)
    {
        var Break = GetSpan(dst, p, 12 * 3);
        var normal = src.GetNormal();
        Break[0] = normal;
        Break[1] = src.p0;
        Break[2] = normal;
        Break[3] = src.p1;
        Break[4] = normal;
        Break[5] = src.p1;
        Break[6] = normal;
        Break[7] = src.p2;
        Break[8] = normal;
        Break[9] = src.p2;
        Break[10] = normal;
        Break[11] = src.p0;
        p += 12 * 3;
        return 12 * 3;
    }

    /// <summary>
    /// Two triangles need 72 doubles.
    /// </summary>
    public static Drawing ToSparkleLineDrawing(this IEnumerable<tri3d_t> tris)
    {
        var i = tris.Count();
        double[] a = new double[12 * 3 * i];
        var j = 0;
        foreach (var k in tris)
            k.ToSparkleLineBuf(a, ref j);
        return new Drawing(a, Stamp.NV, 1 /*GL_LINES*/);
    }

    public static void Display(this tri3d_t src, Bind bind)
    {
        (new tri3d_t[] { src }).GetFaceDrawing().Display(bind);
    }

    public static Drawing ToLineDrawing(this tri3d_t src)
    {
        return new tri3d_t[] { src }.ToLineDrawing();
    }

    public static Drawing ToFaceDrawing(this tri3d_t src)
    {
        return new tri3d_t[] { src }.GetFaceDrawing();
    }

    public static Drawing ToDrawing(this tri3d_t src)
    {
        return src.ToFaceDrawing();
    }
}
