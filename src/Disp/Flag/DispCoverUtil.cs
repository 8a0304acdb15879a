/*
 * Shared bar layout constants: gap, line width and point size.
 */
using System.Numerics;

namespace Hi.Disp.Flag;

public static class DispCoverUtil
{
    public const double BarGap = 20;
    public const double BarLineWidth = 2;
    public const double BarPointSize = 4;
}
