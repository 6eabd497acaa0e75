/*
 * Builds a change report between two parsed XER schedules, treated as snapshot A and snapshot B.
 * Compare can narrow each side to one project and records duplicate activity IDs. It then runs
 * five private passes in turn, each filling its own section of the shared ComparisonReport:
 * activity changes, relationship changes, critical activities, float statistics and constraints.
 * Activities are matched across files by ActivityId, and relationships by predecessor task,
 * successor task and relation type. Wherever a key repeats, only its first occurrence takes part
 * in the matching.
 */
using P6ScheduleDoctor.Core.Models;

namespace P6ScheduleDoctor.Core.Engines;

/// <summary>
/// Compares two XER file snapshots to detect changes in activities, relationships,
/// float, dates, and critical path between baselines.
/// </summary>
public class ComparisonEngine
{
    public ComparisonReport Compare(XerFile fileA, XerFile fileB, int? projectIdA = null, int? projectIdB = null)
    {
        // Each project filter is independent, so a null id on one side compares every activity and
        // relationship of that file against the filtered other side.
        var listA = (projectIdA.HasValue ? fileA.Activities.Where(a => a.ProjectId == projectIdA.Value) : fileA.Activities).ToList();
        var listB = (projectIdB.HasValue ? fileB.Activities.Where(a => a.ProjectId == projectIdB.Value) : fileB.Activities).ToList();
        var relsA = (projectIdA.HasValue ? fileA.Relationships.Where(r => r.ProjectId == projectIdA.Value) : fileA.Relationships).ToList();
        var relsB = (projectIdB.HasValue ? fileB.Relationships.Where(r => r.ProjectId == projectIdB.Value) : fileB.Relationships).ToList();

        // ProjectName always comes from the first project in file A, even when projectIdA picks
        // another one, and falls back to the file name. The duplicate lists flag IDs whose later
        // copies the keyed passes below drop.
        var report = new ComparisonReport
        {
            FileA = fileA.FileName,
            FileB = fileB.FileName,
            ProjectName = fileA.Projects.FirstOrDefault()?.ProjectName ?? fileA.FileName,
            DuplicateIdsInA = listA.GroupBy(a => a.ActivityId).Where(g => g.Count() > 1).Select(g => g.Key).ToList(),
            DuplicateIdsInB = listB.GroupBy(a => a.ActivityId).Where(g => g.Count() > 1).Select(g => g.Key).ToList()
        };

        // Activity comparison
        CompareActivities(listA, listB, report);

        // Relationship comparison
        CompareRelationships(relsA, relsB, report, fileA, fileB);

        // Critical path comparison
        CompareCriticalPath(listA, listB, report, fileA.ProjectHoursPerDay);

        // Float comparison
        CompareFloat(listA, listB, report, fileA.ProjectHoursPerDay);

        // Constraint comparison
        CompareConstraints(listA, listB, report);

        return report;
    }

    private void CompareActivities(List<XerActivity> listA, List<XerActivity> listB, ComparisonReport report)
    {
        // Grouping before ToDictionary keeps the first activity for each ActivityId, so duplicate
        // IDs do not throw, and their later copies are never compared.
        var dictA = listA.GroupBy(a => a.ActivityId).ToDictionary(g => g.Key, g => g.First());
        var dictB = listB.GroupBy(a => a.ActivityId).ToDictionary(g => g.Key, g => g.First());

        // Added in B
        foreach (var kvp in dictB)
        {
            if (!dictA.ContainsKey(kvp.Key))
            {
                report.AddedActivities.Add(new ActivityChange
                {
                    ActivityId = kvp.Value.ActivityId, ActivityName = kvp.Value.ActivityName, ChangeType = "Added"
                });
            }
        }

        // Removed from A
        foreach (var kvp in dictA)
        {
            if (!dictB.ContainsKey(kvp.Key))
            {
                report.RemovedActivities.Add(new ActivityChange
                {
                    ActivityId = kvp.Value.ActivityId, ActivityName = kvp.Value.ActivityName, ChangeType = "Removed"
                });
            }
        }

        // Modified activities
        foreach (var kvp in dictA)
        {
            // Only IDs present in both snapshots are diffed here; one-sided IDs were already
            // reported as added or removed above.
            if (!dictB.TryGetValue(kvp.Key, out var activityB)) continue;
            var activityA = kvp.Value;

            var changes = DetectFieldChanges(activityA, activityB);
            if (changes.Count > 0)
            {
                report.ModifiedActivities.Add(new ActivityChange
                {
                    ActivityId = activityA.ActivityId, ActivityName = activityA.ActivityName,
                    ChangeType = "Modified", FieldChanges = changes
                });
            }
        }
    }

