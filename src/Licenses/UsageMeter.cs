using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;

namespace Hi.Licenses;

/// <summary>
/// A process-wide, thread-safe usage counter the app-side reporter reads. Collection stays off until
/// <see cref="Enabled"/> is set. Steps, feedback steps and counted feature ids are gathered into usage
/// reports, one open at a time, each spanning at most 60 minutes. Closed reports are handed out by
/// <see cref="TakePending"/> and can be handed back with <see cref="ReopenOnFailure"/>.
/// </summary>
public static class UsageMeter {
    /// <summary>Longest period a single usage report may span.</summary>
    private static readonly TimeSpan MaxReportPeriod = TimeSpan.FromMinutes(60);

    private static readonly object Sync = new();
    private static readonly List<UsageReportDraft> ClosedReports = new();

    /// <summary>Total granted steps since the last <see cref="TakePending"/> drained the counter.</summary>
    private static long pendingSteps;

    /// <summary>Feedback steps counted since the last <see cref="TakePending"/> drained the counter.</summary>
    private static long pendingFeedbackSteps;

    private static volatile string? appSessionId;
    private static volatile bool enabled;

    /// <summary>The report currently being filled, if any.</summary>
    private static UsageReportDraft? openReport;

    /// <summary>True once the open report has taken the play snapshot.</summary>
    private static bool openReportHasSnapshot;

    /// <summary>
    /// Whether usage counting and report collection are active.
    /// </summary>
    public static bool Enabled {
        get => enabled;
        set {
            // The session id is created before collection turns on, so the first report already
            // has it.
            if (value && appSessionId == null) {
                EnsureAppSessionId();
            }
            enabled = value;
        }
    }
    private static volatile bool collectReports = true;
    /// <summary>Master switch for report collection. Default <c>true</c>.</summary>
    public static bool CollectReports { get => collectReports; set => collectReports = value; }
    /// <summary>
    /// The field is volatile so that a clock swapped by a test is seen by all threads.
    /// </summary>
    private static volatile Func<DateTime>
    clock = SystemUtcNow;
    /// <summary>Injectable wall clock, tests-only hook. Defaults to <see cref="DateTime.UtcNow"/>; null restores the default.</summary>
    public static Func<DateTime> UtcNow {
        get => clock;
        set => clock = value ?? SystemUtcNow;
    }
    /// <summary>The app session id, created on first use and kept until restart.</summary>
    public static string AppSessionIdB64u => appSessionId ?? EnsureAppSessionId();

    /// <summary>Current number of feedback steps counted this process, not yet drained by <see cref="TakePending"/>.</summary>
    public static long PendingFeedbackSteps => Interlocked.Read(ref pendingFeedbackSteps);

    /// <summary>Number of plays already closed; the current play's number is one more.</summary>
    private static uint closedPlays;
    /// <summary>True while the current play has been touched by a granted step or a play speed count.</summary>
    private static bool playTouched;

    /// <summary>
    /// Counts one granted step and, when collecting reports, adds it to the open usage report.
    /// </summary>
    public static void StepGranted() {
        if (!enabled) {
            return;
        }
        _ = Interlocked.Increment(ref pendingSteps);
        if (!collectReports) {
            return;
        }
        var now = NowFloored();
        lock (Sync) {
            var report = GetOpenReport(now);
            // The play number is fixed at the first step of the report and is not changed by later
            // steps.
            report.PlaySeq ??= closedPlays + 1;
            // The step count stops at uint.MaxValue instead of wrapping to zero.
            if (report.Steps < uint.MaxValue) {
                report.Steps++;
            }
            playTouched = true;
        }
    }

    /// <summary>
    /// Called on every play. A reset on a completely untouched play is a no-op; otherwise the open usage report
    /// (if any) is sealed and the next play starts a fresh number.
    /// </summary>
    public static void PlayReset() {
        if (!enabled) {
            return;
        }

        lock (Sync) {
            // An untouched play keeps its number, so repeated resets without any work do not skip
            // play numbers.
            if (!playTouched) {
                return;
            }
            // The report is sealed with PlayClosed true, which marks it as the last piece of this
            // play.
            if (openReport != null) {
                SealOpenReport(playClosed: true);
            }
            ++closedPlays;
            playTouched = false;
        }
    }

