/*
 * Licensed features with explicit integer values; the numbering skips 9 to 11, 15, 18 and 23 to
 * 27, so casting an arbitrary int may not yield a defined member.
 */
namespace Hi.Licenses;

public enum AuthFeature
{
    HiApi = 1,
    CubeTreeNoLimit = 2,
    MillingForceNoLimit = 3,
    IsoNC = 4,
    IsoCL = 5,
    CollisionDetectionNoLimit = 6,
    PostProcessNoLimit = 7,
    MachiningStepQuota = 8,
    MtBuilder = 12,
    FreeSwept = 13,
    OptNcNoLimit = 14,
    HiApiSubstitute = 16,
    MillingForceStepLimit = 17,
    AdvancedPhysics = 19,
    CuttingParameterConversion = 20,
    SuppressDefaultLogo = 21,
    NcComposition = 22,
    AuthCloud = 28,
}
