using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>
/// Three floats in native order, as the bind keeps its colour.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct vec3f_t
{
    public float x;
    public float y;
    public float z;

    public vec3f_t(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }
}
