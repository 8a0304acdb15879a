/*
 * Draws a TopoStl3Hfr with smooth shading. Each triangle corner gets the averaged normal of the
 * neighbouring triangles that lie within the RoundCos angle of that face. Only edges whose two
 * faces differ by more than that angle, or that lack a face on one side, are drawn as black lines.
 * Per-line cosines and per-triangle corner normals are memoised in dictionaries, which the
 * drawings fill on their first build. Changing RoundCos or calling ClearCache drops the drawings
 * and both dictionaries, so the next Display rebuilds everything with the current threshold.
 */
using Hi;
using Hi.Disp;
using Hi.Disp.Treat;
using Hi.Geom;
using Hi.Geom.Topo;
using Hi.Parallels;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
#pragma warning disable CA2211, CS8632

namespace Hi.Geom.Topo;

public class TopoStl3HfrSmoothDisplayee : IDisplayee, IExpandToBox3d, IDisposable
{
    /// <summary>
    /// Corners blend neighbour normals whose cosine with the face exceeds 0.8, an angle under about
    /// 36.9 degrees. Edges compare against the square, 0.64, which keeps the sign of the cosine.
    /// </summary>
    public const double DefaultRoundCos = 0.8;
    public const double DefaultRoundCosSquare = DefaultRoundCos * DefaultRoundCos;
    private double roundCos = DefaultRoundCos;
    private double roundCosSquare = DefaultRoundCosSquare;
    public TopoStl3HfrSmoothDisplayee(TopoStl3Hfr source, double roundCos = DefaultRoundCos)
    {
        Source = source;
        this.roundCos = roundCos;
        // Multiplying by the absolute value keeps the sign, so a negative threshold such as -0.5
        // gives -0.25. It still compares correctly with the signed squares from GetLineCosSquare.
        roundCosSquare = roundCos * Math.Abs(roundCos);
    }
    public TopoStl3Hfr Source { get; }
    public double RoundCos
    {
        get { return roundCos; }
        set
        {
            roundCos = value;
            roundCosSquare = value * Math.Abs(value);
            // Without clearing, the drawings and cached cosines built under the old threshold
            // would keep being shown.
            ClearCache();
        }
    }
    #region Cache
    private Dictionary<TopoLine3Hfr, double>? lineCosSquareCache;
    /// <summary>
    /// Squared cosine between the two faces at an edge, (a·b)|a·b| / (|a|²|b|²), which needs no square
    /// root. Normals (0,0,1) and (0,1,1) give 1 / 2 = 0.5, below 0.64, so that edge is drawn.
    /// The value keeps the sign of a·b, so opposite normals give -1 and a fold back is drawn.
    /// </summary>
    private double GetLineCosSquare(TopoLine3Hfr c)
    {
        if (lineCosSquareCache == null) lineCosSquareCache = new Dictionary<TopoLine3Hfr, double>(Source.TlStock.Count);
        if (lineCosSquareCache.TryGetValue(c, out var r)) return r;
        // NaN marks an edge with no reversed line, or one where either side has no triangle.
        // IsSmoothLine treats NaN as sharp, so such edges are always drawn.
        if (c.ReversedLine == null || c.ReversedLine.Tri == null || c.Tri == null) r = double.NaN; //意味着:有缝
        else
        {
            var a = c.Tri.GetNormal();
            var b = c.ReversedLine.Tri.GetNormal();
            var economicDividend = a.Dot(b);
            var economicDivisor = a.Dot(a) * b.Dot(b);
            // A zero divisor means a zero-length face normal, and that case yields NaN as well.
            r = economicDivisor > 0 ? economicDividend * Math.Abs(economicDividend) / economicDivisor : double.NaN;
        }
        lineCosSquareCache[c] = r;
        // The value is symmetric in a and b, so it is stored for both directions and the twin line
        // is never computed separately.
        if (c.ReversedLine != null) lineCosSquareCache[c.ReversedLine] = r;
        return r;
    }
    private bool IsSmoothLine(TopoLine3Hfr c)
    {
        var cos = GetLineCosSquare(c);
        return !double.IsNaN(cos) && cos > roundCosSquare;
    }
    private Dictionary<TopoTri3Hfr, vec3d_t[]>? vertexNormalCache;
    private vec3d_t[] GetVertexNormals(TopoTri3Hfr c)
    {
        if (vertexNormalCache == null) vertexNormalCache = new Dictionary<TopoTri3Hfr, vec3d_t[]>(Source.TtStock.Count);
        if (vertexNormalCache.TryGetValue(c, out var r)) return r;
        r = new vec3d_t[3];
        var faceVec = c.GetNormal();
        for (var i = 0; i < 3; i++)
        {
            var p = c.Ps[i];
            double x = 0, y = 0, z = 0;
            var count = 0;
            foreach (var f in p.Tris)
            {
                var vec = f.GetNormal();
                // GetNormal is normalised, so the dot is the cosine, and the triangle's own normal
                // gives 1. The negated comparison also skips any NaN dot.
                if (!(vec.Dot(faceVec) > roundCos)) continue;
                x += vec.x; y += vec.y; z += vec.z; count++;
            }
            if (count > 0)
            {
                x /= count;
                y /= count;
                z /= count;
            }
            r[i] = new vec3d_t(x, y, z).GetNormalized();
        }
        vertexNormalCache[c] = r;
        return r;
    }
    #endregion
    #region Drawings
    private Drawing? faceDrawing;
    private Drawing? outlineDrawing;

