/*
 * Describes the differences between two schedule files, FileA and FileB. It holds activity and
 * relationship lists split by change kind, critical-path, float and constraint summaries, and
 * duplicate activity IDs found in either file. TotalChanges adds up only the five activity and
 * relationship lists. A modified activity therefore counts once however many FieldChanges it
 * carries, and the critical-path, float, constraint and duplicate data add nothing to it.
 */
using System;
using System.Collections.Generic;

namespace P6ScheduleDoctor.Core.Models;

public class ComparisonReport
{
    public string FileA { get; set; } = string.Empty;
    public string FileB { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; } = DateTime.Now;
    public string ProjectName { get; set; } = string.Empty;

    // Activity changes
    public List<ActivityChange> AddedActivities { get; set; } = new();
    public List<ActivityChange> RemovedActivities { get; set; } = new();
    public List<ActivityChange> ModifiedActivities { get; set; } = new();

    // Relationship changes
    public List<RelationshipChange> AddedRelationships { get; set; } = new();
    public List<RelationshipChange> RemovedRelationships { get; set; } = new();

    // Critical path changes
    public CriticalPathComparison CriticalPath { get; set; } = new();

    // Float distribution change
    public FloatComparison FloatSummary { get; set; } = new();

    // Constraint changes
    public ConstraintComparison ConstraintSummary { get; set; } = new();

    // Duplicate activity ID detection
    public List<string> DuplicateIdsInA { get; set; } = new();
    /// <summary>
    /// HasDuplicateWarning becomes true as soon as either of these lists holds a single ID.
    /// </summary>
    public List<string> DuplicateIdsInB { get; set; } = new();

    // Summary
    public int TotalChanges => AddedActivities.Count + RemovedActivities.Count + ModifiedActivities.Count
                             + AddedRelationships.Count + RemovedRelationships.Count;
    public bool HasDuplicateWarning => DuplicateIdsInA.Count > 0 || DuplicateIdsInB.Count > 0;
}

public class ActivityChange
{
    public string ActivityId { get; set; } = string.Empty;
    public string ActivityName { get; set; } = string.Empty;
    public string ChangeType { get; set; } = string.Empty; // Added, Removed, Modified
    /// <summary>
    /// Each FieldChange carries its old and new values as text. NumericDelta is nullable, so a
    /// change can have no numeric difference attached.
    /// </summary>
    public List<FieldChange> FieldChanges { get; set; } = new();
}

public class FieldChange
{
    public string FieldName { get; set; } = string.Empty;
    public string OldValue { get; set; } = string.Empty;
    public string NewValue { get; set; } = string.Empty;
    public double? NumericDelta { get; set; }
}

public class RelationshipChange
{
    public string PredecessorId { get; set; } = string.Empty;
    public string SuccessorId { get; set; } = string.Empty;
    public string RelationType { get; set; } = string.Empty;
    public double Lag { get; set; }
    public string ChangeType { get; set; } = string.Empty; // Added, Removed
}

/// <summary>
/// Each A/B pair holds the same measure taken from one side. The two ID lists name activities that
/// entered or left the critical set.
/// </summary>
public class CriticalPathComparison
{
    public int CriticalActivitiesA { get; set; }
    public int CriticalActivitiesB { get; set; }
    public double? ProjectFloatChangeHours { get; set; }
    public List<string> NewCriticalActivities { get; set; } = new();
    public List<string> RemovedFromCritical { get; set; } = new();
}

/// <summary>
/// Holds raw values for each side only. Any difference has to be computed from the pairs, since
/// this class derives none.
/// </summary>
public class FloatComparison
{
    public double AvgFloatA { get; set; }
    public double AvgFloatB { get; set; }
    public int HighFloatCountA { get; set; }
    public int HighFloatCountB { get; set; }
    public int NegativeFloatCountA { get; set; }
    public int NegativeFloatCountB { get; set; }
}

/// <summary>
/// Holds counts for each side, plus ID lists for activities that gained or lost a hard constraint
/// or whose constraint type changed.
/// </summary>
public class ConstraintComparison
{
    public int HardConstraintsA { get; set; }
    public int HardConstraintsB { get; set; }
    public int SoftConstraintsA { get; set; }
    public int SoftConstraintsB { get; set; }
    public List<string> NewHardConstraintIds { get; set; } = new();
    public List<string> RemovedHardConstraintIds { get; set; } = new();
    public List<string> ConstraintTypeChangedIds { get; set; } = new();
}