    /// <summary>
    /// Records a play snapshot. The workpiece size and resolutions are taken only once per open report;
    /// the flag ids are counted every time.
    /// </summary>
    public static void NotePlay(UsagePlaySnapshot? snapshot) {
        if (!enabled || !collectReports || snapshot is null) {
            return;
        }
        var now = NowFloored();
        lock (Sync) {
            var report = GetOpenReport(now);
            if (!openReportHasSnapshot) {
                // Only a three-element size is taken. It is cloned so that later changes by the
                // caller do not alter the report.
                report.WorkpieceMm = snapshot.WorkpieceMm is { Length: 3 } size ? (uint[])size.Clone() : null;
                report.InitResolutionMm = SanitizeResolution(snapshot.InitResolutionMm);
                report.MachiningResolutionMm = SanitizeResolution(snapshot.MachiningResolutionMm);
                openReportHasSnapshot = true;
            }
            // Flags are counted on every call, unlike the once-per-report size and resolutions.
            if (snapshot.FlagIds is { } flags) {
                foreach (var id in flags) {
                    if (IsKnownId(id)) {
                        AddCount(report, id, null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Records one counted event, optionally with the time spent on it. Ids outside <see cref="UsageFeature.All"/>
    /// are silently ignored. Counting <see cref="UsageFeature.PlaySpeed"/> also marks the current play as touched.
    /// </summary>
    public static void Count(string id, TimeSpan? duration = null) {
        if (!enabled || !collectReports || !IsKnownId(id)) {
            return;
        }
        var now = NowFloored();
        lock (Sync) {
            var report = GetOpenReport(now);
            AddCount(report, id, duration);
        }
    }

    /// <summary>
    /// Counts one feedback step.
    /// </summary>
    public static void FeedbackStepCounted() {
        if (!enabled) {
            return;
        }
        _ = Interlocked.Increment(ref pendingFeedbackSteps);
    }

    /// <summary>
    /// Drains <see cref="pendingSteps"/> and <see cref="pendingFeedbackSteps"/>, and, when <paramref name="closeOpen"/> is true, seals any
    /// open and touched usage report into the closed batch too; an untouched open report is dropped.
    /// </summary>
    public static UsagePending TakePending(bool closeOpen) {
        // The counters are swapped to zero atomically before the lock is taken. Increments that
        // land afterwards go to the next batch and are never lost.
        var steps = Interlocked.Exchange(ref pendingSteps, 0);
        var feedbackSteps = Interlocked.Exchange(ref pendingFeedbackSteps, 0);
        List<UsageReportDraft>
        closed;
        lock (Sync) {
            if (closeOpen) {
                var playClosed = playTouched;
                // A report is sealed only when something was recorded in it or the play was
                // touched. An empty open report is dropped, so no blank reports are uploaded.
                if (openReport != null && (playClosed || openReportHasSnapshot || openReport.Steps > 0 || openReport.Counts is { Count: > 0 })) {
                    SealOpenReport(playClosed);
                }
                else if (openReport != null) {
                    DropOpenReport();
                }
                // The play number advances only for a touched play, which matches PlayReset.
                if (playClosed) {
                    ++closedPlays;
                }
                playTouched = false;
            }
            // The batch is copied before Clear so the caller owns a list that later collection
            // cannot change.
            closed = new(ClosedReports);
            ClosedReports.Clear();
        }
        return new() { Steps = steps, FeedbackSteps = feedbackSteps, Closed = closed };
    }

    /// <summary>
    /// Best-effort re-open after a failed delivery: the drained counters are added back and the closed
    /// reports are put in front of any collected since.
    /// </summary>
    public static void ReopenOnFailure(UsagePending pending) {
        if (pending is null) {
            return;
        }
        // Only positive amounts are added back, so an empty batch changes nothing.
        if (pending.Steps > 0) {
            _ = Interlocked.Add(ref pendingSteps, pending.Steps);
        }
        if (pending.FeedbackSteps > 0) {
            _ = Interlocked.Add(ref pendingFeedbackSteps, pending.FeedbackSteps);
        }
        if (pending.Closed is { Count: > 0 }) {
            lock (Sync) {
                // Returned reports go in front, so older reports stay ahead of ones collected
                // since and upload order is kept.
                ClosedReports.InsertRange(0, pending.Closed);
            }
        }
    }

    /// <summary>
    /// Discards the collected reports and the open report's counts and snapshot without draining the step counters.
    /// </summary>
    public static void ClearCollected() {
        lock (Sync) {
            ClosedReports.Clear();
            if (openReport != null) {
                // Only the counts and the snapshot are cleared. Steps, period and play number
                // stay, and the pending counters are left alone.
                openReport.Counts?.Clear();
                openReport.WorkpieceMm = null;
                openReport.InitResolutionMm = null;
                openReport.MachiningResolutionMm = null;
                openReportHasSnapshot = false;
            }
        }
    }

    /// <summary>
    /// The open report is cloned under the lock, so the returned state is consistent and detached
    /// from the live report.
    /// </summary>
    public static UsageMeterSnapshot Snapshot() {
        lock (Sync) {
            return new() {
                PendingSteps = Interlocked.Read(ref pendingSteps),
                OpenReport = openReport?.Clone(),
                PlaySeq = closedPlays + 1,
                ClosedCount = ClosedReports.Count,
            };
        }
    }

    /// <summary>Full state reset for unit tests. Also restores <see cref="CollectReports"/> to its default (<c>true</c>) and clears the fake clock.</summary>
    public static void ResetForTest() {
        // The counters are reset outside the lock, as they are elsewhere, because they are only
        // touched through Interlocked.
        _ = Interlocked.Exchange(ref pendingSteps, 0);
        _ = Interlocked.Exchange(ref pendingFeedbackSteps, 0);
        lock (Sync) {
            openReport = null;
            openReportHasSnapshot = false;
            playTouched = false;
            closedPlays = 0;
            ClosedReports.Clear();
            appSessionId = null;
        }
        collectReports = true;
        clock = SystemUtcNow;
    }

    private static DateTime SystemUtcNow() => DateTime.UtcNow;

    /// <summary>
    /// Wall clock in UTC, floored to whole seconds (sub-second parts are truncated, never rounded).
    /// </summary>
    private static DateTime NowFloored() {
        var raw = clock();
        // Local times from an injected clock are converted first, so all report periods are in
        // UTC. Unspecified kinds are taken as UTC unchanged.
        if (raw.Kind == DateTimeKind.Local) {
            raw = raw.ToUniversalTime();
        }
        // Ticks are truncated to the second. For example, 12:00:05.900 becomes 12:00:05.
        return new(raw.Ticks - raw.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    private static string EnsureAppSessionId() {
        lock (Sync) {
            // The lock ensures that concurrent first uses all see the same id.
            return appSessionId ??= NewId();
        }
    }

    private static string NewId() {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        // Sixteen random bytes give a 22-character URL-safe base64 string without padding.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Unknown ids are dropped here so they never even enter a report.</summary>
    private static bool IsKnownId(string? id) => id is not null && UsageFeature.All.Contains(id);

    /// <summary>
    /// NaN, infinities and negative values become null, so a report only carries finite,
    /// non-negative resolutions.
    /// </summary>
    private static double? SanitizeResolution(double? value) => value is { } v && double.IsFinite(v) && v >= 0 ? v : null;

    private static uint Saturate(long value) => value > int.MaxValue ? int.MaxValue : (uint)value;

    /// <summary>
    /// Returns the open report, sealing it first if it has run past the 60-minute cap. The cap is
    /// checked against the period's start.
    /// </summary>
    private static UsageReportDraft GetOpenReport(DateTime now) {
        // A report whose start is more than 60 minutes ago is sealed as a piece of the same play,
        // with PlayClosed false. For example, a report started at 10:00:00 is split at 11:00:01.
        // The successor keeps the play number and, if a snapshot was taken, a copy of it, so every
        // piece of a long play carries the same context.
        if (openReport != null && now - openReport.PeriodStartUtc > MaxReportPeriod) {
            var stalled = openReport;
            var wasTouched = openReportHasSnapshot;
            SealOpenReport(playClosed: false);
            openReport = StartReport(now);
            openReport.PlaySeq = stalled.PlaySeq;
            if (wasTouched) {
                // The array is cloned so that the sealed report and its successor never share one
                // array.
                openReport.WorkpieceMm = stalled.WorkpieceMm is null ? null : (uint[])stalled.WorkpieceMm.Clone();
                openReport.InitResolutionMm = stalled.InitResolutionMm;
                openReport.MachiningResolutionMm = stalled.MachiningResolutionMm;
                openReportHasSnapshot = true;
            }
        }

        if (openReport == null) {
            openReport = StartReport(now);
        }
        else if (now > openReport.PeriodEndUtc) {
            // The end only ever moves forward to the latest event, and it is held at start plus 60
            // minutes.
            openReport.PeriodEndUtc = ClampPeriodEnd(openReport.PeriodStartUtc, now);
        }

        return openReport;
    }

    private static UsageReportDraft StartReport(DateTime start) {
        openReportHasSnapshot = false;
        // The session id is created here as well, so a report always has one even if Enabled did
        // not create it.
        return new() { ReportId = NewId(), AppSessionId = appSessionId ??= NewId(), PeriodStartUtc = start, PeriodEndUtc = start };
    }

    private static DateTime ClampPeriodEnd(DateTime start, DateTime end) {
        if (end < start) {
            return start;
        }
        return end - start <= MaxReportPeriod ? end : start + MaxReportPeriod;
    }

    private static void SealOpenReport(bool playClosed) {
        openReport!.PlayClosed = playClosed;
        // This clamps again so that a sealed report never spans more than the cap, even if the end
        // was set elsewhere.
        openReport.PeriodEndUtc = ClampPeriodEnd(openReport.PeriodStartUtc, openReport.PeriodEndUtc);
        ClosedReports.Add(openReport);
        DropOpenReport();
    }

    private static void DropOpenReport() {
        openReport = null;
        openReportHasSnapshot = false;
    }

    private static void AddCount(UsageReportDraft report, string id, TimeSpan? duration) {
        report.Counts ??= new(StringComparer.Ordinal);
        // A missing entry, or one stored as null, is replaced by a fresh count before it is
        // incremented.
        if (!report.Counts.TryGetValue(id, out var count) || count == null) {
            report.Counts[id] = count = new();
        }
        count.N = Saturate(count.N + 1);
        if (duration is { } span && span > TimeSpan.Zero) {
            // Time is rounded up to whole seconds, so 1.2 s adds 2. A zero or negative duration
            // still counts the event but adds no seconds.
            count.S = Saturate(count.S + (long)Math.Ceiling(span.TotalSeconds));
        }

        // Counting play speed touches the play just as a granted step does, so the next reset
        // seals and advances it.
        if (id == UsageFeature.PlaySpeed) {
            report.PlaySeq ??= closedPlays + 1;
            playTouched = true;
        }
    }
}
