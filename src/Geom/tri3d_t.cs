using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>
/// Triangle of three corners in native order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct tri3d_t
{
    public vec3d_t p0;
    public vec3d_t p1;
    public vec3d_t p2;

    public tri3d_t(vec3d_t p0, vec3d_t p1, vec3d_t p2)
    {
        this.p0 = p0;
        this.p1 = p1;
        this.p2 = p2;
    }

    /// <summary>
    /// Unit normal by the right-hand rule over p0, p1, p2; NaN for a degenerate triangle.
    /// </summary>
    public readonly vec3d_t GetNormal()
    {
        var a = p1 - p0;
        var b = p2 - p0;
        return new vec3d_t(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x).GetNormalized();
    }
}
