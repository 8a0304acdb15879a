/*
 * Represents a mesh triangle tied to its three points and three directed lines, with exact
 * fractional geometry and three lazily filled caches. The caches hold the cross of two edges, that
 * cross scaled to the smallest integer vector, and its normalised double form. Each Reset method
 * recomputes its own level and every level beneath it, so ResetNormal refreshes the whole chain.
 * ClearCache empties all three.
 */
using Hi.Geom;
using Hi.Disp;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Hi;
using Hi.Geom.Topo;
using Resources.Text;

namespace Hi.Geom.Topo;

public class TopoTri3Hfr
{
    public readonly TopoPoint3Hfr[] Ps;
    public readonly TopoLine3Hfr[] Lines;
    internal TopoTri3Hfr(TopoLine3Hfr l0, TopoLine3Hfr l1, TopoLine3Hfr l2)
    {
        // Corners are read from each line's P0, so the lines must chain end to start, l0 from p0
        // to p1, l1 from p1 to p2 and l2 from p2 to p0, as TopoTri3StockHfr.Gen builds them.
        Ps = [l0.P0, l1.P0, l2.P0];
        Lines = [l0, l1, l2];
        for (var i = 0; i < 3; i++) Ps[i].Tris.Add(this);
        l0.Tri = this;
        l1.Tri = this;
        l2.Tri = this;
    }
    private Vec3Hfr? cachedCross;
    public Vec3Hfr? CachedCross { get => cachedCross; set => cachedCross = value; }
    public Vec3Hfr GetCross()
    {
        if (!cachedCross.HasValue) ResetCross();
        return cachedCross.Value;
    }
    public static Vec3Hfr GetCrossByTls(TopoLine3Hfr tl0, TopoLine3Hfr tl2)
    {
        return tl2.GetArrow().GetCross(tl0.GetArrow());
    }
    public void ResetCross()
    {
        cachedCross = GetCrossByTls(Lines[0], Lines[2]);
    }
    private Vec3Hfr? integerNormal;
    public Vec3Hfr GetIntegerNormal()
    {
        if (!integerNormal.HasValue) ResetIntegerNormal();
        return integerNormal.Value;
    }
    public void ResetIntegerNormal()
    {
        ResetCross();
        integerNormal = GetIntegerNormal(cachedCross!.Value);
    }
    private vec3d_t? normal;
    public vec3d_t GetNormal()
    {
        return normal ?? ResetNormal();
    }
    public vec3d_t ResetNormal()
    {
        ResetIntegerNormal();
        var res = integerNormal.Value.ToVec3d().GetNormalized();
        normal = res;
        return res;
    }
    public Vec3Hfr ApexAtc(int index) { return Ps[index].Position; }
    /// <summary>
    /// Scales by the LCM of the packed denominators over the GCD of the numerators. For example,
    /// (2/3, 4/3, 2/3) has d = 3 and n = 2, so multiplying by 3/2 gives (1, 2, 1). All-zero
    /// numerators, from a collapsed triangle, throw.
    /// </summary>
    private static Vec3Hfr GetIntegerNormal(Vec3Hfr mutableVec)
    {
        var pack = mutableVec.Pack();
        var xd = pack.X.Denominator;
        var yd = pack.Y.Denominator;
        var zd = pack.Z.Denominator;
        var d = Lcm(Lcm(xd, yd), zd);
        var xn = pack.X.Numerator;
        var yn = pack.Y.Numerator;
        var zn = pack.Z.Numerator;
        var n = Gcd(Gcd(xn, yn), zn);
        if (n.IsZero) throw new InvalidOperationException(StringResources.GetString207());
        var times = new Fraction<decimal>(d, n);
        return new Vec3Hfr((pack.X * times).Pack(), (pack.Y * times).Pack(), (pack.Z * times).Pack());
    }
    private static BigInteger Lcm(BigInteger a, BigInteger b)
    {
        return (a.IsZero || b.IsZero) ? BigInteger.Zero : BigInteger.Abs(a / BigInteger.GreatestCommonDivisor(a, b) * b);
    }
    private static BigInteger Gcd(BigInteger a, BigInteger b)
    {
        return BigInteger.GreatestCommonDivisor(a, b);
    }
    public void ClearCache() { cachedCross = null; integerNormal = null; normal = null; }
    public Triangle3Double ToTri3d()
    {
        return new Triangle3Double(Ps[0].Position.ToVec3d(), Ps[1].Position.ToVec3d(), Ps[2].Position.ToVec3d(), GetNormal());
    }
    public override string ToString()
    {
        return ToTri3d().ToString();
    }
}
