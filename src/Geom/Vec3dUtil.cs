/*
 * Flattens Vec3d points into an interleaved x, y, z double array and passes it to Hi.Disp.Drawing.
 * It either builds a Drawing object from a list, or displays one point or a list directly through
 * a Bind with a given stamp and primitive.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Hi.Geom;

public static class Vec3dUtil {
    extension(IList<Vec3d> points) {
        public Hi.Disp.Drawing GetLineStripDraw() {
            // Each point takes three slots, so 4 points give a 12-element array filled in order;
            // an empty list gives an empty array.
            double[] arr = new double[points.Count * 3];
            int cnt = 0;

            foreach (var point in points) {
                arr[cnt++] = point.X;
                arr[cnt++] = point.Y;
                arr[cnt++] = point.Z;
            }

            return new Hi.Disp.Drawing(arr, Hi.Disp.Stamp.V, 3);
        }
    }

    public static void Display(this Vec3d src, Hi.Disp.Bind bind) {
        Hi.Disp.Drawing.Display(bind, new double[] { src.x, src.y, src.z }, Hi.Disp.Stamp.V, 0);
    }

    public static void Display(Hi.Disp.Bind bind, IList<Vec3d> src, Hi.Disp.Stamp stamp, int glPrimitive) {
        int n = src.Count;
        double[] val = new double[n * 3];
        for (int i = 0, k = 0; i < n; i++) {
            var p = src[i];
            val[k++] = p.x;
            val[k++] = p.y;
            val[k++] = p.z;
        }

        Hi.Disp.Drawing.Display(bind, val, stamp, glPrimitive);
    }
}
