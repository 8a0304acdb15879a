/*
 * Outcome of a lease install: zero is valid, one is expired, and each negative value is a distinct
 * failure.
 */
namespace Hi.Licenses;

public enum LeaseInstallResult
{
    Valid = 0,
    Expired = 1,
    NotInLeaseMode = -1,
    Malformed = -2,
    KidNotPinned = -3,
    BadSignature = -4,
    WrongType = -5,
    WrongMid = -6,
    PinExpired = -7,
    BadPayload = -8,
    NoVerifier = -9,
}
