/*
 * Builds a connected triangle mesh from corners given as exact fractions. Points come from
 * TpStock, directed lines from TlStock and triangles from TtStock, and each triangle links its
 * three points and lines. Double input is first snapped to a fraction grid, so corners that meet
 * on the grid share one point object. IsSeamless checks that every directed line has a reversed
 * twin owned by a triangle. ToTris and ToStl convert back to doubles, and a lazily built flat
 * displayee draws the mesh until the drawing cache is cleared or the mesh is disposed.
 */
using Hi;
using Hi.Disp;
using Hi.Geom;
using Hi.Geom.Topo;
using Resources.Text;
using System;
using System.Collections.Generic;
using System.Linq;
#pragma warning disable CA2211, CS8632

namespace Hi.Geom.Topo;

public partial class TopoStl3Hfr : IDisplayee, IExpandToBox3d, IDisposable
{
    public readonly TopoPoint3StockHfr TpStock;
    public readonly TopoLine3StockHfr TlStock;
    public readonly TopoTri3StockHfr TtStock;
    /// <summary>
    /// Capacities are only starting sizes: three directed lines per triangle, and twice the
    /// triangle count for points.
    /// </summary>
    public TopoStl3Hfr(int trisCap)
    {
        TpStock = new TopoPoint3StockHfr(trisCap * 2);
        TlStock = new TopoLine3StockHfr(trisCap * 3);
        TtStock = new TopoTri3StockHfr(trisCap);
    }
    public TopoStl3Hfr(IReadOnlyList<Vec3Hfr[]> tris) : this(tris.Count)
    {
        for (var tp = 0; tp < tris.Count; tp++)
        {
            var tlHfrs = tris[tp];
            var tps = new TopoPoint3Hfr[3];
            for (var i = 0; i < 3; i++) tps[i] = TpStock.Call(tlHfrs[i]);
            // A triangle with two corners that resolve to the same point object has collapsed on
            // the grid and is dropped, so Count can end up below tris.Count.
            if (ReferenceEquals(tps[0], tps[1]) || ReferenceEquals(tps[0], tps[2]) || ReferenceEquals(tps[1], tps[2])) continue;
            var tl0 = TlStock.Call(tps[0], tps[1]);
            var tl1 = TlStock.Call(tps[1], tps[2]);
            var tl2 = TlStock.Call(tps[2], tps[0]);
            // The cross is computed from the lines just made and stored on the triangle, so the
            // first GetCross call does not have to compute it.
            var cross = TopoTri3Hfr.GetCrossByTls(tl0, tl2).Evaluate();
            TtStock.Gen(tl0, tl1, tl2).CachedCross = cross;
        }
        TlStock.BuildAdjacentLinesIfExisted();
    }
    public TopoStl3Hfr(Stl stl, decimal fractionResolution)
        : this(stl.Tris, fractionResolution) { }
    /// <summary>
    /// Each corner is snapped to the fractionResolution grid, so corners that meet on the grid
    /// become one point.
    /// </summary>
    public TopoStl3Hfr(IReadOnlyList<Triangle3Double> tris, decimal fractionResolution)
        : this(tris.Select(t => new[] { new Vec3Hfr(t.P0, fractionResolution), new Vec3Hfr(t.P1, fractionResolution), new Vec3Hfr(t.P2, fractionResolution) }).ToArray()) { }
    public int Count => TtStock.Count;
    public bool IsSeamless()
    {
        foreach (var tl in TlStock.Lines)
            if (tl.ReversedLine == null || tl.ReversedLine.Tri == null)
                return false;
        return true;
    }
    /// <summary>
    /// Unlike the overload without a list, this one keeps going after the first defect and appends
    /// every offender. It adds the line itself when it has no reversed line, or the reversed line
    /// when that one has no triangle.
    /// </summary>
    public bool IsSeamless(List<TopoLine3Hfr> dstDefectLines)
    {
        var res = true;
        foreach (var tl in TlStock.Lines)
        {
            if (tl.ReversedLine == null)
            {
                dstDefectLines.Add(tl);
                res = false;
            }
            else if (tl.ReversedLine.Tri == null)
            {
                dstDefectLines.Add(tl.ReversedLine);
                res = false;
            }
        }
        return res;
    }
    public List<Triangle3Double> ToTris()
    {
        var res = new List<Triangle3Double>(TtStock.Count);
        foreach (var tt in TtStock.Tris) res.Add(tt.ToTri3d());
        return res;
    }
    public Stl ToStl()
    {
        var res = new Stl(TtStock.Count);
        foreach (var tt in TtStock.Tris) res.Tris.Add(tt.ToTri3d());
        return res;
    }

    #region Drawings
    private TopoStl3HfrFlatDisplayee? flatDisplayee;
    public TopoStl3HfrFlatDisplayee FlatDisplayee//緩進化描画データ
    {
        get
        {
            // The lock makes concurrent first reads share a single displayee instead of each
            // creating its own.
            lock (flatDisplayeeLock)
                return flatDisplayee ??= new TopoStl3HfrFlatDisplayee(this);
        }
    }
    private object flatDisplayeeLock = new();
    public void ClearDrawingsCache()
    {
        flatDisplayee?.Dispose(); flatDisplayee = null;
    }
    public void Display(Hi.Disp.Bind bind) { FlatDisplayee.Display(bind); }
    public void ExpandToBox3d(ref box3d_t dst) { TpStock.ExpandToBox3d(ref dst); }
    #endregion
    public override string ToString()
    {
        return $"{StringResources.GetString233()}{TtStock.Count}{StringResources.GetString234()}{TpStock.Count}{StringResources.GetString235()}{TlStock.Count}{StringResources.GetString206()}";
    }
    #region Die
    private bool disposed;
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing) { ClearDrawingsCache(); }
            disposed = true;
        }
    }
    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    #endregion
}
