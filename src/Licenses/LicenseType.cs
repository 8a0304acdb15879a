/*
 * License kinds with explicit values; UnInit is 3, after the other kinds.
 */
namespace Hi.Licenses;

public enum LicenseType
{
    NoLicense = 0,
    Unlimit = 1,
    StepLimit = 2,
    UnInit = 3,
}
