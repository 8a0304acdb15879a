/*
 * Step grant result: only Granted is positive, CapReached is zero, lease failures are negative.
 */
namespace Hi.Licenses;

public enum StepGrant
{
    Granted = 1,
    CapReached = 0,
    LeaseExpired = -1,
    LeaseStepsExhausted = -2,
}
