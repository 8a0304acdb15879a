/*
 * Tests drive the process-wide usage meter through its static API and read results back through
 * Snapshot and TakePending. The clock is a lambda over the test's own now field, so each test
 * moves time by assigning that field. The constructor resets the meter, installs the clock and
 * enables it, and Dispose disables and resets it again. Every test records steps, counts or play
 * notes, then checks how reports open, close, split, clear and reopen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// <summary>
    /// The meter reads this field through the lambda installed below, so reassigning it is how a
    /// test moves meter time.
    /// </summary>
    DateTime now = Start;

    public UsageMeterTests()
    {
        UsageMeter.ResetForTest();
        UsageMeter.UtcNow = () => now;
        UsageMeter.Enabled = true;
    }

    public void Dispose()
    {
        // Disabling before the reset leaves no test's state or switch setting behind for the next
        // test.
        UsageMeter.Enabled = false;
        UsageMeter.ResetForTest();
    }

    [Fact]
    public void GrantedStepsAndPlayResetAreHandedOutAsOneClosedReport()
    {
        UsageMeter.StepGranted();
        // 30.7 seconds after Start, yet the closed period is asserted to end at Start + 30 s, so
        // the report's end is stored in whole seconds.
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
        // Closing the play hands out sequence 1 and leaves the meter on sequence 2 for the next
        // play.
        Assert.Equal(2u, UsageMeter.Snapshot().PlaySeq);
    }

    [Fact]
    public void CountRoundsSecondsUpAndIgnoresUnknownIds()
    {
        // This adds 1.2 s, which counts as 2 s.
        UsageMeter.Count(UsageFeature.NcRun, TimeSpan.FromSeconds(1.2));
        UsageMeter.Count(UsageFeature.NcRun);
        UsageMeter.Count(UsageFeature.NcRun, TimeSpan.FromSeconds(-3));
        UsageMeter.Count("NC.RUN");
        UsageMeter.Count(null);

        var open = UsageMeter.Snapshot().OpenReport;
        var count = Assert.Single(open.Counts);
        // N is 3 for the three NcRun calls, and S is 2 because only the 1.2 s call added time: the
        // call without a duration and the negative one added none. The other two ids left no
        // entry.
        Assert.Equal((UsageFeature.NcRun, 3u, 2u), (count.Key, count.Value.N, count.Value.S));
        // Clearing the snapshot's dictionary does not reach the meter, as the next assert shows,
        // so Snapshot hands out a copy.
        open.Counts.Clear();
        Assert.Single(UsageMeter.Snapshot().OpenReport.Counts);
    }

    [Fact]
    public void OnlyPlaySpeedAmongCountsTouchesThePlay()
    {
        UsageMeter.Count(UsageFeature.NcRun);
        UsageMeter.PlayReset();
        // A PlayReset after only an NcRun count closes no report.
        Assert.Equal(0, UsageMeter.Snapshot().ClosedCount);

        UsageMeter.Count(UsageFeature.PlaySpeed);
        UsageMeter.PlayReset();

        var report = Assert.Single(UsageMeter.TakePending(false).Closed);
        // The closed report holds both the NcRun and the PlaySpeed counts.
        Assert.Equal((1u, true, 2), (report.PlaySeq.Value, report.PlayClosed, report.Counts.Count));
        Assert.Equal(2u, UsageMeter.Snapshot().PlaySeq);
    }

    [Fact]
    public void NotePlayTakesTheSnapshotOnceButCountsFlagsEveryTime()
    {
        // None of these values is kept: the workpiece has two sizes, one resolution is NaN and the
        // other negative. The "unknown" flag is dropped as well.
        UsageMeter.NotePlay(new() { WorkpieceMm = [1, 2], InitResolutionMm = double.NaN, MachiningResolutionMm = -1,
            FlagIds = [UsageFeature.PlayPhysics, "unknown"] });
        UsageMeter.NotePlay(new() { WorkpieceMm = [1, 2, 3], InitResolutionMm = 0.5, FlagIds = [UsageFeature.PlayPhysics] });

        var open = UsageMeter.Snapshot().OpenReport;
        Assert.Null(open.WorkpieceMm);
        Assert.Null(open.InitResolutionMm);
        Assert.Null(open.MachiningResolutionMm);
        // The second, valid snapshot was ignored, yet PlayPhysics was counted by both calls.
        Assert.Equal(2u, Assert.Single(open.Counts).Value.N);
    }

    [Fact]
    public void ALongReportIsSplitKeepingPlayAndSnapshot()
    {
        uint[] size = [10, 20, 30];
        UsageMeter.StepGranted();
        UsageMeter.NotePlay(new() { WorkpieceMm = size, InitResolutionMm = 0.5, MachiningResolutionMm = 0.1 });
        // Changing the caller's array after NotePlay does not change the stored sizes asserted
        // below.
        size[0] = 99;
        now = Start.AddHours(1);
        UsageMeter.StepGranted();
        // A step at exactly one hour past the start does not yet split the report.
        Assert.Equal(0, UsageMeter.Snapshot().ClosedCount);
        now = Start.AddHours(1).AddSeconds(1);
        UsageMeter.Count(UsageFeature.NcRun);

        var piece = Assert.Single(UsageMeter.TakePending(false).Closed);
        // One second past the hour, the count splits the report: the piece keeps both steps and
        // ends at the hour, and its play stays open.
        Assert.Equal((2u, false, Start.AddHours(1)), (piece.Steps, piece.PlayClosed, piece.PeriodEndUtc));
        Assert.Equal(new uint[] { 10, 20, 30 }, piece.WorkpieceMm);
        piece.WorkpieceMm[1] = 0;
        var open = UsageMeter.Snapshot().OpenReport;
        // The new open report starts at the splitting event and keeps play sequence 1. Changing
        // the piece's array just before does not alter the open report's sizes.
        Assert.Equal((now, 1u, 1u), (open.PeriodStartUtc, open.PlaySeq.Value, piece.PlaySeq.Value));
        Assert.Equal(new uint[] { 10, 20, 30 }, open.WorkpieceMm);
        foreach (var r in new[] { piece, open })
            Assert.Equal((0.5, 0.1), (r.InitResolutionMm.Value, r.MachiningResolutionMm.Value));
    }

    [Fact]
    public void TakePendingKeepsOrDropsAnUntouchedOpenReport()
    {
        UsageMeter.Count(UsageFeature.NcRun);
        UsageMeter.ClearCollected();

        // After ClearCollected the open report is untouched: TakePending(false) keeps it and
        // TakePending(true) drops it. Neither call advances the play sequence.
        Assert.Empty(UsageMeter.TakePending(false).Closed);
        Assert.NotNull(UsageMeter.Snapshot().OpenReport);
        Assert.Empty(UsageMeter.TakePending(true).Closed);
        var snapshot = UsageMeter.Snapshot();
        Assert.Null(snapshot.OpenReport);
        Assert.Equal(1u, snapshot.PlaySeq);
    }

    [Fact]
    public void ClearCollectedDropsReportsAndSnapshotButNotSteps()
    {
        UsageMeter.StepGranted();
        UsageMeter.PlayReset();
        UsageMeter.StepGranted();
        UsageMeter.NotePlay(new() { WorkpieceMm = [1, 2, 3], FlagIds = [UsageFeature.PlayPhysics] });

        UsageMeter.ClearCollected();

        var snapshot = UsageMeter.Snapshot();
        // The closed report is gone, but both pending steps remain, and the open report keeps the
        // one step made after the PlayReset.
        Assert.Equal((0, 2L, 1u), (snapshot.ClosedCount, snapshot.PendingSteps, snapshot.OpenReport.Steps));
        Assert.Empty(snapshot.OpenReport.Counts);
        Assert.Null(snapshot.OpenReport.WorkpieceMm);
        // With the old snapshot cleared, a later NotePlay may store a new one.
        UsageMeter.NotePlay(new() { WorkpieceMm = [4, 5, 6] });
        Assert.Equal(new uint[] { 4, 5, 6 }, UsageMeter.Snapshot().OpenReport.WorkpieceMm);
    }

    [Fact]
    public void ReopenOnFailurePutsTheBatchBackInFront()
    {
        UsageMeter.StepGranted();
        UsageMeter.FeedbackStepCounted();
        UsageMeter.PlayReset();
        var failed = UsageMeter.TakePending(true);
        UsageMeter.StepGranted();
        UsageMeter.PlayReset();

        UsageMeter.ReopenOnFailure(failed);

        var all = UsageMeter.TakePending(true);
        // The reopened batch is merged with what came after it: 1 + 1 steps, plus the single
        // feedback step.
        Assert.Equal((2L, 1L), (all.Steps, all.FeedbackSteps));
        // The failed batch's report (sequence 1) comes back ahead of the newer one (sequence 2).
        Assert.Equal(new uint?[] { 1, 2 }, all.Closed.Select(r => r.PlaySeq));
    }

    [Fact]
    public void SwitchesStopReportsOrAllCounting()
    {
        UsageMeter.CollectReports = false;
        UsageMeter.StepGranted();
        UsageMeter.Count(UsageFeature.PlaySpeed);
        UsageMeter.NotePlay(new() { WorkpieceMm = [1, 2, 3] });
        var snapshot = UsageMeter.Snapshot();
        // With report collection off, steps still count but no open report is created.
        Assert.Equal((1L, null), (snapshot.PendingSteps, snapshot.OpenReport));

        UsageMeter.CollectReports = true;
        UsageMeter.Enabled = false;
        UsageMeter.StepGranted();
        UsageMeter.FeedbackStepCounted();
        UsageMeter.Count(UsageFeature.PlaySpeed);
        UsageMeter.NotePlay(new() { WorkpieceMm = [1, 2, 3] });
        var pending = UsageMeter.TakePending(true);
        // With the meter disabled, nothing is added: the single step is the one counted earlier
        // while only reports were off.
        Assert.Equal((1L, 0L, 0), (pending.Steps, pending.FeedbackSteps, pending.Closed.Count));
    }

    [Fact]
    public void CloneIsDeepAndCountsStayOrdinal()
    {
        var draft = new UsageReportDraft
        {
            WorkpieceMm = [1, 2, 3],
            Counts = new SortedDictionary<string, UsageCount>(StringComparer.OrdinalIgnoreCase) { ["a"] = new() { N = 1 } },
        };
        // Assigning Counts swaps the given ignore-case comparer for Ordinal, so "A" no longer
        // finds "a".
        Assert.Same(StringComparer.Ordinal, draft.Counts.Comparer);
        Assert.False(draft.Counts.ContainsKey("A"));

        var copy = draft.Clone();
        copy.WorkpieceMm[0] = 9;
        copy.Counts["a"].N = 9;
        // The copy's array and count objects are separate from the draft's.
        Assert.Equal((1u, 1u), (draft.WorkpieceMm[0], draft.Counts["a"].N));
        Assert.Same(StringComparer.Ordinal, copy.Counts.Comparer);
    }
}
