/*
 * Renders displayees and geometry helpers into 32 x 32 frames and checks which pixels light up and
 * in what colour, or fills double buffers and checks their records. Px supplies short constructors
 * plus Draw and Lit, which turn a frame into sorted "x,y:rrggbb" strings. MeshDrawingTests counts
 * drawings through the process-wide GlResidentNum, so its collection turns off parallel runs.
 * DispFrameUtilTests installs a recording update callback in its constructor and removes it in
 * Dispose, because DispFrameUtil is static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Hi.Disp;
using Hi.Geom;
using Hi.Geom.Topo;
using Xunit;
using static Hi.Disp.Box3dDispUtil;
using static Hi.Tests.Px;

namespace Hi.Tests;

static class Px
{
    public static vec3d_t V(double x, double y, double z) => new(x, y, z);
    /// <summary>
    /// A cube with the same lo and hi on every axis, e.g. Bx(0, 1) spans (0,0,0) to (1,1,1).
    /// </summary>
    public static box3d_t Bx(double lo, double hi) => new(V(lo, lo, lo), V(hi, hi, hi));

    /// <summary>Draws a 32 x 32 frame; exceptions rethrow here, not in the native callback.</summary>
    public static byte[] Draw(Action<Bind> a)
    {
        // If the action throws more than once, only the last exception captured is kept.
        ExceptionDispatchInfo err = null;
        var f = Frames.Snapshot(new ActionDisplayee(b => { try { a(b); } catch (Exception e) { err = ExceptionDispatchInfo.Capture(e); } }, Bx(-1, 1)));
        err?.Throw();
        return f;
    }

    /// <summary>
    /// Runs f during a frame and returns its result, or default if the frame never calls it.
    /// </summary>
    public static T InFrame<T>(Func<Bind, T> f) { T r = default; Draw(b => r = f(b)); return r; }

    /// <summary>Lit pixels of a 32-wide frame as "x,y:rrggbb", ordered.</summary>
    public static string[] Lit(byte[] f) => Enumerable.Range(0, f.Length / 4).Where(i => f[i * 4] + f[i * 4 + 1] + f[i * 4 + 2] > 0)
        .Select(i => $"{i % 32},{i / 32}:{f[i * 4 + 2]:x2}{f[i * 4 + 1]:x2}{f[i * 4]:x2}").Order().ToArray();
}

public class DisplayeeTests
{
    static ActionDisplayee Act(Action<Bind> a, double lo = 0, double hi = 1) => new(a, Bx(lo, hi));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void MeshShowsEachCornerInTheBindColourAndBoxesItsPoints(bool smooth)
    {
        // Tetra(16, 4, 4) places corners at (4,4,0), (20,4,0), (4,20,0) and (4+16/3, 4+16/3, 16).
        // In pixel mode these land on 4,4; 20,4; 4,20; and 9,9, and their box runs from (4,4,0) to
        // (20,20,16).
        using var mesh = TopoTests.Tetra(16, 4, 4);
        using var smoothOne = new TopoStl3HfrSmoothDisplayee(mesh);
        IDisplayee d = smooth ? smoothOne : mesh;
        var after = V(0, 0, 0);
        // Rgb is read after Display, so the assert shows the displayee leaves the bind colour as
        // it found it.
        var f = Draw(b => { b.PushPixelMode(); b.PushColorByRgb(1, 0, 0); d.Display(b); after = b.Rgb; });
        Assert.Equal(["20,4:ff0000", "4,20:ff0000", "4,4:ff0000", "9,9:ff0000"], Lit(f));
        Assert.Equal(V(1, 0, 0), after);
        // Expanding from ReversedPoleBox yields exactly the displayee's extent.
        var box = box3d_t.ReversedPoleBox;
        d.ExpandToBox3d(ref box);
        Assert.Equal(new box3d_t(V(4, 4, 0), V(20, 20, 16)), box);
    }

    [Fact]
    public void GeometryDrawingsLightTheirVertexPixels()
    {
        var f = Draw(b =>
        {
            b.PushPixelMode();
            b.PushColorByRgb(1, 0, 0);
            V(5, 7, 0).Display(b);
            b.PushColorByRgb(0, 1, 0);
            using (var d = new List<vec3d_t> { V(1, 20, 0), V(3, 22, 0), V(6, 25, 0) }.ToLineStripDrawing()) d.Display(b);
            b.PushColorByRgb(0, 0, 1);
            // A face drawing of a box lights the four x-y corners of the box.
            using (var d = new[] { new box3d_t(V(20, 2, 0), V(28, 9, 5)) }.ToFaceDraw()) d.Display(b);
            b.PushColorByRgb(1, 0, 1);
            using (var d = new[] { new box3d_t(V(10, 12, 0), V(14, 16, 1)) }.ToLineDraw()) d.Display(b);
        });
        string[] lit = ["5,7:ff0000", "1,20:00ff00", "3,22:00ff00", "6,25:00ff00",
            "20,2:0000ff", "28,2:0000ff", "20,9:0000ff", "28,9:0000ff",
            "10,12:ff00ff", "14,12:ff00ff", "10,16:ff00ff", "14,16:ff00ff"];
        Assert.Equal(lit.Order(), Lit(f));
    }

    [Fact]
    public void BoxLineBufferHoldsItsTwelveEdgesAndAdvancesP()
    {
        var box = new box3d_t(V(1, 2, 3), V(4, 5, 6));
        // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z, from the low or high corner.
        var corners = Enumerable.Range(0, 8).Select(i => ((i & 1) == 0 ? 1.0 : 4, (i & 2) == 0 ? 2.0 : 5, (i & 4) == 0 ? 3.0 : 6)).ToList();
        var dst = new double[74];
        var p = 2;
        // 12 edges * 2 points * 3 doubles = 72 values, written from index 2, so p ends at 74.
        Assert.Equal(72, box.ToLineBuf(dst, ref p));
        Assert.Equal(74, p);
        int C(int i) => corners.IndexOf((dst[i], dst[i + 1], dst[i + 2]));
        var edges = Enumerable.Range(0, 12).Select(e => (a: C(2 + e * 6), b: C(5 + e * 6))).ToList();
        // An edge's two corner indices differ in exactly one bit, so every edge runs along one
        // axis.
        Assert.All(edges, e => Assert.Contains(e.a ^ e.b, new[] { 1, 2, 4 }));
        Assert.Equal(12, edges.Select(e => (Math.Min(e.a, e.b), Math.Max(e.a, e.b))).Distinct().Count());
    }

    [Fact]
    public void BoxHasTwelveOutwardTrianglesTwoPerFace()
    {
        var tris = new List<tri3d_t>();
        new box3d_t(V(1, 2, 3), V(4, 6, 8)).GetTris(tris);
        // The box centre (2.5, 4, 5.5) times 3 is (7.5, 12, 16.5). A positive dot product of the
        // normal with the vertex sum minus that point means the triangle faces outward.
        Assert.All(tris, t => Assert.True(t.GetNormal().Dot(t.p0 + t.p1 + t.p2 - V(7.5, 12, 16.5)) > 0));
        var faces = tris.GroupBy(t => t.GetNormal().ToString()).ToList();
        Assert.Equal(6, faces.Count);
        Assert.All(faces, g => Assert.Equal(2, g.Count()));
    }

    [Fact]
    public void GetBoxStartsEmptyAndExpandToBox3dOnlyGrowsDst()
    {
        // grow merges into b while set overwrites it. GetBox(2, grow) returning just Bx(2, 3)
        // shows GetBox starts from an empty box.
        BoxableExpandToBox3dDel grow = (nint p, ref box3d_t b) => Bx(p, p + 1).ExpandToBox3d(ref b);
        BoxableExpandToBox3dDel set = (nint p, ref box3d_t b) => b = Bx(p, p + 1);
        Assert.Equal(Bx(2, 3), GetBox(2, grow));
        var dst = Bx(0, 10);
        // Even a delegate that overwrites leaves dst at Bx(0, 10), so ExpandToBox3d merges a
        // separate box into dst and never shrinks it.
        ExpandToBox3d(2, set, ref dst);
        Assert.Equal(Bx(0, 10), dst);
        ExpandToBox3d(20, grow, ref dst);
        Assert.Equal(Bx(0, 21), dst);
    }

    [Theory]
    [InlineData("face", "n0n1n2")]
    [InlineData("line", "011220")]
    [InlineData("sparkle", "n0n1n1n2n2n0")]
    public void TriangleBufferHoldsItsRecordsFromP(string kind, string layout)
    {
        var t = new tri3d_t(V(1, 2, 3), V(4, 2, 3), V(1, 5, 3));
        // 'n' stands for the normal (0,0,1): (3,0,0) x (0,3,0) = (0,0,9), normalised. The digits
        // stand for p0, p1 and p2, each expanded to three doubles.
        var expected = layout.Select(c => c switch { 'n' => V(0, 0, 1), '0' => t.p0, '1' => t.p1, _ => t.p2 }).SelectMany(v => new[] { v.x, v.y, v.z }).ToArray();
        var dst = new double[expected.Length + 2];
        var p = 1;
        var n = kind switch { "face" => t.ToFaceBuf(dst, ref p), "line" => t.ToLineBuf(dst, ref p), _ => t.ToSparkleLineBuf(dst, ref p) };
        Assert.Equal(expected.Length, n);
        Assert.Equal(1 + n, p);
        Assert.Equal(expected, dst[1..^1]);
        // One spare slot at each end stays 0, so the writer stays within its own range.
        Assert.Equal(0, dst[0] + dst[^1]);
    }

    [Fact]
    public void DispListDrawsAndBoxesACopyOfItsItems()
    {
        var log = new List<string>();
        var list = new DispList();
        // Item "a" adds a new item while it is being drawn. The late item is not drawn in that
        // frame, because drawing iterates a copy of the list.
        list.Add(Act(b => { log.Add("a"); list.Add(Act(_ => log.Add("late"), 5, 6)); }));
        list.Add(Act(b => log.Add("b"), 2, 3));
        var box = box3d_t.ReversedPoleBox;
        list.ExpandToBox3d(ref box);
        // The box is taken before drawing: the items span 0 to 1 and 2 to 3, giving Bx(0, 3).
        Assert.Equal(Bx(0, 3), box);
        Frames.Snapshot(list);
        Assert.Equal(["a", "b"], log);
    }

    [Fact]
    public void DelegateFuncDisplayeeAsksEachTimeAndSkipsNull()
    {
        IDisplayee item = null;
        var drawn = 0;
        var d = new DelegateFuncDisplayee(() => item);
        var box = box3d_t.ReversedPoleBox;
        // While the function returns null, both calls leave the box unchanged and draw nothing.
        d.ExpandToBox3d(ref box);
        Frames.Snapshot(d);
        item = Act(_ => drawn++, 1, 2);
        d.ExpandToBox3d(ref box);
        Assert.Equal(Bx(1, 2), box);
        Frames.Snapshot(d);
        Assert.Equal(1, drawn);
    }

    [Fact]
    public void PopModelMatPopsOnePushedMatrix()
    {
        mat4d_t m1 = new(V(0, 0, 1), 1), m2 = new(V(1, 0, 0), 2);
        var seen = new List<string>();
        var look = Act(b => seen.Add(b.ModelMatStack.Current.ToString()));
        // The first item pushes m1 and then m2, and each PopModelMat removes one, so look sees m2,
        // then m1, then identity.
        Frames.Snapshot(new DispList(Act(b => { b.ModelMatStack.Push(m1); b.ModelMatStack.Push(m2); }),
            look, new PopModelMat(), look, new PopModelMat(), look));
        Assert.Equal([m2.ToString(), m1.ToString(), mat4d_t.Identity.ToString()], seen);
    }
}

[CollectionDefinition("Drawings", DisableParallelization = true)]
public class DrawingsCollection { }

/// <summary>Drawings the mesh displayees keep, counted process-wide by GlResidentNum.</summary>
[Collection("Drawings")]
public class MeshDrawingTests
{
    /// <summary>
    /// Collecting and finalising first lets abandoned drawings drop out of the count before it is
    /// taken as a baseline.
    /// </summary>
    static long Resident() { GC.Collect(); GC.WaitForPendingFinalizers(); return Live; }
    static long Live => DispEngine.GlResidentNum;

    [Fact]
    public void FlatDisplayeeKeepsFaceAndOutlineUntilTheCacheIsCleared()
    {
        using var mesh = TopoTests.Tetra();
        var n0 = Resident();
        Frames.Snapshot(mesh);
        // Two snapshots create the face and outline drawings only once, and the same FlatDisplayee
        // object is returned both times.
        var flat = mesh.FlatDisplayee;
        Frames.Snapshot(mesh);
        Assert.Same(flat, mesh.FlatDisplayee);
        Assert.Equal(n0 + 2, Live);
        mesh.ClearDrawingsCache();
        Assert.Equal(n0, Live);
    }

    /// <summary>At roundCos -0.6 every edge of the closed tetrahedron is smooth (signed cos² ≥ -0.337 > -0.36).</summary>
    [Theory]
    [InlineData(-1, 1)]
    [InlineData(3, 2)]
    public void SmoothOutlineIsMadeForCreasesAndSeamsOnlyAndRoundCosRedoesIt(int skip, int drawings)
    {
        using var mesh = TopoTests.Tetra(skip: skip);
        using var d = new TopoStl3HfrSmoothDisplayee(mesh, -0.6);
        var n0 = Resident();
        Frames.Snapshot(d);
        Assert.Equal(n0 + drawings, Live);
        d.RoundCos = 0.8;
        Assert.Equal(n0, Live);
        Frames.Snapshot(d);
        Assert.Equal(n0 + 2, Live);
    }
}

/// <summary>DispFrameUtil is static, so all of its tests live here and reset it.</summary>
public class DispFrameUtilTests : IDisposable
{
    /// <summary>
    /// Two distinct instances, used only as markers whose identity the tests compare.
    /// </summary>
    static readonly IDisplayee A = new PopModelMat(), B = new PopModelMat();
    readonly List<(string, DispEngineConfig)> calls = new();

    public DispFrameUtilTests() { DispFrameUtil.ClearCache(); DispFrameUtil.UpdateByDispEngineConfigFunc = (k, c) => calls.Add((k, c)); }
    public void Dispose() { DispFrameUtil.UpdateByDispEngineConfigFunc = null; DispFrameUtil.ClearCache(); }

    [Fact]
    public void CallKeepsOneConfigPerKeyAndReportsEachUpdate()
    {
        var c = DispFrameUtil.Call("k", A);
        Assert.Same(c, DispFrameUtil.Call("k", B));
        Assert.Same(B, c.Displayee);
        DispFrameUtil.UpdateFrame("k");
        DispFrameUtil.UpdateFrame("unknown");
        // Two Calls plus UpdateFrame("k") make three reports, all for the same config. UpdateFrame
        // on an unknown key reports nothing.
        Assert.Equal([("k", c), ("k", c), ("k", c)], calls);
        DispFrameUtil.ClearCache();
        Assert.NotSame(c, DispFrameUtil.Call("k", A));
    }

    [Fact]
    public void CallWrapsSeveralDisplayeesInADispListWithoutNulls()
    {
        // With no displayees the result is null, one displayee is used as is, and several become a
        // DispList with nulls left out.
        Assert.Null(DispFrameUtil.Call("none").Displayee);
        Assert.Same(A, DispFrameUtil.Call("one", A).Displayee);
        var list = Assert.IsType<DispList>(DispFrameUtil.Call("many", A, null, B).Displayee);
        Assert.Equal([A, B], list);
    }
}
