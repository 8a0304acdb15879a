using System;

namespace Hi.Geom;

/// <summary>
/// A 2D point or offset in doubles, such as a position on the panel.
/// </summary>
public struct vec2d_t
{
    public double x;
    public double y;

    public vec2d_t(double x, double y)
    {
        this.x = x;
        this.y = y;
    }

    public vec2d_t(Vec2i src) : this(src.x, src.y) { }

    public readonly double X => x;
    public readonly double Y => y;
    public readonly double Length => Math.Sqrt(x * x + y * y);

    public static vec2d_t operator -(vec2d_t a, vec2d_t b) => new(a.x - b.x, a.y - b.y);
}
