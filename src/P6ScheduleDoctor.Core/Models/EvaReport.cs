/*
 * Holds an earned value analysis. It contains a project-wide EvaSummary, the same EvaSummary shape
 * reused for each WBS row, per-activity items with top cost and schedule variance lists, and a
 * narrative EvaAssessment. The data-source label, confidence level and confidence label all derive
 * from DataSource, so that one property decides how the result is described. HasMeaningfulData
 * depends only on the summary's BAC.
 */
using System;
using System.Collections.Generic;

namespace P6ScheduleDoctor.Core.Models;

public class EvaReport
{
    public string ProjectName { get; set; } = string.Empty;
    public DateTime? DataDate { get; set; }
    public DateTime? PlannedStart { get; set; }
    public DateTime? PlannedFinish { get; set; }
    public DateTime GeneratedAt { get; set; } = DateTime.Now;

    public EvaSummary Summary { get; set; } = new();
    public List<EvaSummary> WbsBreakdown { get; set; } = new();
    /// <summary>
    /// Activities holds the per-activity figures. The two Top lists are separate lists of the same
    /// item type, and this class does not derive them from Activities.
    /// </summary>
    public List<EvaActivityItem> Activities { get; set; } = new();
    public List<EvaActivityItem> TopCostVariances { get; set; } = new();
    public List<EvaActivityItem> TopScheduleVariances { get; set; } = new();
    public EvaAssessment Assessment { get; set; } = new();

    public EvaDataSource DataSource { get; set; }
    public EarnedValueMethod Method { get; set; }
    public TimeSpan AnalysisDuration { get; set; }
    /// <summary>
    /// A BAC of zero or below makes the report count as having no meaningful data. This includes
    /// the default of an unset summary.
    /// </summary>
    public bool HasMeaningfulData => Summary.BAC > 0;

    public string DataSourceLabel => DataSource switch
    {
        EvaDataSource.ResourceAssignments => "Resource Assignment Costs",
        EvaDataSource.ActivityCosts => "Activity-Level Costs",
        EvaDataSource.DurationBased => "Duration-Based (no cost data)",
        _ => "Unknown"
    };

    /// <summary>
    /// ResourceAssignments maps to High and ActivityCosts to Medium. DurationBased, or any other
    /// value, maps to Approximate, and ConfidenceLabel turns that level into display text.
    /// </summary>
    public EvaConfidence Confidence => DataSource switch
    {
        EvaDataSource.ResourceAssignments => EvaConfidence.High,
        EvaDataSource.ActivityCosts => EvaConfidence.Medium,
        _ => EvaConfidence.Approximate
    };

    public string ConfidenceLabel => Confidence switch
    {
        EvaConfidence.High => "🟢 High — Based on resource assignment costs",
        EvaConfidence.Medium => "🟡 Medium — Based on activity-level costs",
        EvaConfidence.Approximate => "🔴 Approximate — No cost data, using duration estimates",
        _ => "Unknown"
    };
}

public class EvaSummary
{
    // WBS identification
    public int WbsId { get; set; }
    public string Name { get; set; } = string.Empty;

    // Activity counts
    public int ActivityCount { get; set; }
    public int CompletedCount { get; set; }
    public int InProgressCount { get; set; }

    // Base metrics
    public double BAC { get; set; }
    public double PV { get; set; }
    public double EV { get; set; }
    public double AC { get; set; }
    public double ETC { get; set; }

    // Variances
    public double SV { get; set; }
    public double CV { get; set; }

    // Indices
    public double SPI { get; set; }
    public double CPI { get; set; }

    // EAC calculations
    public double EAC_CPI { get; set; }
    /// <summary>
    /// Three EAC figures are stored side by side, and none of them is computed in this class.
    /// </summary>
    public double EAC_Combined { get; set; }
    public double EAC_Bottom { get; set; }
    public double ETC_Forecast { get; set; }
    public double VAC { get; set; }
    public double TCPI { get; set; }

    // Progress
    public double PercentComplete { get; set; }
    public double PercentSpent { get; set; }

    // Health indicators
    public string SpiStatus => SPI >= 1.0 ? "✅" : SPI >= 0.95 ? "⚠️" : "🔴";
    /// <summary>
    /// Works like SpiStatus above: 1.0 or more shows ✅, 0.95 up to 1.0 shows ⚠️, and below 0.95
    /// shows 🔴. For example, a CPI of 0.97 gives ⚠️, and an unset index of 0 gives 🔴.
    /// </summary>
    public string CpiStatus => CPI >= 1.0 ? "✅" : CPI >= 0.95 ? "⚠️" : "🔴";

    // Variance percentages
    public double SVPercent { get; set; }
    public double CVPercent { get; set; }
}

public class EvaActivityItem
{
    public string ActivityId { get; set; } = string.Empty;
    public string ActivityName { get; set; } = string.Empty;
    public int WbsId { get; set; }
    public string Status { get; set; } = string.Empty;
    public double PercentComplete { get; set; }
    public double BAC { get; set; }
    public double PV { get; set; }
    public double EV { get; set; }
    public double AC { get; set; }
    public double ETC { get; set; }
    public double SV { get; set; }
    public double CV { get; set; }
    public double SPI { get; set; }
    public double CPI { get; set; }
    public double EAC { get; set; }
}

/// <summary>
/// Keeps three status values and four narrative texts. Only OverallStatus feeds the icon and label,
/// and an unlisted status value gives ⚪ and "Unknown".
/// </summary>
public class EvaAssessment
{
    public EvaStatus OverallStatus { get; set; }
    public EvaStatus ScheduleStatus { get; set; }
    public EvaStatus CostStatus { get; set; }
    public string ScheduleNarrative { get; set; } = string.Empty;
    public string CostNarrative { get; set; } = string.Empty;
    public string EacNarrative { get; set; } = string.Empty;
    public string TcpiNarrative { get; set; } = string.Empty;
    public string OverallStatusIcon => OverallStatus switch
    {
        EvaStatus.OnTrack => "✅",
        EvaStatus.Caution => "⚠️",
        EvaStatus.Behind => "🟡",
        EvaStatus.Critical => "🔴",
        _ => "⚪"
    };
    public string OverallStatusLabel => OverallStatus switch
    {
        EvaStatus.OnTrack => "On Track",
        EvaStatus.Caution => "Caution",
        EvaStatus.Behind => "Behind",
        EvaStatus.Critical => "Critical",
        _ => "Unknown"
    };
}