    /// <summary>
    /// Each helper appends only when its pair of values differs, so the list order follows the call
    /// order below, and an empty list means no tracked field changed.
    /// </summary>
    private List<FieldChange> DetectFieldChanges(XerActivity a, XerActivity b)
    {
        var changes = new List<FieldChange>();

        CompareField(changes, "Status", a.Status, b.Status);
        CompareField(changes, "Activity Name", a.ActivityName, b.ActivityName);
        CompareField(changes, "Activity Type", a.ActivityType, b.ActivityType);

        // Date comparisons
        CompareDateField(changes, "Early Start", a.EarlyStartDate, b.EarlyStartDate);
        CompareDateField(changes, "Early Finish", a.EarlyFinishDate, b.EarlyFinishDate);
        CompareDateField(changes, "Late Start", a.LateStartDate, b.LateStartDate);
        CompareDateField(changes, "Late Finish", a.LateFinishDate, b.LateFinishDate);
        CompareDateField(changes, "Actual Start", a.ActualStartDate, b.ActualStartDate);
        CompareDateField(changes, "Actual Finish", a.ActualFinishDate, b.ActualFinishDate);

        // Numeric comparisons
        CompareNumericField(changes, "Original Duration (days)", a.OriginalDurationDays, b.OriginalDurationDays);
        CompareNumericField(changes, "Remaining Duration (days)", a.RemainingDurationDays, b.RemainingDurationDays);
        CompareNumericField(changes, "Total Float (days)", a.TotalFloatDays, b.TotalFloatDays);
        CompareNumericField(changes, "Free Float (days)", a.FreeFloatDays, b.FreeFloatDays);
        CompareNumericField(changes, "% Complete", a.PercentComplete, b.PercentComplete);

        // Constraint comparisons
        CompareField(changes, "Primary Constraint", a.PrimaryConstraintType, b.PrimaryConstraintType);

        return changes;
    }

    private void CompareField(List<FieldChange> changes, string name, string? valA, string? valB)
    {
        // The comparison ignores case and treats two nulls as equal, but null against an empty
        // string still counts as a change.
        if (!string.Equals(valA, valB, StringComparison.OrdinalIgnoreCase))
            changes.Add(new FieldChange { FieldName = name, OldValue = valA, NewValue = valB });
    }

    private void CompareDateField(List<FieldChange> changes, string name, DateTime? a, DateTime? b)
    {
        // Two missing dates are equal, and one missing date differs from any value. The delta is
        // filled only when both exist, so moving from 2 to 5 of a month gives 3.0 days.
        if (a != b)
        {
            changes.Add(new FieldChange
            {
                FieldName = name,
                OldValue = a?.ToString("yyyy-MM-dd") ?? "(none)",
                NewValue = b?.ToString("yyyy-MM-dd") ?? "(none)",
                NumericDelta = a.HasValue && b.HasValue ? (b.Value - a.Value).TotalDays : null
            });
        }
    }

