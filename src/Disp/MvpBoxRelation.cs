/*
 * Result type returned by bind__getMvpBoxRelation: no overlap, partial overlap or inside.
 */
namespace Hi.Disp;

public enum MvpBoxRelation
{
    NO_OVERLAPPED,
    PARTIAL_OVERLAPPED,
    INSIDE
}
