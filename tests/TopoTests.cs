/*
 * Tests exact-arithmetic mesh topology: TopoStl3Hfr built from Stl triangles or Vec3Hfr corner
 * lists, its point, line and triangle stocks, seam detection and normals, and the
 * Fraction<decimal> and Vec3Hfr arithmetic beneath them. Tetra builds the tetrahedron fixture that
 * the display tests also use. H builds points from doubles with a 0.01 step, and the first test
 * shows those points merging on a 0.01 grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Conversions;
using Hi.Geom;
using Hi.Geom.Topo;
using Xunit;
using static Hi.Tests.Px;

namespace Hi.Tests;

public class TopoTests
{
    static Fraction<decimal> F(long n, long d = 1) => new(n, d);
    static Vec3Hfr Q(Fraction<decimal> x, Fraction<decimal> y, Fraction<decimal> z) => new(x, y, z);
    internal static Vec3Hfr H(double x, double y, double z) => new(new vec3d_t(x, y, z), 0.01m);
    static Triangle3Double T(vec3d_t a, vec3d_t b, vec3d_t c) => new(a, b, c, vec3d_t.Zero);
    /// <summary>
    /// Rounds to 9 places so normals computed in floating point compare reliably.
    /// </summary>
    static double R(double v) => Math.Round(v, 9);

    /// <summary>Closed tetrahedron o, x, y, z; faces outward; skip drops one face.</summary>
    internal static TopoStl3Hfr Tetra(double s = 1, double ox = 0, double oy = 0, int skip = -1)
    {
        // The apex sits above the base at (s/3, s/3, s), offset by ox and oy like the other
        // corners.
        Vec3Hfr o = H(ox, oy, 0), x = H(ox + s, oy, 0), y = H(ox, oy + s, 0), z = H(ox + s / 3, oy + s / 3, s);
        Vec3Hfr[][] all = [[o, y, x], [o, x, z], [o, z, y], [x, y, z]];
        return new TopoStl3Hfr(all.Where((_, i) => i != skip).ToArray());
    }

    [Fact]
    public void StlCornersMeetOnTheGridAndComeBackAsAClosedMeshWithOutwardNormals()
    {
        var stl = new Stl(5);
        vec3d_t o = V(0.004, 0, 0), x = V(1, 0, 0), y = V(0, 0.996, 0), z = V(0, 0, 1.003);
        stl.Tris.AddRange([T(o, y, x), T(V(0, 0, 0), x, z), T(o, z, y), T(x, y, z), T(o, V(0.001, 0, 0), y)]);
        using var mesh = new TopoStl3Hfr(stl, 0.01m);

        // After snapping, 0.004 becomes 0, 0.996 becomes 1 and 1.003 becomes 1. The fifth
        // triangle's first two corners both become the origin, so it is dropped and 4 triangles
        // remain.
        Assert.Equal(4, mesh.Count);
        Assert.True(mesh.IsSeamless());
        Assert.True(mesh.IsSeamless(new List<TopoLine3Hfr>()));
        // A line's reverse swaps its ends, and reversing twice gives back the same line.
        Assert.All(mesh.TlStock.Lines, l => Assert.Equal((l.P1, l.P0, l), (l.ReversedLine.P0, l.ReversedLine.P1, l.ReversedLine.ReversedLine)));
        var tris = mesh.ToStl().Tris;
        Assert.Equal(mesh.ToTris(), tris);
        var c = R(1 / Math.Sqrt(3));
        // The three base faces point along -x, -y and -z, and the slanted face along
        // (1,1,1)/sqrt(3), about 0.577350269 per axis.
        Assert.Equal([(-1, 0, 0), (0, -1, 0), (0, 0, -1), (c, c, c)], tris.Select(t => (R(t.Normal.x), R(t.Normal.y), R(t.Normal.z))).Order());
        Assert.All(tris, t => Assert.Equal(t.Normal, new tri3d_t(t.P0, t.P1, t.P2).GetNormal()));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void OpenEdgesAreReportedByTheLineOnTheirOpenSide(bool delete)
    {
        using var mesh = Tetra(skip: delete ? -1 : 3);
        var tri = mesh.TtStock.Tris.First();
        if (delete) mesh.TtStock.Del(tri);
        // The list starts with a null entry, so the count of 4 shows IsSeamless appends its 3 open
        // lines rather than clearing the list.
        var defects = new List<TopoLine3Hfr> { null };
        Assert.Equal(3, mesh.Count);
        Assert.False(mesh.IsSeamless());
        Assert.False(mesh.IsSeamless(defects));
        Assert.Equal(4, defects.Count);
        // Deleting a triangle leaves its own lines with no triangle. Skipping a face leaves its
        // neighbours' lines with no reverse.
        Assert.All(defects.Skip(1), l => Assert.Null(delete ? l.Tri : l.ReversedLine));
        if (!delete) return;
        Assert.True(defects.Skip(1).ToHashSet().SetEquals(tri.Lines));
        // Regenerating the deleted triangle from its three points closes the mesh again.
        mesh.TtStock.Gen(tri.Ps[0], tri.Ps[1], tri.Ps[2], mesh.TlStock);
        Assert.True(mesh.IsSeamless());
    }

    [Fact]
    public void NormalIsTheSmallestIntegerCrossThenTheUnitOne()
    {
        using var mesh = new TopoStl3Hfr([[Q(F(0), F(0), F(0)), Q(F(2), F(0), F(0)), Q(F(0), F(4, 3), F(2))]]);
        var tri = mesh.TtStock.Tris.Single();

        // (2,0,0) x (0,4/3,2) = (0, -4, 8/3). Scaling by 3/4 gives the smallest integer vector,
        // (0,-3,2).
        Assert.Equal(Q(F(0), F(-4), F(8, 3)), tri.GetCross());
        var n = tri.GetIntegerNormal();
        Assert.Equal((0, -3, 2), ((int)n.X.Value, (int)n.Y.Value, (int)n.Z.Value));
        Assert.Equal(V(0, -3, 2).GetNormalized(), tri.GetNormal());
    }

    [Fact]
    public void DegenerateTriangleHasNoNormal()
    {
        using var mesh = new TopoStl3Hfr(1);
        var p = new[] { 0, 1, 2 }.Select(i => mesh.TpStock.Call(Q(F(i), F(0), F(0)))).ToArray();
        // The three points are collinear, so there is no normal to compute.
        var tri = mesh.TtStock.Gen(p[0], p[1], p[2], mesh.TlStock);
        Assert.Throws<InvalidOperationException>(() => tri.GetIntegerNormal());
    }

    [Fact]
    public void Vec3HfrArithmeticIsExact()
    {
        Vec3Hfr a = Q(F(1, 2), F(1, 3), F(1)), b = Q(F(1, 4), F(2), F(-1));
        Assert.Equal(Q(F(3, 4), F(7, 3), F(0)), a + b);
        Assert.Equal(Q(F(1, 4), F(-5, 3), F(2)), a - b);
        Assert.Equal(Q(F(-1, 2), F(-1, 3), F(-1)), -a);
        Assert.Equal(Q(F(1), F(2, 3), F(2)), a * F(2));
        Assert.Equal(a * F(2), F(2) * a);
        // The cross product is (1/3*-1 - 1*2, 1*1/4 - 1/2*-1, 1/2*2 - 1/3*1/4) = (-7/3, 3/4,
        // 11/12). The dot product is 1/8 + 2/3 - 1 = -5/24.
        Assert.Equal(Q(F(-7, 3), F(3, 4), F(11, 12)), a.GetCross(b));
        Assert.Equal(F(-5, 24), a.Dot(b));
    }

    [Theory]
    [InlineData(1, 2, 2, 4, true)]
    [InlineData(1, -2, -1, 2, true)]
    [InlineData(1, 2, 1, 3, false)]
    public void FractionsAndVectorsEqualAndHashByValue(long n0, long d0, long n1, long d1, bool equal)
    {
        Vec3Hfr a = new(F(n0, d0), F(1), F(n0, d0)), b = new(F(n1, d1), F(1), F(n1, d1));
        // 1/2 equals 2/4, and 1/-2 equals -1/2. Equal values must also give equal hashes.
        Assert.Equal(equal, F(n0, d0) == F(n1, d1));
        Assert.Equal(equal, a == b);
        if (!equal) return;
        Assert.Equal(F(n0, d0).GetHashCode(), F(n1, d1).GetHashCode());
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
    }

    [Fact]
    public void ToDecimalClampedSaturatesAndZeroesNaN()
    {
        // Values at the edge of the decimal range clamp to the decimal maximum and minimum, NaN
        // becomes 0, and in-range values convert exactly.
        Assert.Equal(decimal.MaxValue, 7.922816251426434e28.ToDecimalClamped());
        Assert.Equal(decimal.MinValue, (-7.922816251426434e28).ToDecimalClamped());
        Assert.Equal(0m, double.NaN.ToDecimalClamped());
        Assert.Equal(-1.25m, (-1.25).ToDecimalClamped());
    }
}