    private void CompareNumericField(List<FieldChange> changes, string name, double a, double b, double tolerance = 0.01)
    {
        // Differences of 0.01 or less are ignored, so 10.0 against 10.005 is unchanged. 10.0
        // against 10.5 records "10.0", "10.5" and a delta of 0.5. With one-decimal text, 10.00
        // against 10.04 is recorded with both values shown as "10.0".
        if (Math.Abs(a - b) > tolerance)
        {
            changes.Add(new FieldChange
            {
                FieldName = name, OldValue = a.ToString("F1"), NewValue = b.ToString("F1"),
                NumericDelta = b - a
            });
        }
    }

    private void CompareRelationships(List<XerRelationship> relsA, List<XerRelationship> relsB,
        ComparisonReport report, XerFile fileA, XerFile fileB)
    {
        // Lag is not part of the key, so a relationship whose only difference is its lag is
        // neither added nor removed. Keys use internal task ids, so a link matches only when both
        // files use the same task ids for it.
        static string RelKey(XerRelationship r) => $"{r.PredTaskId}-{r.TaskId}-{r.RelationType}";

        var dictA = relsA.GroupBy(r => RelKey(r)).ToDictionary(g => g.Key, g => g.First());
        var dictB = relsB.GroupBy(r => RelKey(r)).ToDictionary(g => g.Key, g => g.First());

        // We need activity IDs for display, but relationships use TaskId
        // Build a temporary lookup
        var taskToActivityA = fileA.Activities.GroupBy(a => a.TaskId).ToDictionary(g => g.Key, g => g.First().ActivityId);
        // These lookups span all activities of each file, not just the project-filtered lists. A
        // task id with no activity is shown as its number instead.
        var taskToActivityB = fileB.Activities.GroupBy(a => a.TaskId).ToDictionary(g => g.Key, g => g.First().ActivityId);

        // Added relationships
        foreach (var kvp in dictB)
        {
            if (!dictA.ContainsKey(kvp.Key))
            {
                var rel = kvp.Value;
                // Added links exist only in B, so their ends are named through file B's lookup.
                // Removed links below use file A's lookup.
                report.AddedRelationships.Add(new RelationshipChange
                {
                    PredecessorId = taskToActivityB.GetValueOrDefault(rel.PredTaskId, rel.PredTaskId.ToString()),
                    SuccessorId = taskToActivityB.GetValueOrDefault(rel.TaskId, rel.TaskId.ToString()),
                    RelationType = rel.RelationTypeDisplay,
                    Lag = rel.LagDays,
                    ChangeType = "Added"
                });
            }
        }

        // Removed relationships
        foreach (var kvp in dictA)
        {
            if (!dictB.ContainsKey(kvp.Key))
            {
                var rel = kvp.Value;
                report.RemovedRelationships.Add(new RelationshipChange
                {
                    PredecessorId = taskToActivityA.GetValueOrDefault(rel.PredTaskId, rel.PredTaskId.ToString()),
                    SuccessorId = taskToActivityA.GetValueOrDefault(rel.TaskId, rel.TaskId.ToString()),
                    RelationType = rel.RelationTypeDisplay,
                    Lag = rel.LagDays,
                    ChangeType = "Removed"
                });
            }
        }
    }

    private void CompareCriticalPath(List<XerActivity> listA, List<XerActivity> listB,
        ComparisonReport report, double hpd)
    {
        // An activity counts as critical when its raw TotalFloat is zero or negative and it is
        // still incomplete. Sets keep each ID once, so duplicates count once.
        var criticalA = listA.Where(a => a.TotalFloat <= 0 && a.IsIncomplete)
            .Select(a => a.ActivityId).ToHashSet();
        var criticalB = listB.Where(a => a.TotalFloat <= 0 && a.IsIncomplete)
            .Select(a => a.ActivityId).ToHashSet();

        // Set differences give the movement: with A critical {X, Y} and B critical {Y, Z}, Z is
        // new and X has left the critical list.
        report.CriticalPath = new CriticalPathComparison
        {
            CriticalActivitiesA = criticalA.Count,
            CriticalActivitiesB = criticalB.Count,
            NewCriticalActivities = criticalB.Except(criticalA).ToList(),
            RemovedFromCritical = criticalA.Except(criticalB).ToList()
        };
    }

