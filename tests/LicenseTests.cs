/*
 * Tests lease and licence gating against a native locker that refuses: Use throws, Install returns
 * NoVerifier once its arguments pass the null checks, and logo suppression cannot be turned on.
 * LeaseSource feedback state, its events and the native test caps are process-wide. Their test
 * classes therefore restore that state in Dispose, and LicenseCapsTests also restores it in its
 * constructor. Pure helpers are checked alongside: Decisive's choice between two status codes,
 * StepGrantOf's code mapping, and Message's text for each install result.
 */
using System;
using System.Linq;
using Hi.Disp;
using Hi.Licenses;
using Xunit;

namespace Hi.Tests;

/// <summary>The lease gate and logo switch under the refusing native locker.</summary>
public class LeaseGateTests
{
    [Fact]
    public void UseIsRefused() => Assert.Throws<InvalidOperationException>(LeaseSource.Use);

    [Fact]
    public void InstallChecksArgumentsThenReturnsTheRefusal()
    {
        Assert.Throws<ArgumentNullException>(() => LeaseSource.Install(null, 60, "mid"));
        Assert.Throws<ArgumentNullException>(() => LeaseSource.Install("jws", 60, null));
        Assert.Equal(LeaseInstallResult.NoVerifier, LeaseSource.Install("jws", 60, "mid"));
    }

    [Fact]
    public void EveryInstallResultHasItsOwnMessage()
    {
        // Each defined result has a distinct message without the fallback wording, which is
        // reserved for undefined values such as 99.
        var known = Enum.GetValues<LeaseInstallResult>().Select(LeaseSource.Message).ToList();
        Assert.Equal(known.Count, known.Distinct().Count());
        Assert.All(known, m => Assert.DoesNotContain("unexpected", m));
        Assert.Contains("unexpected install result 99", LeaseSource.Message((LeaseInstallResult)99));
    }

    [Fact]
    public void StateAndSecondsLeftAreWhatTheLockerReports()
    {
        // IsActive reads true even while State is None, and SecondsLeft is -1, exactly as the
        // locker reports them.
        Assert.Equal(LeaseState.None, LeaseSource.State);
        Assert.True(LeaseSource.IsActive);
        Assert.Equal(-1, LeaseSource.SecondsLeft);
    }

    [Fact]
    public void LogoSuppressionNeedsTheLicence()
    {
        DispEngine.Init();
        // The setter throws and the flag stays false.
        Assert.Throws<InvalidOperationException>(() => DispEngine.EnableSuppressDefaultLogo = true);
        Assert.False(DispEngine.EnableSuppressDefaultLogo);
    }

    [Fact]
    public void SubstituteWinsOnlyOverAnAbsentHiApi()
    {
        // A HiApi value other than 31 wins, 0 included. A null or 31 HiApi value gives way to
        // substitute 5, but a substitute of 0 or 31 replaces nothing.
        Assert.Equal(5, MainLicenseStatus.Decisive(null, 5));
        Assert.Equal(5, MainLicenseStatus.Decisive(31, 5));
        Assert.Equal(7, MainLicenseStatus.Decisive(7, 5));
        Assert.Equal(0, MainLicenseStatus.Decisive(0, 5));
        Assert.Equal(31, MainLicenseStatus.Decisive(31, 0));
        Assert.Null(MainLicenseStatus.Decisive(null, 31));
        Assert.Null(MainLicenseStatus.Decisive(null, null));
    }
}

/// <summary>LeaseSource's feedback budget and events are process-wide: one class, restored after.</summary>
public class LeaseFeedbackTests : IDisposable
{
    /// <summary>
    /// Runs after every test and clears the grant, so the budget reads -1 and the reset time null
    /// for the next test.
    /// </summary>
    public void Dispose() => LeaseSource.NoteFeedbackGrant(null, null);

    [Fact]
    public void GrantIsClampedAndItsResetKeptInUtc()
    {
        string tz = Environment.GetEnvironmentVariable("TZ");
        // A zone off UTC, so a missing conversion shows.
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        // Makes TimeZoneInfo.Local re-read TZ, so ToLocalTime really converts to that zone.
        TimeZoneInfo.ClearCachedData();
        try
        {
            var utc = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            // A negative grant is clamped to 0. The local reset time comes back as the same
            // instant with Kind Utc.
            LeaseSource.NoteFeedbackGrant(-5, utc.ToLocalTime());
            Assert.Equal(0, LeaseSource.FeedbackStepsLeft);
            var reset = LeaseSource.FeedbackWeekResetUtc.Value;
            Assert.Equal((utc, DateTimeKind.Utc), (reset, reset.Kind));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }
        LeaseSource.NoteFeedbackGrant(null, null);
        Assert.Equal(-1, LeaseSource.FeedbackStepsLeft);
        Assert.Null(LeaseSource.FeedbackWeekResetUtc);
    }

