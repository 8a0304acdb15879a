/*
 * Flattens vec3d_t points into consecutive x, y, z doubles and passes them to Drawing, either by
 * building a Drawing for a line strip or by calling the static Drawing.Display with a chosen stamp
 * and primitive.
 */
using Hi.Geom;
using System.Collections.Generic;

namespace Hi.Disp;

public static class Vec3dDispUtil
{
    /// <summary>
    /// Draws the points as an open line strip (<c>GL_LINE_STRIP</c>); the last point is not joined to the first.
    /// </summary>
    public static Drawing ToLineStripDrawing(this IList<vec3d_t> points)
    {
        // Uses three doubles per point, so an empty list gives an empty array.
        var buf = new double[points.Count * 3];
        var p = 0;
        foreach (var point in points)
        {
            buf[p++] = point.X;
            buf[p++] = point.Y;
            buf[p++] = point.Z;
        }

        return new Drawing(buf, Stamp.V, 3 /*GL_LINE_STRIP*/);
    }

    public static void Display(this vec3d_t src, Bind bind)
    {
        // Sends a single point with primitive 0, which is GL_POINTS in OpenGL numbering.
        Drawing.Display(bind, [src.x, src.y, src.z], Stamp.V, 0);
    }

    public static void Display(
        Bind bind,
        IList<vec3d_t> src,
        Stamp stamp,
        int glPrimitive)
    {
        var len = src.Count;
        double[] buf = new double[len * 3];
        var i = 0;
        var j = 0;

        for (; i < len; i++)
        {
            var point = src[i];
            buf[j++] = point.x;
            buf[j++] = point.y;
            buf[j++] = point.z;
        }

        Drawing.Display(bind, buf, stamp, glPrimitive);
    }
}
