/*
 * Describes how a project's schedule quality changes across several analysed files. Each file gets
 * a TrendSnapshot with its health, DCMA and activity metrics, per-check points and deltas from the
 * snapshot before it. The report adds first-versus-last deltas, an overall direction, lists of
 * improved and deteriorated check IDs, and alerts. All values are stored as set, except the icon
 * properties, which are derived from a direction, delta or severity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace P6ScheduleDoctor.Core.Models;

public class TrendReport
{
    public string ProjectName { get; set; } = string.Empty;
    /// <summary>
    /// PeriodCount is stored separately from Snapshots and is not derived from its Count.
    /// </summary>
    public int PeriodCount { get; set; }
    public DateTime FirstDate { get; set; }
    public DateTime LastDate { get; set; }
    public List<TrendSnapshot> Snapshots { get; set; } = new();

    // Summary deltas (first vs last)
    public int HealthScoreTrend { get; set; }
    public int DcmaPassedTrend { get; set; }
    public int CriticalActivityTrend { get; set; }
    public int HighFloatTrend { get; set; }
    public int NegativeLagTrend { get; set; }

    public TrendDirection OverallDirection { get; set; }
    /// <summary>
    /// Any direction outside the three named values shows ⚪.
    /// </summary>
    public string DirectionIcon => OverallDirection switch
    {
        TrendDirection.Improving => "📈",
        TrendDirection.Deteriorating => "📉",
        TrendDirection.Stable => "➡️",
        _ => "⚪"
    };

    // Per-check trend (which checks improved/deteriorated/stayed)
    public List<string> ImprovedChecks { get; set; } = new();
    public List<string> DeterioratedChecks { get; set; } = new();

    // Alerts — things that crossed a threshold between consecutive runs
    public List<TrendAlert> Alerts { get; set; } = new();
}

public class TrendSnapshot
{
    public DateTime DataDate { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ProjectName { get; set; } = string.Empty;
    public int HealthScore { get; set; }
    /// <summary>
    /// HealthGrade here is plain text, not the HealthGrade enum that HealthReport uses.
    /// </summary>
    public string HealthGrade { get; set; } = string.Empty;
    public int FailedChecks { get; set; }
    public int DcmaPassed { get; set; }
    public int DcmaTotal { get; set; }
    public bool DcmaOverallPass { get; set; }

    // Key metrics for trend tracking
    public int TotalActivities { get; set; }
    public int CompletedActivities { get; set; }
    public int InProgressActivities { get; set; }
    public int NotStartedActivities { get; set; }
    public int TotalRelationships { get; set; }
    public int NegativeLagCount { get; set; }
    public int NonFsCount { get; set; }
    public int LaggedRelationships { get; set; }
    public int CriticalActivities { get; set; }
    public int HighFloatActivities { get; set; }
    public int NegativeFloatActivities { get; set; }
    public double AvgFloatDays { get; set; }
    public int HardConstraints { get; set; }
    public double OverallPercentComplete { get; set; }

    // Individual check results for detailed trend
    public List<TrendCheckPoint> CheckResults { get; set; } = new();

    // Deltas from previous snapshot (empty for first)
    public int HealthScoreDelta { get; set; }
    /// <summary>
    /// These deltas are ints and a double, so they default to 0 when unset. A first snapshot with
    /// no deltas set therefore shows ➡️ in DeltaIcon.
    /// </summary>
    public int DcmaPassedDelta { get; set; }
    public int ActivityCountDelta { get; set; }
    public int CriticalDelta { get; set; }
    public double CompletionDelta { get; set; }

    /// <summary>
    /// Example: a delta of +3 shows 📈, −2 shows 📉, and 0 shows ➡️.
    /// </summary>
    public string DeltaIcon => HealthScoreDelta > 0 ? "📈" : HealthScoreDelta < 0 ? "📉" : "➡️";
}

/// <summary>
/// A reduced per-check record that holds the value, pass flag and affected count but not the
/// activity IDs.
/// </summary>
public class TrendCheckPoint
{
    public string CheckId { get; set; } = string.Empty;
    public double Value { get; set; }
    public bool Passed { get; set; }
    public int AffectedCount { get; set; }
}

public class TrendAlert
{
    /// <summary>
    /// Info alerts show ℹ️, and any unlisted severity shows ⚪.
    /// </summary>
    public AlertSeverity Severity { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Metric { get; set; } = string.Empty;
    public string SeverityIcon => Severity switch
    {
        AlertSeverity.Critical => "🔴",
        AlertSeverity.Warning => "🟡",
        AlertSeverity.Info => "ℹ️",
        _ => "⚪"
    };
}
