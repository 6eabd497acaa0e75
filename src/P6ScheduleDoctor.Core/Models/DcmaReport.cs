/*
 * Collects the DCMA metric results for one project. Pass counts and a percentage score are derived
 * from the Metrics list whenever they are read. Each metric formats its own measured value and
 * threshold for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace P6ScheduleDoctor.Core.Models;

public class DcmaReport
{
    /// <summary>
    /// Set independently of Metrics; nothing here derives it from PassedCount.
    /// </summary>
    public bool OverallPass { get; set; }
    public DateTime? DataDate { get; set; }
    public List<DcmaMetric> Metrics { get; set; } = new();
    public DateTime GeneratedAt { get; set; } = DateTime.Now;
    public string ProjectName { get; set; } = string.Empty;
    public int TotalIncompleteActivities { get; set; }
    public int TotalRelationships { get; set; }

    public int PassedCount => Metrics.Count(m => m.Passed);
    public int FailedCount => Metrics.Count(m => !m.Passed);
    public int TotalMetrics => Metrics.Count;
    /// <summary>
    /// Example: 10 of 14 metrics passing gives 10 / 14 × 100 ≈ 71.4. An empty list returns 0.
    /// </summary>
    public double OverallScore => TotalMetrics > 0
        ? ((double)PassedCount / TotalMetrics) * 100
        : 0;
}

public class DcmaMetric
{
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public double MeasuredValue { get; set; }
    public double Threshold { get; set; }
    public string Unit { get; set; } = "%";
    public int AffectedCount { get; set; }
    public List<string> AffectedActivityIds { get; set; } = new();
    public string Recommendation { get; set; } = string.Empty;
    public bool IsApproximate { get; set; }
    /// <summary>
    /// Only the exact string "min" switches FormattedThreshold to a ≥ sign. Any other value is
    /// treated as an upper bound.
    /// </summary>
    public string ThresholdDirection { get; set; } = "max";

    public string Result => Passed ? "PASS" : "FAIL";
    public string StatusIcon => Passed ? "✅" : "❌";
    /// <summary>
    /// The unit "%" shows one decimal and a percent sign, "ratio" shows two decimals, and any other
    /// unit shows a whole number.
    /// </summary>
    public string FormattedValue => Unit switch
    {
        "%" => $"{MeasuredValue:F1}%",
        "ratio" => $"{MeasuredValue:F2}",
        _ => $"{MeasuredValue:F0}"
    };
    public string FormattedThreshold => ThresholdDirection == "min"
        ? Unit switch
        {
            "ratio" => $"≥ {Threshold:F2}",
            _ => $"≥ {Threshold:F0}%"
        }
        : Unit switch
        {
            "%" => $"≤ {Threshold:F0}%",
            "ratio" => $"≤ {Threshold:F2}",
            _ => $"≤ {Threshold:F0}"
        };
}
