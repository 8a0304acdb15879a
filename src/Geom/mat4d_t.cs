using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Hi.Geom;

/// <summary>
/// A 4x4 matrix of doubles laid out as the native side keeps it: column-major, so the element at
/// row r and column c is at index c * 4 + r. The default value is the zero matrix.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct mat4d_t
{
    internal fixed double a[16];

    public mat4d_t(mat4d_t src)
    {
        this = src;
    }

    /// <summary>
    /// Rotation by angle radians about axis, right-handed.
    /// </summary>
    public mat4d_t(vec3d_t axis, double angle)
    {
        var u = axis.GetNormalized();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        a[0] = t * u.x * u.x + c;
        a[1] = t * u.x * u.y + s * u.z;
        a[2] = t * u.x * u.z - s * u.y;
        a[4] = t * u.x * u.y - s * u.z;
        a[5] = t * u.y * u.y + c;
        a[6] = t * u.y * u.z + s * u.x;
        a[8] = t * u.x * u.z + s * u.y;
        a[9] = t * u.y * u.z - s * u.x;
        a[10] = t * u.z * u.z + c;
        a[15] = 1;
    }

    public mat4d_t(AxisAngle4d src) : this(src.Axis, src.Angle) { }

    public static mat4d_t Identity
    {
        get
        {
            var res = new mat4d_t();
            res.a[0] = res.a[5] = res.a[10] = res.a[15] = 1;
            return res;
        }
    }

    /// <summary>
    /// Matrix product: applied to a point, r is applied first and l after it.
    /// </summary>
    public static mat4d_t operator *(mat4d_t l, mat4d_t r)
    {
        var res = new mat4d_t();
        for (var c = 0; c < 4; c++)
            for (var row = 0; row < 4; row++)
            {
                double sum = 0;
                for (var k = 0; k < 4; k++) sum += l.a[k * 4 + row] * r.a[c * 4 + k];
                res.a[c * 4 + row] = sum;
            }
        return res;
    }

    /// <summary>
    /// Row by row, so the text reads as the matrix is written.
    /// </summary>
    public override readonly string ToString()
    {
        var b = new StringBuilder();
        for (var row = 0; row < 4; row++)
            b.Append(row == 0 ? "[" : "; ").Append(a[row]).Append(' ').Append(a[4 + row]).Append(' ').Append(a[8 + row]).Append(' ').Append(a[12 + row]);
        return b.Append(']').ToString();
    }
}
