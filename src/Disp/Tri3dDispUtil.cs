/*
 * Packs triangles into flat double arrays and wraps them as Drawing objects for filled faces,
 * plain edges, or edges that carry the face normal. Each *Buf method writes one triangle at offset
 * p, advances p and returns the count it wrote; each *Drawing method sizes its array from the
 * triangle count and picks the stamp and primitive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Hi.Geom;

namespace Hi.Disp;

public static class Tri3dDispUtil
{
    /// <summary>
    /// Reads the n doubles starting at index p as vec3d_t values; the callers' 6 * 3 doubles give
    /// the six vectors they write.
    /// </summary>
    internal static Span<vec3d_t> GetSpan(double[] a, int p, int n)
    {
        return MemoryMarshal.Cast<double, vec3d_t>(a.AsSpan(p, n));
    }

    public static int ToFaceBuf(this tri3d_t src, double[] dst, ref int p)
    {
        var span = GetSpan(dst, p, 6 * 3);
        var normal = src.GetNormal();
        // Writes the normal, then the vertex, for each corner, matching Stamp.NV; all three
        // corners share one normal, giving 18 doubles per triangle.
        span[0] = normal;
        span[1] = src.p0;
        span[2] = normal;
        span[3] = src.p1;
        span[4] = normal;
        span[5] = src.p2;
        p += 6 * 3;
        return 6 * 3;
    }

    public static Drawing GetFaceDrawing(this IEnumerable<tri3d_t> tris)
    {
        // The source is enumerated twice, once to count and once to fill; at 18 doubles per
        // triangle, two triangles need 36.
        var count = tris.Count();
        double[] buf = new double[6 * 3 * count];
        var p = 0;
        foreach (var tri in tris)
            tri.ToFaceBuf(buf, ref p);
        return new Drawing(buf, Stamp.NV, 4 /*GL_TRIANGLES*/);
    }

    public static int ToLineBuf(this tri3d_t src, double[] dst, ref int p)
    {
        var span = GetSpan(dst, p, 6 * 3);
        // Writes the three edges as vertex pairs p0-p1, p1-p2 and p2-p0, so GL_LINES draws the
        // closed outline, with no normals.
        span[0] = src.p0;
        span[1] = src.p1;
        span[2] = src.p1;
        span[3] = src.p2;
        span[4] = src.p2;
        span[5] = src.p0;
        p += 6 * 3;
        return 6 * 3;
    }

    /// <summary>
    /// draw edges
    /// </summary>
    public static Drawing ToLineDrawing(this IEnumerable<tri3d_t> tris)
    {
        var count = tris.Count();
        double[] buf = new double[6 * 3 * count];
        var p = 0;
        foreach (var tri in tris)
            tri.ToLineBuf(buf, ref p);
        return new Drawing(buf, Stamp.V, 1 /*GL_LINES*/);
    }


    public static int ToSparkleLineBuf(this tri3d_t src, double[] dst, ref int p)
    {
        var span = GetSpan(dst, p, 12 * 3);
        var normal = src.GetNormal();
        // Writes the same three edges as ToLineBuf, but puts the face normal before each of the
        // six endpoints, which doubles the size to 36 doubles.
        span[0] = normal;
        span[1] = src.p0;
        span[2] = normal;
        span[3] = src.p1;
        span[4] = normal;
        span[5] = src.p1;
        span[6] = normal;
        span[7] = src.p2;
        span[8] = normal;
        span[9] = src.p2;
        span[10] = normal;
        span[11] = src.p0;
        p += 12 * 3;
        return 12 * 3;
    }

    public static Drawing ToSparkleLineDrawing(this IEnumerable<tri3d_t> tris)
    {
        var count = tris.Count();
        double[] buf = new double[12 * 3 * count];
        var p = 0;
        foreach (var tri in tris)
            tri.ToSparkleLineBuf(buf, ref p);
        return new Drawing(buf, Stamp.NV, 1 /*GL_LINES*/);
    }

    /// <summary>
    /// Builds a new one-triangle face drawing on every call and displays it at once.
    /// </summary>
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
