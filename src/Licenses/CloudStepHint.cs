/*
 * Holds one immutable snapshot of cloud step quota figures: the constructor stores each argument
 * unchanged in a get-only property, with no validation or derivation, so callers must pass
 * consistent values.
 */
using System;

namespace Hi.Licenses {
  public sealed class CloudStepHint {
    public CloudStepHint(bool? verified, string tier, string quotaKind, long cap, long balance, long reserved,
      uint sessionCap, long refillNextSteps, DateTime? refillNextUtc, uint verifiedSessionCap,
      long verifiedWeekCap)
    {
      Verified = verified;
      Tier = tier;
      QuotaKind = quotaKind;
      Cap = cap;
      Balance = balance;
      Reserved = reserved;
      SessionCap = sessionCap;
      RefillNextSteps = refillNextSteps;
      RefillNextUtc = refillNextUtc;
      VerifiedSessionCap = verifiedSessionCap;
      VerifiedWeekCap = verifiedWeekCap;
    }

    /// <summary>
    /// Nullable, so a third state besides true and false can be carried; this class gives null no
    /// meaning of its own.
    /// </summary>
    public bool? Verified { get; }
    public string Tier { get; }
    public string QuotaKind { get; }
    public long Cap { get; }
    public long Balance { get; }
    public long Reserved { get; }
    public uint SessionCap { get; }
    public long RefillNextSteps { get; }
    public DateTime? RefillNextUtc { get; }
    public uint VerifiedSessionCap { get; }
    public long VerifiedWeekCap { get; }
  }
}
