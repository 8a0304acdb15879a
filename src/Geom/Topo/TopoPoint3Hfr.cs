using System.Collections.Generic;

namespace Hi.Geom.Topo;

/// <summary>
/// One exact mesh point. TopoPoint3StockHfr hands out one per position, and every triangle with a
/// corner here adds itself to Tris.
/// </summary>
public class TopoPoint3Hfr
{
    public readonly Vec3Hfr Position;
    public readonly List<TopoTri3Hfr> Tris = new();

    internal TopoPoint3Hfr(Vec3Hfr position)
    {
        Position = position;
    }
}