    private void CompareFloat(List<XerActivity> listA, List<XerActivity> listB,
        ComparisonReport report, double hpd)
    {
        // Only incomplete, workable activities feed the float statistics, and CompareConstraints
        // below uses the same filter.
        var incompleteA = listA.Where(a => a.IsIncomplete && a.IsWorkable).ToList();
        var incompleteB = listB.Where(a => a.IsIncomplete && a.IsWorkable).ToList();

        // The threshold is in hours because it is compared with TotalFloat rather than
        // TotalFloatDays. With 8 hours per day it is 352 hours, and file A's rate applies to both
        // files.
        double highFloatHours = 44 * hpd; // High Float threshold in hours

        report.FloatSummary = new FloatComparison
        {
            AvgFloatA = incompleteA.Count > 0 ? incompleteA.Average(a => a.TotalFloatDays) : 0,
            AvgFloatB = incompleteB.Count > 0 ? incompleteB.Average(a => a.TotalFloatDays) : 0,
            HighFloatCountA = incompleteA.Count(a => a.TotalFloat > highFloatHours),
            HighFloatCountB = incompleteB.Count(a => a.TotalFloat > highFloatHours),
            NegativeFloatCountA = incompleteA.Count(a => a.HasNegativeFloat),
            NegativeFloatCountB = incompleteB.Count(a => a.HasNegativeFloat)
        };
    }

    private void CompareConstraints(List<XerActivity> listA, List<XerActivity> listB, ComparisonReport report)
    {
        var incompleteA = listA.Where(a => a.IsIncomplete && a.IsWorkable).ToList();
        var incompleteB = listB.Where(a => a.IsIncomplete && a.IsWorkable).ToList();

        // Hard-constraint counts include duplicate activities, while the ID sets built next keep
        // each ID only once.
        var hardA = incompleteA.Where(a => a.HasAnyHardConstraint).ToList();
        var hardB = incompleteB.Where(a => a.HasAnyHardConstraint).ToList();

        var hardSetA = hardA.Select(a => a.ActivityId).ToHashSet();
        var hardSetB = hardB.Select(a => a.ActivityId).ToHashSet();

        // Grouping keeps the first incomplete, workable activity per ID, so duplicates cannot
        // break the dictionaries.
        var dictA = incompleteA.GroupBy(a => a.ActivityId).ToDictionary(g => g.Key, g => g.First());
        var dictB = incompleteB.GroupBy(a => a.ActivityId).ToDictionary(g => g.Key, g => g.First());

        var constraintTypeChanged = new List<string>();
        // Only IDs that are incomplete and workable in both snapshots are checked. Here the
        // constraint types are compared with !=, which respects case, unlike CompareField above.
        var commonIds = dictA.Keys.Intersect(dictB.Keys);
        foreach (var id in commonIds)
        {
            var a = dictA[id];
            var b = dictB[id];
            if (a.PrimaryConstraintType != b.PrimaryConstraintType)
                constraintTypeChanged.Add(id);
        }

        // Soft constraints are only counted, while hard constraints also get lists of IDs that
        // gained or lost one between the snapshots.
        report.ConstraintSummary = new ConstraintComparison
        {
            HardConstraintsA = hardA.Count,
            HardConstraintsB = hardB.Count,
            SoftConstraintsA = incompleteA.Count(a => a.HasSoftConstraint),
            SoftConstraintsB = incompleteB.Count(a => a.HasSoftConstraint),
            NewHardConstraintIds = hardSetB.Except(hardSetA).ToList(),
            RemovedHardConstraintIds = hardSetA.Except(hardSetB).ToList(),
            ConstraintTypeChangedIds = constraintTypeChanged
        };
    }
}
