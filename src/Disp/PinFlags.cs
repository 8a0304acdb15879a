/*
 * Bit flags; each member is a distinct power of two and None is zero.
 */
using System;

namespace Hi.Disp;

[Flags]
public enum PinFlags
{
    None = 0,
    AlwaysOnTop = 1,
    OnCanvas = 2,
    Occluded = 4,
    OcclusionTested = 8,
    DuplicateNameDropped = 16,
}
