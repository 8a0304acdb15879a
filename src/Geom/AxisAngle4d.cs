namespace Hi.Geom;

/// <summary>
/// A turn of Angle radians about Axis, right-handed; the axis need not be unit length.
/// </summary>
public struct AxisAngle4d
{
    public vec3d_t Axis;
    public double Angle;

    public AxisAngle4d(vec3d_t axis, double angle)
    {
        Axis = axis;
        Angle = angle;
    }
}
