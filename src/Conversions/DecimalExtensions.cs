namespace Conversions;

internal static class DecimalExtensions
{
    public static decimal ToDecimalClamped(this double src)
    {
        // max is 2^96, the first double above decimal.MaxValue. NaN and infinities become 0, and
        // values from max on saturate instead of the cast throwing OverflowException.
        const double max = 7.922816251426434e28;
        const double min = -max;
        return double.IsNaN(src) || double.IsInfinity(src) ? 0 : src >= max ? decimal.MaxValue : src <= min ? decimal.MinValue : (decimal)src;
    }
}
