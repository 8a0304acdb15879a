/*
 * Records one lease tier change as an immutable value: the constructor copies each argument into a
 * get-only property without checks.
 */
using System;

namespace Hi.Licenses {
  public sealed class LeaseTierChange {
    public LeaseTierChange(string oldTier, string newTier, uint resolutionCapRatio, uint stepCap, long? quotaCap,
      DateTime? oldLicenseExpiredUtc)
    {
      OldTier = oldTier;
      NewTier = newTier;
      ResolutionCapRatio = resolutionCapRatio;
      StepCap = stepCap;
      QuotaCap = quotaCap;
      OldLicenseExpiredUtc = oldLicenseExpiredUtc;
    }

    public string OldTier { get; }
    public string NewTier { get; }
    public uint ResolutionCapRatio { get; }
    public uint StepCap { get; }
    /// <summary>
    /// Null is kept as given; no cap is derived when none is passed.
    /// </summary>
    public long? QuotaCap { get; }
    public DateTime? OldLicenseExpiredUtc { get; }
  }
}
