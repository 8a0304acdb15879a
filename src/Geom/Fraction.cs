using System;
using System.Numerics;

namespace Hi.Geom;

/// <summary>
/// Exact rational number Numerator / Denominator. Arithmetic gives unreduced results; Pack reduces
/// in place and Evaluate keeps the value as T, and Status tells which of the two has been done.
/// Equality and the hash go by value, so 1/2 equals 2/4.
/// </summary>
public struct Fraction<T> : IEquatable<Fraction<T>> where T : IFloatingPoint<T>
{
    public BigInteger Numerator { readonly get; private set; }
    public BigInteger Denominator { readonly get; private set; }
    public FractionStatus Status { readonly get; private set; }
    private T evaluated;

    public Fraction(BigInteger numerator, BigInteger denominator)
    {
        Numerator = numerator;
        Denominator = denominator;
        Status = FractionStatus.None;
        evaluated = T.Zero;
    }

    /// <summary>
    /// value snapped to the nearest multiple of resolution, midpoints away from zero. The
    /// resolution is taken exactly as written, so 0.001 counts as 1/1000.
    /// </summary>
    public static Fraction<T> Val(T value, T resolution)
    {
        var steps = BigInteger.CreateChecked(T.Round(value / resolution, MidpointRounding.AwayFromZero));
        var scaled = resolution;
        var denominator = BigInteger.One;
        while (!T.IsInteger(scaled))
        {
            scaled *= T.CreateChecked(10);
            denominator *= 10;
        }
        return new Fraction<T>(steps * BigInteger.CreateChecked(scaled), denominator).Pack();
    }

    /// <summary>
    /// The kept value once evaluated; otherwise computed from the reduced fraction.
    /// </summary>
    public readonly T Value
    {
        get
        {
            if ((Status & FractionStatus.IsEvaluated) != 0) return evaluated;
            var packed = this;
            packed.Pack();
            return T.CreateChecked(packed.Numerator) / T.CreateChecked(packed.Denominator);
        }
    }

    /// <summary>
    /// Reduces to lowest terms with a positive denominator and returns the result.
    /// </summary>
    public Fraction<T> Pack()
    {
        if ((Status & FractionStatus.IsPacked) != 0) return this;
        var gcd = BigInteger.GreatestCommonDivisor(Numerator, Denominator);
        if (Denominator.Sign < 0) gcd = -gcd;
        if (!gcd.IsZero)
        {
            Numerator /= gcd;
            Denominator /= gcd;
        }
        Status |= FractionStatus.IsPacked;
        return this;
    }

    /// <summary>
    /// Keeps the value so that later reads of Value do not divide again, and returns the result.
    /// </summary>
    public Fraction<T> Evaluate()
    {
        evaluated = Value;
        Status |= FractionStatus.IsEvaluated;
        return this;
    }

    public static Fraction<T> operator +(Fraction<T> a, Fraction<T> b) => new(a.Numerator * b.Denominator + b.Numerator * a.Denominator, a.Denominator * b.Denominator);
    public static Fraction<T> operator -(Fraction<T> a, Fraction<T> b) => new(a.Numerator * b.Denominator - b.Numerator * a.Denominator, a.Denominator * b.Denominator);
    public static Fraction<T> operator *(Fraction<T> a, Fraction<T> b) => new(a.Numerator * b.Numerator, a.Denominator * b.Denominator);
    public static Fraction<T> operator -(Fraction<T> a) => new(-a.Numerator, a.Denominator);

    public readonly bool Equals(Fraction<T> other) => Numerator * other.Denominator == other.Numerator * Denominator;
    public override readonly bool Equals(object obj) => obj is Fraction<T> other && Equals(other);
    public override readonly int GetHashCode()
    {
        var packed = this;
        packed.Pack();
        return HashCode.Combine(packed.Numerator, packed.Denominator);
    }
    public static bool operator ==(Fraction<T> a, Fraction<T> b) => a.Equals(b);
    public static bool operator !=(Fraction<T> a, Fraction<T> b) => !a.Equals(b);
}
