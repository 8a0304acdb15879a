namespace Hi.Geom;

/// <summary>
/// A 2D point or offset in whole pixels.
/// </summary>
public struct Vec2i
{
    public int x;
    public int y;

    public Vec2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static Vec2i operator -(Vec2i a, Vec2i b) => new(a.x - b.x, a.y - b.y);
}
