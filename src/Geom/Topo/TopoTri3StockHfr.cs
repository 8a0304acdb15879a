/*
 * Holds the set of live triangles. Adding to and removing from the set happens under a lock, while
 * the links a triangle makes to its points and lines are set and cleared outside that lock.
 */
using System.Collections.Generic;
using Hi.Geom;
using System.Runtime.CompilerServices;
using Hi;
using Hi.Geom.Topo;

namespace Hi.Geom.Topo;

public class TopoTri3StockHfr
{

    private readonly HashSet<TopoTri3Hfr> tris;
    public IReadOnlyCollection<TopoTri3Hfr> Tris => tris;
    public int Count => tris.Count;
    public TopoTri3StockHfr(int capacity)
    {
        tris = new HashSet<TopoTri3Hfr>(capacity);
    }
    private readonly object trisLock = new();
    public TopoTri3Hfr Gen(TopoLine3Hfr tl0, TopoLine3Hfr tl1, TopoLine3Hfr tl2)
    {
        var res = new TopoTri3Hfr(tl0, tl1, tl2);
        lock (trisLock) tris.Add(res);
        return res;
    }
    public TopoTri3Hfr Gen(TopoPoint3Hfr tp0, TopoPoint3Hfr tp1, TopoPoint3Hfr tp2, TopoLine3StockHfr lineStock)
    {
        var tl0 = lineStock.Call(tp0, tp1);
        var tl1 = lineStock.Call(tp1, tp2);
        var tl2 = lineStock.Call(tp2, tp0);
        return Gen(tl0, tl1, tl2);
    }
    public void Del(TopoTri3Hfr src)
    {
        // The lines stay in their stock with Tri cleared, so IsSeamless reports the resulting gap.
        for (var i = 0; i < 3; i++)
        {
            src.Ps[i].Tris.Remove(src);
            src.Lines[i].Tri = null;
        }
        lock (trisLock) tris.Remove(src);
    }
}
