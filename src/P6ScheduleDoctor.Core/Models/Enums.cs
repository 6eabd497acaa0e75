namespace P6ScheduleDoctor.Core.Models;

/// <summary>Kind of automatic fix.</summary>
public enum FixCategory
{
    /// <summary>
    /// Underlying values follow this order, so new categories belong at the end if the numbers are
    /// stored.
    /// </summary>
    NegativeLags, HardConstraints, FutureActuals, PobsPollution, OrphanedRisks, UnusedCalendars,
    OpenStarts, OpenEnds, SfRelationships, DuplicateRelationships, HighLags
}

/// <summary>How safe a fix is to apply without a planner's review.</summary>
public enum FixSafety
{
    Safe,
    Recommended,
    Caution,
    Logic,
    /// <summary>
    /// RequiresUserApproval shares this value, so a switch cannot list both. ToString on the value
    /// may return either name.
    /// </summary>
    Review,
    /// <summary>
    /// ManualReview shares this value, with the same switch and ToString caveats as Review.
    /// </summary>
    ManualOnly,
    /// <summary>Same value as <see cref="Review"/>: the fix needs the user's approval.</summary>
    RequiresUserApproval = Review,
    /// <summary>Same value as <see cref="ManualOnly"/>: the fix is left to the planner.</summary>
    ManualReview = ManualOnly
}

/// <summary>Severity of a failed health check.</summary>
public enum IssueSeverity { Critical, Warning, Info }

/// <summary>Health score band (90 / 75 / 60 / 40).</summary>
public enum HealthGrade { Excellent, Good, Fair, Poor, Critical }

/// <summary>Where EVA takes its costs from.</summary>
public enum EvaDataSource { ResourceAssignments, ActivityCosts, DurationBased }

/// <summary>How earned value is credited to activities in progress.</summary>
public enum EarnedValueMethod { PercentComplete, PhysicalPercent, Fixed50_50, Fixed0_100 }

/// <summary>Confidence in EVA figures, from the data source.</summary>
public enum EvaConfidence { High, Medium, Approximate }

/// <summary>Schedule or cost performance status.</summary>
public enum EvaStatus { OnTrack, Caution, Behind, Critical }

/// <summary>Direction of the health score over snapshots.</summary>
public enum TrendDirection { Improving, Stable, Deteriorating }

/// <summary>Severity of a trend alert.</summary>
public enum AlertSeverity { Critical, Warning, Info }
