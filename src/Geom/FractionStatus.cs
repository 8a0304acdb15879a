/*
 * Short-backed bit flags, so IsPacked and IsEvaluated can be set together.
 */
using System;

namespace Hi.Geom;

[Flags]
public enum FractionStatus : short
{
    None = 0,
    IsPacked = 1,
    IsEvaluated = 2,
}
