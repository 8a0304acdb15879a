using System;
using Hi.Licenses;
using Xunit;

namespace Hi.Tests;

/// <summary>
/// UsageMeter is process-wide, so every test of it lives in this one class, which xunit runs in
/// order; each starts from a reset meter with a clock the test moves.
/// </summary>
public class UsageMeterTests : IDisposable
{
    static readonly DateTime Start = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
    DateTime now = Start;

    public UsageMeterTests()
    {
        UsageMeter.ResetForTest();
        UsageMeter.UtcNow = () => now;
        UsageMeter.Enabled = true;
    }

    public void Dispose()
    {
        UsageMeter.Enabled = false;
        UsageMeter.ResetForTest();
    }

    [Fact]
    public void GrantedStepsAndPlayResetAreHandedOutAsOneClosedReport()
    {
        UsageMeter.StepGranted();
        now = Start.AddSeconds(30.7);
        UsageMeter.StepGranted();
        UsageMeter.PlayReset();

        var pending = UsageMeter.TakePending(true);

        Assert.Equal(2, pending.Steps);
        var report = Assert.Single(pending.Closed);
        Assert.Equal(2u, report.Steps);
        Assert.Equal(1u, report.PlaySeq);
        Assert.True(report.PlayClosed);
        Assert.Equal(Start, report.PeriodStartUtc);
        Assert.Equal(Start.AddSeconds(30), report.PeriodEndUtc);
        Assert.Equal(2u, UsageMeter.Snapshot().PlaySeq);
    }
}