    private object faceDrawingLock = new();
    private object outlineDrawingLock = new();
    private Drawing? GetFaceDrawing() { using (LockUtil.Lock(faceDrawingLock)) return faceDrawing ??= GenFaceDrawing(); }
    private Drawing? GetOutlineDrawing() { using (LockUtil.Lock(outlineDrawingLock)) return outlineDrawing ??= GenOutlineDrawing(); }
    private Drawing? GenFaceDrawing()
    {
        var count = Source.TtStock.Count;
        if (count == 0) return null;
        var buffer = new double[count * 3 * 6];
        var span = Tri3dDispUtil.GetSpan(buffer, 0, buffer.Length);
        var i = 0;
        foreach (var tri in Source.TtStock.Tris)
        {
            var vertexNormals = GetVertexNormals(tri);
            for (var k = 0; k < 3; k++)
            {
                span[i++] = vertexNormals[k];
                span[i++] = tri.Ps[k].Position.ToVec3d();
            }
        }
        return new Drawing(buffer, Stamp.NV, 4);
    }
    private Drawing? GenOutlineDrawing()
    {
        var count = Source.TlStock.Count;
        if (count == 0) return null;
        // Unlike the flat displayee there is no de-duplication. Both directed lines of a sharp
        // edge share one cached value, so such an edge is emitted once per direction.
        var vs = new List<double>(count * 3);
        foreach (var line in Source.TlStock.Lines)
        {
            if (IsSmoothLine(line)) continue;
            var p0 = line.P0.Position.ToVec3d();
            var p1 = line.P1.Position.ToVec3d();
            vs.Add(p0.x); vs.Add(p0.y); vs.Add(p0.z);
            vs.Add(p1.x); vs.Add(p1.y); vs.Add(p1.z);
        }
        if (vs.Count <= 0) return null;
        return new Drawing(vs.ToArray(), Stamp.V, 1);
    }
    public void Display(Bind bind)
    {
        // Only the colour is swapped here; the line width stays whatever the bind already has.
        using (new RgbSwap(bind, new(0, 0, 0)))
        {
            GetOutlineDrawing()?.Display(bind);
        }
        GetFaceDrawing()?.Display(bind);
    }
    public void ExpandToBox3d(ref box3d_t dst) { Source.ExpandToBox3d(ref dst); }
    public void ClearCache()
    {
        faceDrawing?.Dispose(); faceDrawing = null;
        outlineDrawing?.Dispose(); outlineDrawing = null;
        // The normals cached inside each TopoTri3Hfr are not reset here; only this displayee's own
        // lookups are dropped.
        lineCosSquareCache = null;
        vertexNormalCache = null;
    }
    #endregion
    #region Die
    private bool disposed;
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing) { ClearCache(); }
            disposed = true;
        }
    }
    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    #endregion
}
