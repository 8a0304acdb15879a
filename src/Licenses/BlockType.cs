/*
 * Block reason: no block at zero, step limit reached, or no license.
 */
namespace Hi.Licenses;

public enum BlockType
{
    NoBlock = 0,
    ReachStepLimit = 1,
    NoLicense = 2,
}