    [Fact]
    public void BudgetOnlyTightensAndTakingStopsAtZero()
    {
        // With no grant (-1), tightening has no effect and no step can be taken.
        LeaseSource.TightenFeedbackSteps(3);
        Assert.Equal(-1, LeaseSource.FeedbackStepsLeft);
        Assert.False(LeaseSource.TakeFeedbackStep());
        Assert.Equal(-1, LeaseSource.FeedbackStepsLeft);

        LeaseSource.NoteFeedbackGrant(5, null);
        // Tightening only lowers the budget: 9 leaves 5, while 1 cuts it to 1. One step is then
        // taken and the next one is refused at 0.
        LeaseSource.TightenFeedbackSteps(9);
        Assert.Equal(5, LeaseSource.FeedbackStepsLeft);
        LeaseSource.TightenFeedbackSteps(1);
        Assert.True(LeaseSource.TakeFeedbackStep());
        Assert.False(LeaseSource.TakeFeedbackStep());
        Assert.Equal(0, LeaseSource.FeedbackStepsLeft);

        LeaseSource.NoteFeedbackGrant(5, null);
        // A negative limit clamps the budget to 0.
        LeaseSource.TightenFeedbackSteps(-3);
        Assert.Equal(0, LeaseSource.FeedbackStepsLeft);
    }

    [Fact]
    public void RaisesCallEverySubscriberAndAggregateTheThrows()
    {
        var change = new LeaseTierChange("a", "b", 2, 3, null, null);
        int calls = 0;
        Action ok = () => calls++;
        Action bad = () => { calls++; throw new InvalidOperationException(); };
        Action<LeaseTierChange> okTier = c => { Assert.Same(change, c); calls++; };
        Action<LeaseTierChange> badTier = c => bad();
        // With no subscribers, a raise returns null rather than an exception.
        Assert.Null(LeaseSource.RaiseLeaseRestored());
        Assert.Throws<ArgumentNullException>(() => LeaseSource.RaiseTierChanged(null));
        // bad is subscribed twice around ok. Each raise calls all three subscribers and returns an
        // aggregate holding both throws: 3 + 3 = 6 calls.
        LeaseSource.LeaseRestored += bad; LeaseSource.LeaseRestored += ok; LeaseSource.LeaseRestored += bad;
        LeaseSource.TierChanged += badTier; LeaseSource.TierChanged += okTier; LeaseSource.TierChanged += badTier;
        try
        {
            Assert.Equal(2, LeaseSource.RaiseLeaseRestored().InnerExceptions.Count);
            Assert.Equal(2, LeaseSource.RaiseTierChanged(change).InnerExceptions.Count);
            Assert.Equal(6, calls);
            // Removing both bad entries leaves only ok, so raises return null and add 2 calls,
            // making 8.
            LeaseSource.LeaseRestored -= bad; LeaseSource.LeaseRestored -= bad;
            LeaseSource.TierChanged -= badTier; LeaseSource.TierChanged -= badTier;
            Assert.Null(LeaseSource.RaiseLeaseRestored());
            Assert.Null(LeaseSource.RaiseTierChanged(change));
            Assert.Equal(8, calls);
        }
        finally
        {
            LeaseSource.LeaseRestored -= bad; LeaseSource.LeaseRestored -= ok; LeaseSource.LeaseRestored -= bad;
            LeaseSource.TierChanged -= badTier; LeaseSource.TierChanged -= okTier; LeaseSource.TierChanged -= badTier;
        }
    }
}

/// <summary>The native test caps are process-wide: one class, released before and after.</summary>
public class LicenseCapsTests : IDisposable
{
    public LicenseCapsTests() => LicenseCaps.ReleaseTestCaps();
    public void Dispose() => LicenseCaps.ReleaseTestCaps();

    /// <summary>
    /// With no lease, a step is refused as LeaseExpired.
    /// </summary>
    [Fact]
    public void ConsumeStepNeverGrants() => Assert.Equal(StepGrant.LeaseExpired, LicenseCaps.ConsumeStep(0));

    [Fact]
    public void StepGrantMapsOnlyTheKnownCodes()
    {
        // Codes 1, 0, -1 and -2 map in that order. Any other code, such as 2 or -3, throws.
        Assert.Equal(new[] { StepGrant.Granted, StepGrant.CapReached, StepGrant.LeaseExpired, StepGrant.LeaseStepsExhausted },
            new[] { 1, 0, -1, -2 }.Select(LicenseCaps.StepGrantOf));
        Assert.Throws<InvalidOperationException>(() => LicenseCaps.StepGrantOf(2));
        Assert.Throws<InvalidOperationException>(() => LicenseCaps.StepGrantOf(-3));
    }

    [Fact]
    public void TestCapsOnlyTightenAndReleaseOpensThem()
    {
        // The first tightening succeeds. Looser limits return false and leave 8, 100 and 50 in
        // place.
        Assert.True(LicenseCaps.TightenForTest(8, 100));
        Assert.True(LicenseCaps.TightenLeaseStepsForTest(50));
        Assert.False(LicenseCaps.TightenForTest(16, 200));
        Assert.False(LicenseCaps.TightenLeaseStepsForTest(60));
        Assert.Equal((8, 100, 50L), (LicenseCaps.ResolutionCapRatio, LicenseCaps.StepCap, LicenseCaps.LeaseStepsLeft));
        Assert.True(LicenseCaps.HasResolutionCap && LicenseCaps.HasStepCap);
        Assert.NotEqual(StepGrant.Granted, LicenseCaps.ConsumeStep(0));

        // Releasing returns the caps to 0, 0 and -1, and both Has flags read false.
        LicenseCaps.ReleaseTestCaps();
        Assert.Equal((0, 0, -1L), (LicenseCaps.ResolutionCapRatio, LicenseCaps.StepCap, LicenseCaps.LeaseStepsLeft));
        Assert.False(LicenseCaps.HasResolutionCap || LicenseCaps.HasStepCap);
    }
}
