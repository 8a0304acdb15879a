/*
 * Defines the data shapes used for usage metering. These are a fixed set of feature identifier
 * strings, a pair of counters per feature, a report draft whose per-feature counts are always held
 * in an ordinal-sorted dictionary, a snapshot taken when a play session starts, pending step
 * totals with a list of closed drafts, and a meter snapshot. Only the report draft has behaviour:
 * its Counts setter normalises the key order, and Clone makes a deep copy so that changing the
 * copy's array or counters leaves the source draft untouched.
 */
using System;
using System.Collections.Generic;

namespace Hi.Licenses;

public static class UsageFeature
{
    public const string NcRun       = "nc.run";                 //'NC加工'
    public const string OptNc       = "opt.nc";
    public const string ClToNc      = "cl.to-nc";               //'刀到NC'
    public const string GeomDiff    = "geom.diff";              //'几何比对'
    public const string ShotFiles   = "shot.files";             //'影像文件'
    public const string ToolCreate   = "tool.create";
    public const string EquipmentEdit = "equipment.edit";       //'编辑软治具'
    public const string SoftNcBrand   = "softnc.brand";
    public const string ProjectNew    = "project.new";          //'空白项目'
    public const string ProjectLoad   = "project.load";         //'加载项目'
    public const string PlayCollision = "play.collision";       //'碰撞场景'
    public const string PlayPhysics   = "play.physics";         //'铣削模拟'
    public const string PlayMotionFixed       = "play.motion.fixed";
    public const string PlayMotionFeedPerCycle = "play.motion.feed-per-cycle";   //'每转进给'
    public const string PlayMotionFeedPerTooth = "play.motion.feed-per-tooth";   //'每齿进给'
    public const string PlaySpeed     = "play.speed";

    /// <summary>
    /// Holds all sixteen constants above. Ordinal comparison makes membership tests case-sensitive
    /// and independent of culture, so a differently cased key is not recognised.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        NcRun, OptNc, ClToNc, GeomDiff, ShotFiles, ToolCreate,
        ProjectNew, ProjectLoad, EquipmentEdit, SoftNcBrand,
        PlayCollision, PlayPhysics,
        PlayMotionFixed, PlayMotionFeedPerCycle, PlayMotionFeedPerTooth, PlaySpeed
    };
}

/// <summary>
/// Two unsigned counters stored per feature key in UsageReportDraft.Counts. When a draft is cloned,
/// a null entry becomes a counter with both values at zero.
/// </summary>
public sealed class UsageCount
{
    public uint N { get; set; }
    public uint S { get; set; }
}

public sealed class UsageReportDraft
{
    public string                 ReportId       { get; set; }        //'报告标识'
    public string                 AppSessionId   { get; set; }        //'会话标识'
    public uint?                  PlaySeq        { get; set; }        //'播放序号'
    public bool                   PlayClosed     { get; set; }        //'播放闭合'
    public DateTime               PeriodStartUtc { get; set; }        //'起始时刻'
    public DateTime               PeriodEndUtc   { get; set; }        //'终止时刻'
    public uint                   Steps          { get; set; }        //'步数'
    public uint[]                 WorkpieceMm    { get; set; }        //'毛坯'
    public double?                InitResolutionMm        { get; set; } //'初始分辨率mm'
    public double?                MachiningResolutionMm   { get; set; } //'精加工分辨率mm'
    /// <summary>
    /// A dictionary that is null, or that already uses the StringComparer.Ordinal instance, is
    /// stored as the same reference and stays shared with the caller. Any other comparer causes the
    /// entries to be copied into a new ordinal-sorted dictionary, so iteration order is always
    /// ordinal. The initializer writes the backing field directly and starts each draft with an
    /// empty ordinal dictionary.
    /// </summary>
    public SortedDictionary<string, UsageCount> Counts {
        get => field;
        set => field = value is null || ReferenceEquals (value.Comparer, StringComparer.Ordinal) ? value
                       : new SortedDictionary<string, UsageCount> (value, StringComparer.Ordinal);
    } = new SortedDictionary<string, UsageCount> (StringComparer.Ordinal);
    /// <summary>
    /// Returns a new draft with its own workpiece array and its own counter objects. Because the
    /// array elements are uints, cloning the array gives a full copy.
    /// </summary>
    public UsageReportDraft Clone ()
    {
        var a = new UsageReportDraft
        {
            ReportId              = ReportId,
            AppSessionId          = AppSessionId,
            PlaySeq               = PlaySeq,
            PlayClosed            = PlayClosed,
            PeriodStartUtc        = PeriodStartUtc,
            PeriodEndUtc          = PeriodEndUtc,
            Steps                 = Steps,
            WorkpieceMm           = WorkpieceMm is null ? null : (uint[])WorkpieceMm.Clone (),
            InitResolutionMm      = InitResolutionMm,
            MachiningResolutionMm = MachiningResolutionMm,
        };
        // The new draft already holds an empty ordinal dictionary from the initializer. A null
        // source is copied as null; otherwise each entry is added with a fresh UsageCount. Adding
        // cannot hit a duplicate key because the source keys are already unique.
        if (Counts is null)
            a.Counts = null;
        else foreach (var kv in Counts)
            a.Counts.Add (kv.Key, new UsageCount { N = kv.Value?.N ?? 0, S = kv.Value?.S ?? 0 });
        return a;
    }
}

/// <summary>一次播放会话开始时捕获；结束/中断/闭合时消耗。</summary>
public sealed class UsagePlaySnapshot
{
    public uint[]                    WorkpieceMm         { get; set; }   //'毛坯'
    public double?                   InitResolutionMm      { get; set; } //'初始分辨率mm'
    public double?                   MachiningResolutionMm { get; set; } //'精加工分辨率mm'
    public IReadOnlyList<string>     FlagIds               { get; set; } //'功能标签'
}

/// <summary>
/// Closed has no initializer, so it stays null until a list is assigned.
/// </summary>
public sealed class UsagePending
{
    public long                      Steps         { get; set; }        //'步数'
    public long                      FeedbackSteps { get; set; }        //'反馈步数'
    public List<UsageReportDraft>    Closed {
        get => field;
        set => field = value;
    }
}

public sealed class UsageMeterSnapshot
{
    public long            PendingSteps { get; set; }      //'待产步数'
    public UsageReportDraft OpenReport   { get; set; }     //'开口报告'
    /// <summary>
    /// Unlike the draft's nullable PlaySeq, this one is always a value.
    /// </summary>
    public uint            PlaySeq      { get; set; }      //'播放序号'
    public int             ClosedCount  { get; set; }      //'闭合计数'
}
