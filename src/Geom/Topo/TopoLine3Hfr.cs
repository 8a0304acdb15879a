namespace Hi.Geom.Topo;

/// <summary>
/// Directed line from P0 to P1; TopoLine3StockHfr hands out one per ordered point pair.
/// </summary>
public class TopoLine3Hfr
{
    public readonly TopoPoint3Hfr P0;
    public readonly TopoPoint3Hfr P1;

    internal TopoLine3Hfr(TopoPoint3Hfr p0, TopoPoint3Hfr p1)
    {
        P0 = p0;
        P1 = p1;
    }

    /// <summary>
    /// The triangle this line bounds; null while no triangle uses it.
    /// </summary>
    public TopoTri3Hfr Tri { get; set; }

    /// <summary>
    /// The line from P1 to P0, once BuildAdjacentLinesIfExisted found it in the stock.
    /// </summary>
    public TopoLine3Hfr ReversedLine { get; internal set; }

    public Vec3Hfr GetArrow() => P1.Position - P0.Position;
}
