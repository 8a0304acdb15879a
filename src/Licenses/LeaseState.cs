/*
 * Lease status; SentinelMode is -1, below None at zero.
 */
namespace Hi.Licenses;

public enum LeaseState
{
    SentinelMode = -1,
    None = 0,
    Valid = 1,
    Expired = 2,
}
