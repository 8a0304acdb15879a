/*
 * Draws a TopoStl3Hfr with flat shading: every corner of a triangle carries that triangle's
 * normal, and each mesh edge is drawn once as a black line. The face drawing and the outline
 * drawing are each built on first display under their own lock, from whatever Source holds at that
 * moment. Both are kept until ClearCache or Dispose, so later edits to the mesh do not appear
 * until the cache is cleared.
 */
using Hi;
using Hi.Disp;
using Hi.Disp.Treat;
using Hi.Geom;
using Hi.Parallels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
#pragma warning disable CA2211, CS8632

namespace Hi.Geom.Topo;

public class TopoStl3HfrFlatDisplayee : IDisplayee, IExpandToBox3d, IDisposable
{
    public TopoStl3HfrFlatDisplayee(TopoStl3Hfr source)
    {
        Source = source;
    }
    public TopoStl3Hfr Source { get; }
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
        // Each triangle takes three corners of six doubles, a normal followed by a position, so
        // two triangles fill 36 doubles.
        var buffer = new double[count * 3 * 6];
        var span = Tri3dDispUtil.GetSpan(buffer, 0, buffer.Length);
        var i = 0;
        foreach (var tri in Source.TtStock.Tris)
        {
            var faceVec = tri.GetNormal();
            for (var k = 0; k < 3; k++)
            {
                span[i++] = faceVec;
                span[i++] = tri.Ps[k].Position.ToVec3d();
            }
        }
        return new Drawing(buffer, Stamp.NV, 4);
    }
    private Drawing? GenOutlineDrawing()
    {
        var count = Source.TlStock.Count;
        if (count == 0) return null;
        var set = new HashSet<TopoLine3Hfr>(count);
        var vs = new List<double>(count * 6);
        foreach (var tl in Source.TlStock.Lines)
        {
            // A line whose reversed line was already emitted is skipped, so each shared edge is
            // drawn once instead of once per direction.
            if (tl.ReversedLine != null && set.Contains(tl.ReversedLine)) continue;
            set.Add(tl);
            var p0 = tl.P0.Position.ToVec3d();
            var p1 = tl.P1.Position.ToVec3d();
            vs.Add(p0.x); vs.Add(p0.y); vs.Add(p0.z);
            vs.Add(p1.x); vs.Add(p1.y); vs.Add(p1.z);
        }
        if (vs.Count <= 0) return null;
        return new Drawing(vs.ToArray(), Stamp.V, 1);
    }
    public void Display(Bind bind)
    {
        // The outline goes first, inside width and colour swaps scoped to these using blocks; the
        // faces that follow are drawn outside them.
        using (new LineWidthSwap(bind, 1))
            using (new RgbSwap(bind, new(0, 0, 0)))
                GetOutlineDrawing()?.Display(bind);
        GetFaceDrawing()?.Display(bind);
    }
    public void ExpandToBox3d(ref box3d_t dst) { Source.ExpandToBox3d(ref dst); }
    public void ClearCache()
    {
        faceDrawing?.Dispose(); faceDrawing = null;
        outlineDrawing?.Dispose(); outlineDrawing = null;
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
