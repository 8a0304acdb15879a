using System;
using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>
/// Three doubles x, y, z in native order. Tri3dDispUtil reinterprets double buffers as these, so
/// the layout must stay exactly the three components.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct vec3d_t
{
    public double x;
    public double y;
    public double z;

    public vec3d_t(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public vec3d_t(vec3d_t src) : this(src.x, src.y, src.z) { }

    public static vec3d_t Zero => new(0, 0, 0);

    public readonly double X => x;
    public readonly double Y => y;
    public readonly double Z => z;

    /// <summary>
    /// Index (0, 1 or 2) of the smallest component; on a tie the lower index wins.
    /// </summary>
    public readonly int MinDir => x <= y ? (x <= z ? 0 : 2) : (y <= z ? 1 : 2);

    public readonly double At(int dir) => dir switch
    {
        0 => x,
        1 => y,
        2 => z,
        _ => throw new ArgumentOutOfRangeException(nameof(dir)),
    };

    public readonly double LengthSquare => x * x + y * y + z * z;

    /// <summary>
    /// A zero vector has no direction and gives NaN components.
    /// </summary>
    public readonly vec3d_t GetNormalized()
    {
        var length = Math.Sqrt(LengthSquare);
        return new(x / length, y / length, z / length);
    }

    public readonly double Dot(vec3d_t b) => x * b.x + y * b.y + z * b.z;

    public static vec3d_t operator +(vec3d_t a, vec3d_t b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static vec3d_t operator -(vec3d_t a, vec3d_t b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

    public override readonly string ToString() => $"({x}, {y}, {z})";
}
