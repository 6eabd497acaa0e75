/*
 * Gathers the results of a schedule health check run: an overall score and grade set by the
 * producer, the HealthCheckResult list, and file and project totals. Issue groups and summary
 * counts are filtered again from Checks on each read. Each read builds a new list, so editing a
 * returned list does not change Checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace P6ScheduleDoctor.Core.Models;

public class HealthReport
{
    public int OverallScore { get; set; }
    public HealthGrade Grade { get; set; }

    public string GradeLabel => Grade switch
    {
        HealthGrade.Excellent => "Excellent",
        HealthGrade.Good => "Good",
        HealthGrade.Fair => "Fair",
        HealthGrade.Poor => "Poor",
        HealthGrade.Critical => "Critical",
        _ => "Unknown"
    };

    public List<HealthCheckResult> Checks { get; set; } = new();

    // Categorized issues
    public List<HealthCheckResult> CriticalIssues => Checks.Where(c => c.Severity == IssueSeverity.Critical && !c.Passed).ToList();
    /// <summary>
    /// Like CriticalIssues above, these lists hold failed checks only. A passed check of any
    /// severity appears only in PassedChecks.
    /// </summary>
    public List<HealthCheckResult> Warnings => Checks.Where(c => c.Severity == IssueSeverity.Warning && !c.Passed).ToList();
    public List<HealthCheckResult> InfoItems => Checks.Where(c => c.Severity == IssueSeverity.Info && !c.Passed).ToList();
    public List<HealthCheckResult> PassedChecks => Checks.Where(c => c.Passed).ToList();

    // Summary stats
    public int TotalChecks => Checks.Count;
    public int PassedCount => PassedChecks.Count;
    /// <summary>
    /// Example: 20 checks with 15 passed gives 5 failed.
    /// </summary>
    public int FailedCount => TotalChecks - PassedCount;
    /// <summary>
    /// An activity flagged by several failed checks is counted once. For example, A1 in two failed
    /// checks and A2 in one gives 2.
    /// </summary>
    public int AffectedActivitiesCount => Checks
        .Where(c => !c.Passed)
        .SelectMany(c => c.AffectedActivityIds)
        .Distinct()
        .Count();

    /// <summary>
    /// Defaults to 44 unless the producer overrides it.
    /// </summary>
    public int HighDurationDays { get; set; } = 44;

    public TimeSpan AnalysisDuration { get; set; }
    public DateTime GeneratedAt { get; set; } = DateTime.Now;
    public string FileName { get; set; } = string.Empty;
    public string FileSize { get; set; } = string.Empty;
    public int TotalActivities { get; set; }
    public int TotalRelationships { get; set; }
    public int ProjectCount { get; set; }
}

public class HealthCheckResult
{
    public string CheckId { get; set; } = string.Empty;
    public string CheckName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public IssueSeverity Severity { get; set; }
    public bool Passed { get; set; }
    public double Value { get; set; }
    public double Threshold { get; set; }
    public string Unit { get; set; } = "%";
    /// <summary>
    /// A read-only count of AffectedActivityIds, so it cannot drift from the list.
    /// </summary>
    public int AffectedCount => AffectedActivityIds.Count;
    public List<string> AffectedActivityIds { get; set; } = new();
    public int Weight { get; set; } = 10;
    public string Recommendation { get; set; } = string.Empty;

    public string StatusIcon => Passed ? "✅" : Severity switch
    {
        IssueSeverity.Critical => "🔴",
        IssueSeverity.Warning => "🟡",
        IssueSeverity.Info => "🔵",
        _ => "⚪"
    };

    public string FormattedValue => Unit switch
    {
        "%" => $"{Value:F1}%",
        "count" => $"{Value:F0}",
        "ratio" => $"{Value:F2}",
        _ => $"{Value:F0}"
    };

    /// <summary>
    /// Only the "ratio" unit prints a ≥ bound; "%", "count" and any other unit print ≤.
    /// </summary>
    public string FormattedThreshold => Unit switch
    {
        "%" => $"≤ {Threshold:F0}%",
        "count" => $"≤ {Threshold:F0}",
        "ratio" => $"≥ {Threshold:F2}",
        _ => $"≤ {Threshold:F0}"
    };
}
