/*
 * Keeps one TopoPoint3Hfr per exact Vec3Hfr position. Call looks the position up and makes the
 * point on first use, and ExpandToBox3d grows a box by every stored point.
 */
using System.Collections.Generic;

namespace Hi.Geom.Topo;

public class TopoPoint3StockHfr
{
    private readonly Dictionary<Vec3Hfr, TopoPoint3Hfr> points;
    private readonly object pointsLock = new();

    public TopoPoint3StockHfr(int capacity)
    {
        points = new Dictionary<Vec3Hfr, TopoPoint3Hfr>(capacity);
    }

    public int Count => points.Count;

    /// <summary>
    /// The stock's point at the exact position, made on the first call for it.
    /// </summary>
    public TopoPoint3Hfr Call(Vec3Hfr position)
    {
        lock (pointsLock)
        {
            // Lookup and insert share one lock, so two threads asking for the same position get
            // the same point.
            if (!points.TryGetValue(position, out var res)) points[position] = res = new TopoPoint3Hfr(position);
            return res;
        }
    }

    public void ExpandToBox3d(ref box3d_t dst)
    {
        foreach (var point in points.Values)
        {
            var p = point.Position.ToVec3d();
            // Each point becomes a zero-size box, and an empty stock leaves dst as it was.
            new box3d_t(p, p).ExpandToBox3d(ref dst);
        }
    }
}
