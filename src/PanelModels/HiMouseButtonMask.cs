/*
 * Bit-mask form of HiMouseButton in the same order, each value being one shifted left by that
 * button's value, for example Right 2 gives 4; there is no zero member.
 */
using System;

namespace Hi.PanelModels;

[Flags]
public enum HiMouseButtonMask
{
    Left = 1,
    Middle = 2,
    Right = 4,
    XButton1 = 8,
    XButton2 = 16
}
