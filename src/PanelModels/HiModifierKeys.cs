/*
 * Modifier key flags; each key is a distinct bit, so combinations fit in one value.
 */
using System;

namespace Hi.PanelModels;

[Flags]
public enum HiModifierKeys
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Windows = 8
}
