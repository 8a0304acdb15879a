/*
 * A 3D vector of decimal fractions used for mesh positions and normals, with arithmetic, cross and
 * dot products, value equality and a conversion to double. Doubles enter through ToDecimalClamped,
 * so NaN becomes zero and huge values saturate before Fraction<decimal>.Val applies the
 * resolution.
 */
using System;
using Conversions;
using Hi;
using Hi.Geom;
using Resources.Text;

namespace Hi.Geom.Topo;

public struct Vec3Hfr : IEquatable<Vec3Hfr>
{
    public Fraction<decimal> X;
    public Fraction<decimal> Y;
    public Fraction<decimal> Z;
    public Vec3Hfr(Fraction<decimal> x, Fraction<decimal> y, Fraction<decimal> z)
    {
        X = x; Y = y; Z = z;
    }
    public Vec3Hfr(vec3d_t src, decimal resolution)
    {
        X = Fraction<decimal>.Val(src.x.ToDecimalClamped(), resolution);
        Y = Fraction<decimal>.Val(src.y.ToDecimalClamped(), resolution);
        Z = Fraction<decimal>.Val(src.z.ToDecimalClamped(), resolution);
    }
    /// <summary>
    /// The conversion goes through each fraction's Value, so any precision beyond a double is lost.
    /// </summary>
    public readonly vec3d_t ToVec3d() { return new((double)X.Value, (double)Y.Value, (double)Z.Value); }
    /// <summary>
    /// Pack and Evaluate change this struct and return a copy. Called on a copy, such as a method's
    /// return value, they leave the source untouched, so callers should use the returned vector.
    /// </summary>
    public Vec3Hfr Pack()
    {
        X = X.Pack(); Y = Y.Pack(); Z = Z.Pack();
        return this;
    }
    public Vec3Hfr Evaluate()
    {
        X = X.Evaluate(); Y = Y.Evaluate(); Z = Z.Evaluate();
        return this;
    }
    #region IEquatable
    public static Vec3Hfr operator -(Vec3Hfr a, Vec3Hfr b) { return new Vec3Hfr(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static Vec3Hfr operator +(Vec3Hfr a, Vec3Hfr b) { return new Vec3Hfr(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static Vec3Hfr operator -(Vec3Hfr a) { return new Vec3Hfr(-a.X, -a.Y, -a.Z); }
    public static Vec3Hfr operator *(Vec3Hfr a, Fraction<decimal> s) { return new Vec3Hfr(a.X * s, a.Y * s, a.Z * s); }
    public static Vec3Hfr operator *(Fraction<decimal> s, Vec3Hfr a) { return a * s; }
    /// <summary>
    /// The component order gives the right-handed cross, for example (1,0,0) × (0,1,0) = (0,0,1).
    /// </summary>
    public readonly Vec3Hfr GetCross(Vec3Hfr b)
    {
        return new Vec3Hfr(
            Y * b.Z - Z * b.Y,
            Z * b.X - X * b.Z,
            X * b.Y - Y * b.X
        );
    }
    public readonly Fraction<decimal> Dot(Vec3Hfr b)
    {
        return X * b.X + Y * b.Y + Z * b.Z;
    }
    public readonly bool Equals(Vec3Hfr other)
    {
        return X == other.X && Y == other.Y && Z == other.Z;
    }
    public override readonly bool Equals(object? obj)
    {
        return obj is Vec3Hfr hfr && Equals(hfr);
    }
    public override readonly int GetHashCode()
    {
        return HashCode.Combine(X.GetHashCode(), Y.GetHashCode(), Z.GetHashCode());
    }
    public static bool operator ==(Vec3Hfr a, Vec3Hfr b) { return a.Equals(b); }
    public static bool operator !=(Vec3Hfr a, Vec3Hfr b) { return !a.Equals(b); }
    #endregion
    public override readonly string ToString() { return $"{StringResources.GetString208()}{X.Value}{StringResources.GetString45()}{Y.Value}{StringResources.GetString45()}{Z.Value}{StringResources.GetString50()}"; }
}
