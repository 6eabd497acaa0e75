/*
 * Scores a schedule read from an XER file against fourteen DCMA checks and returns them together
 * in one DcmaReport. Analyze first narrows activities, relationships and the project to one
 * project id when one is given. It then builds shared subsets once: incomplete workable
 * activities, all workable activities, and id sets for task ids and resource assignments. The
 * checks run in a fixed order, and each appends one DcmaMetric holding a measured value, a
 * displayed threshold, a pass flag and the affected ids. Most pass decisions read limits from the
 * engine's DcmaOptions, while checks 3, 8 and 10 test for a zero count instead.
 */
using P6ScheduleDoctor.Core.Models;

namespace P6ScheduleDoctor.Core.Engines
{
    /// <summary>
    /// DCMA 14-Point Schedule Assessment Engine.
    /// Implements all 14 DCMA checks with WD-based math (calendar-aware).
    /// </summary>
    public class DcmaEngine
    {
        /// <summary>
        /// Limits used by the Passed tests; the Threshold values written into each metric are
        /// separate literals and do not follow these options.
        /// </summary>
        private readonly DcmaOptions _options;

        public DcmaEngine(DcmaOptions? options = null)
        {
            // A null argument gives a default DcmaOptions, so every check always has limits to
            // compare against.
            _options = options ?? new DcmaOptions();
        }

        /// <summary>
        /// Run the full DCMA 14-point assessment on an XER file.
        /// Optionally filter to a specific project.
        /// </summary>
        public DcmaReport Analyze(XerFile xer, int? projectId = null)
        {
            // Resolve project-specific subsets
            var activities = projectId.HasValue
                ? xer.Activities.Where(a => a.ProjectId == projectId.Value).ToList()
                : xer.Activities;

            // Relationships are filtered by their own ProjectId rather than by their endpoints,
            // and the checks below further ignore endpoints outside the filtered activity set.
            var relationships = projectId.HasValue
                ? xer.Relationships.Where(r => r.ProjectId == projectId.Value).ToList()
                : xer.Relationships;

            // Without a project id, the first project in the file supplies the name, data date and
            // critical float, even when the file holds several projects.
            var project = projectId.HasValue
                ? xer.Projects.FirstOrDefault(p => p.ProjectId == projectId.Value)
                : xer.Projects.FirstOrDefault();

            // This is the denominator for most percentage checks; an activity must be both
            // incomplete and workable to be counted.
            var incompleteActivities = activities.Where(a => a.IsIncomplete && a.IsWorkable).ToList();
            // Workable activities include completed ones, which checks 10, 12 and 14 need in order
            // to judge actual dates and baseline completion.
            var workableActivities = activities.Where(a => a.IsWorkable).ToList();
            // Set of the selected activities' task ids, used so that relationship ends belonging
            // to other projects do not mark an activity as linked.
            var taskIds = new HashSet<int>(activities.Select(a => a.TaskId));
            // A single file-level hours-per-day value; only the CPLI check uses it, while the
            // float and duration checks use each activity's own HoursPerDay.
            var projHpd = xer.ProjectHoursPerDay;
            // Built from every resource assignment in the file, not only the selected project's;
            // lookups are by task id against the selected activities.
            var taskIdsWithRes = new HashSet<int>(xer.ResourceAssignments.Select(ra => ra.TaskId));

            // ProjectName falls back to the file name when no project was resolved, and DataDate
            // is then null.
            var report = new DcmaReport
            {
                ProjectName = project?.ProjectName ?? xer.FileName,
                DataDate = project?.DataDate,
                TotalIncompleteActivities = incompleteActivities.Count,
                TotalRelationships = relationships.Count
            };

            // ================================================================
            // CHECK 1: LOGIC - Missing Predecessors
            // ================================================================
            var withPred = new HashSet<int>(
                relationships.Where(r => taskIds.Contains(r.TaskId)).Select(r => r.TaskId));
            // Each relationship's TaskId is the activity that has the predecessor, so any
            // incomplete activity whose id never appears there lacks one; for example, 7 of 200
            // gives 3.5%.
            var missingPred = incompleteActivities.Where(a => !withPred.Contains(a.TaskId)).ToList();
            // With no incomplete activities the percentage is 0, so the check passes rather than
            // dividing by zero.
            var pctMissingPred = incompleteActivities.Count > 0
                ? (double)missingPred.Count / incompleteActivities.Count * 100
                : 0;

            // MeasuredValue is rounded to one decimal, but Passed compares the unrounded
            // percentage with the option.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 1,
                Name = "Logic — Missing Predecessors",
                Description = "Percentage of incomplete activities missing predecessor relationships.",
                MeasuredValue = Math.Round(pctMissingPred, 1),
                Threshold = 5.0,
                Unit = "%",
                ThresholdDirection = "max",
                Passed = pctMissingPred <= _options.MaxMissingLogicPercent,
                AffectedCount = missingPred.Count,
                AffectedActivityIds = missingPred.Select(a => a.ActivityId).ToList(),
                Recommendation = "Add predecessor relationships to ensure complete logic network."
            });

            // ================================================================
            // CHECK 2: LOGIC - Missing Successors
            // ================================================================
            var withSucc = new HashSet<int>(
                relationships.Where(r => taskIds.Contains(r.PredTaskId)).Select(r => r.PredTaskId));
            // This mirrors check 1 but reads PredTaskId, so an activity counts as having a
            // successor when it is the predecessor end of some relationship.
            var missingSucc = incompleteActivities.Where(a => !withSucc.Contains(a.TaskId)).ToList();
            // An empty incomplete set yields 0% and a pass.
            var pctMissingSucc = incompleteActivities.Count > 0
                ? (double)missingSucc.Count / incompleteActivities.Count * 100
                : 0;

            // Check 1's MaxMissingLogicPercent also limits missing successors, so both logic
            // checks move together when that option changes.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 2,
                Name = "Logic — Missing Successors",
                Description = "Percentage of incomplete activities missing successor relationships.",
                MeasuredValue = Math.Round(pctMissingSucc, 1),
                Threshold = 5.0,
                Unit = "%",
                ThresholdDirection = "max",
                Passed = pctMissingSucc <= _options.MaxMissingLogicPercent,
                AffectedCount = missingSucc.Count,
                AffectedActivityIds = missingSucc.Select(a => a.ActivityId).ToList(),
                Recommendation = "Add successor relationships to maintain schedule logic continuity."
            });

            // ================================================================
            // CHECK 3: NEGATIVE LAGS (Leads)
            // ================================================================
            var negLag = relationships.Where(r => r.HasNegativeLag).ToList();
            // The denominator is all selected relationships; with none, the result is 0% and the
            // check passes.
            var pctNegLag = relationships.Count > 0 ? (double)negLag.Count / relationships.Count * 100 : 0;

            // Passed needs a zero count, so any single lead fails the check whatever its
            // percentage. Affected entries are relationship ids prefixed "Rel#" instead of
            // activity ids.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 3,
                Name = "Leads (Negative Lags)",
                Description = "Percentage of relationships with negative lag (leads). DCMA requires zero.",
                MeasuredValue = Math.Round(pctNegLag, 1),
                Threshold = 0.0,
                Unit = "%",
                ThresholdDirection = "max",
                Passed = negLag.Count == 0,
                AffectedCount = negLag.Count,
                AffectedActivityIds = negLag.Select(r => $"Rel#{r.TaskPredId}").ToList(),
                Recommendation = "Eliminate all negative lags. Use SS or FF relationships with positive lags as alternatives."
            });

            // ================================================================
            // CHECK 4: LAGS
            // ================================================================
            var posLag = relationships.Where(r => r.HasPositiveLag).ToList();
            // Only relationships flagged HasPositiveLag count here; leads are measured separately
            // in check 3.
            var pctPosLag = relationships.Count > 0 ? (double)posLag.Count / relationships.Count * 100 : 0;

            // The pass decision uses MaxLagsPercent, and affected entries name relationships
            // rather than activities.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 4,
                Name = "Lags",
                Description = "Percentage of relationships with positive lag. Should be ≤ 5%.",
                MeasuredValue = Math.Round(pctPosLag, 1),
                Threshold = 5.0,
                Unit = "%",
                ThresholdDirection = "max",
                Passed = pctPosLag <= _options.MaxLagsPercent,
                AffectedCount = posLag.Count,
                AffectedActivityIds = posLag.Select(r => $"Rel#{r.TaskPredId}").ToList(),
                Recommendation = "Replace lags with explicit activities representing the waiting period."
            });

            // ================================================================
            // CHECK 5: RELATIONSHIP TYPES (% FS >= 90%)
            // ================================================================
            var fsRels = relationships.Where(r => r.IsFinishToStart).ToList();
            // With no relationships pctFs is 0, so this check fails for any positive MinFsPercent,
            // while checks 3 and 4 pass on the same empty input.
            var pctFs = relationships.Count > 0 ? (double)fsRels.Count / relationships.Count * 100 : 0;

            // This is a minimum check. AffectedCount counts the non-FS relationships, and each
            // affected entry carries its short relation type for display.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 5,
                Name = "Relationship Types",
                Description = "Percentage of Finish-to-Start relationships. DCMA requires ≥ 90% FS.",
                MeasuredValue = Math.Round(pctFs, 1),
                Threshold = 90.0,
                Unit = "%",
                ThresholdDirection = "min",
                Passed = pctFs >= _options.MinFsPercent,
                AffectedCount = relationships.Count - fsRels.Count,
                AffectedActivityIds = relationships.Where(r => !r.IsFinishToStart)
                    .Select(r => $"Rel#{r.TaskPredId} ({r.RelationTypeShort})").ToList(),
                Recommendation = "Convert non-FS relationships to Finish-to-Start where possible."
            });

            // ================================================================
            // CHECK 6: HARD CONSTRAINTS
            // ================================================================
            var hardConst = incompleteActivities.Where(a => a.HasAnyHardConstraint).ToList();
            // Constraints are counted only on incomplete workable activities; a completed
            // activity's constraint is ignored.
            var pctHardConst = incompleteActivities.Count > 0
                ? (double)hardConst.Count / incompleteActivities.Count * 100
                : 0;

            // Judged against MaxHardConstraintPercent, with every affected activity id listed.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 6,
                Name = "Hard Constraints",
                Description = "Percentage of incomplete activities with hard constraints. Should be ≤ 5%.",
                MeasuredValue = Math.Round(pctHardConst, 1),
                Threshold = 5.0,
                Unit = "%",
                ThresholdDirection = "max",
                Passed = pctHardConst <= _options.MaxHardConstraintPercent,
                AffectedCount = hardConst.Count,
                AffectedActivityIds = hardConst.Select(a => a.ActivityId).ToList(),
                Recommendation = "Replace hard constraints with soft constraints or relationship logic."
            });

            // ================================================================
            // CHECK 7: HIGH FLOAT (> 44 WD)
            // ================================================================
            var highFloat = incompleteActivities.Where(a => a.TotalFloat > _options.HighFloatDays * a.HoursPerDay).ToList();
            // The day limit is turned into hours with each activity's own calendar; if
            // HighFloatDays is 44, an 8-hour activity needs TotalFloat above 352 and a 10-hour one
            // above 440.
            var pctHighFloat = incompleteActivities.Count > 0
                ? (double)highFloat.Count / incompleteActivities.Count * 100
                : 0;

            // The description's 44-day figure is fixed text; the actual cutoff is HighFloatDays
            // from the options.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 7,
                Name = "High Float",
                Description = "Percentage of activities with float > 44 working days (calendar-aware). Should be ≤ 5%.",
                MeasuredValue = Math.Round(pctHighFloat, 1),
                Threshold = 5.0,
                Unit = "%",
                ThresholdDirection = "max",
                Passed = pctHighFloat <= _options.MaxHighFloatPercent,
                AffectedCount = highFloat.Count,
                AffectedActivityIds = highFloat.Select(a => a.ActivityId).ToList(),
                Recommendation = "Review high-float activities for missing logic ties."
            });

            // ================================================================
            // CHECK 8: NEGATIVE FLOAT
            // ================================================================
            var negFloat = incompleteActivities.Where(a => a.HasNegativeFloat).ToList();
            // Each activity's HasNegativeFloat decides the count; the percentage is only reported.
            var pctNegFloat = incompleteActivities.Count > 0
                ? (double)negFloat.Count / incompleteActivities.Count * 100
                : 0;

            // As in check 3, Passed requires zero matches rather than comparing the percentage
            // with an option.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 8,
                Name = "Negative Float",
                Description = "Percentage of activities with negative float. Should be 0%.",
                MeasuredValue = Math.Round(pctNegFloat, 1),
                Threshold = 0.0,
                Unit = "%",
                ThresholdDirection = "max",
                Passed = negFloat.Count == 0,
                AffectedCount = negFloat.Count,
                AffectedActivityIds = negFloat.Select(a => a.ActivityId).ToList(),
                Recommendation = "Resolve constraint conflicts or re-sequence to eliminate negative float."
            });

            // ================================================================
            // CHECK 9: HIGH DURATION (> 44 WD)
            // ================================================================
            var highDur = incompleteActivities.Where(a =>
                a.RemainingDuration > _options.HighFloatDays * a.HoursPerDay && a.IsTask).ToList();
            // HighFloatDays also sets this duration cutoff. Only IsTask activities can match, but
            // the percentage divides by every incomplete activity.
            var pctHighDur = incompleteActivities.Count > 0
                ? (double)highDur.Count / incompleteActivities.Count * 100
                : 0;

            // Judged against MaxHighDurationPercent, and every matching task is listed.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 9,
                Name = "High Duration",
                Description = "Percentage of tasks with remaining duration > 44 working days (calendar-aware). Should be ≤ 5%.",
                MeasuredValue = Math.Round(pctHighDur, 1),
                Threshold = 5.0,
                Unit = "%",
                ThresholdDirection = "max",
                Passed = pctHighDur <= _options.MaxHighDurationPercent,
                AffectedCount = highDur.Count,
                AffectedActivityIds = highDur.Select(a => a.ActivityId).ToList(),
                Recommendation = "Decompose long-duration activities into shorter, measurable tasks."
            });

            // ================================================================
            // CHECK 10: INVALID DATES
            // ================================================================
            var dataDate = project?.DataDate ?? DateTime.Now;
            // Actual starts are checked across all workable activities, completed ones included,
            // because a finished activity can still carry a future actual date.
            var futureActual = workableActivities.Where(a => a.ActualStartDate > dataDate).ToList();
            // Forecast finishes are checked only for incomplete activities, since a completed
            // one's early finish is expected to lie before the data date.
            var pastForecast = incompleteActivities.Where(a => a.EarlyFinishDate < dataDate).ToList();
            // An activity caught by both tests is counted twice here, while the id list below
            // removes the duplicate with Distinct.
            var totalInvalid = futureActual.Count + pastForecast.Count;

            // This metric is a raw count, not a percentage, so MeasuredValue is left unrounded and
            // the check passes only at zero.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 10,
                Name = "Invalid Dates",
                Description = "Activities with actual dates in the future or forecast dates in the past. Should be 0.",
                MeasuredValue = totalInvalid,
                Threshold = 0.0,
                Unit = "count",
                ThresholdDirection = "max",
                Passed = totalInvalid == 0,
                AffectedCount = totalInvalid,
                AffectedActivityIds = futureActual.Concat(pastForecast).Select(a => a.ActivityId).Distinct().ToList(),
                Recommendation = "Correct all date anomalies: actuals should be ≤ Data Date, forecasts should be ≥ Data Date."
            });

            // ================================================================
            // CHECK 11: RESOURCES
            // ================================================================
            var noResourceTasks = incompleteActivities.Where(a => a.IsTask && !taskIdsWithRes.Contains(a.TaskId)).ToList();
            // Only IsTask activities with no assignment in the whole file count, while the
            // denominator is all incomplete activities.
            var pctNoRes = incompleteActivities.Count > 0
                ? (double)noResourceTasks.Count / incompleteActivities.Count * 100
                : 0;
            // Kept in a local because both Passed and the choice of recommendation text depend on
            // it.
            var resourcePass = pctNoRes <= _options.MaxNoResourcePercent;

            // AffectedActivityIds is capped at the first 50 ids, while AffectedCount keeps the
            // full number, so the two can differ.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 11,
                Name = "Resources",
                Description = "Percentage of workable tasks without resource assignments. Should be ≤ 50%.",
                MeasuredValue = Math.Round(pctNoRes, 1),
                Threshold = 50.0,
                Unit = "%",
                ThresholdDirection = "max",
                Passed = resourcePass,
                AffectedCount = noResourceTasks.Count,
                AffectedActivityIds = noResourceTasks.Take(50).Select(a => a.ActivityId).ToList(),
                Recommendation = resourcePass
                    ? "Resource assignments present. Continue monitoring resource loading."
                    : "Assign resources to workable activities for resource leveling and cost analysis."
            });

            // ================================================================
            // CHECK 12: MISSED TASKS (using baselines if available)
            // ================================================================
            var missedTasks = workableActivities.Where(a =>
                a.BaselineFinishDate.HasValue && a.BaselineFinishDate.Value < dataDate && !a.IsComplete).ToList();
            // The denominator is workable activities, completed ones included. The baseline test
            // is strictly before the data date, so a baseline finish equal to the data date does
            // not count as missed here.
            var pctMissed = workableActivities.Count > 0
                ? (double)missedTasks.Count / workableActivities.Count * 100
                : 0;

            // Activities without a baseline finish date can never match, so a schedule without
            // baselines reports 0% and passes.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 12,
                Name = "Missed Tasks",
                Description = "Percentage of activities that missed their baseline finish date. Should be ≤ 5%.",
                MeasuredValue = Math.Round(pctMissed, 1),
                Threshold = 5.0,
                Unit = "%",
                ThresholdDirection = "max",
                Passed = pctMissed <= _options.MaxMissedTasksPercent,
                AffectedCount = missedTasks.Count,
                AffectedActivityIds = missedTasks.Select(a => a.ActivityId).ToList(),
                Recommendation = "Investigate root causes for missed baseline dates and update recovery plans."
            });

            // ================================================================
            // CHECK 13: CRITICAL PATH LENGTH INDEX (CPLI)
            // ================================================================
            var criticalActivities = incompleteActivities.Where(a => a.TotalFloat <= 0).ToList();
            // Activities with zero or negative float count as critical. Their remaining durations
            // are summed and divided by the project hours per day, so 800 with 8 per day gives
            // 100.
            var totalCritDur = criticalActivities.Sum(a => a.RemainingDuration) / projHpd;
            // A missing project or missing critical float is treated as 0.
            var projectCriticalFloat = project?.CriticalFloat ?? 0;

            // The approximate flag changes the description and is copied onto the metric, but it
            // does not change the pass test.
            bool cpliApproximate = project == null || project.CriticalFloat == null;
            // For example, 100 critical days and a critical float of -40 at 8 per day gives (100 -
            // 5) / 100 = 0.95. With zero critical duration the ratio is set to 1.0, and with zero
            // float it is also 1.0.
            double cpli = totalCritDur > 0 ? (totalCritDur + projectCriticalFloat / projHpd) / totalCritDur : 1.0;

            // A zero or non-finite projHpd can make the division non-finite, so such results are
            // reported as 1.0.
            if (double.IsNaN(cpli) || double.IsInfinity(cpli)) cpli = 1.0;

            report.Metrics.Add(new DcmaMetric
            {
                Number = 13,
                Name = "Critical Path Length Index (CPLI)",
                Description = cpliApproximate
                    ? "Approximate CPLI (project critical float not available). CPLI ≥ 0.95 indicates schedule health."
                    : $"CPLI using calendar at {projHpd}h/day. CPLI ≥ 0.95 indicates schedule health.",
                MeasuredValue = Math.Round(cpli, 2),
                Threshold = 0.95,
                Unit = "ratio",
                ThresholdDirection = "min",
                Passed = cpli >= _options.MinCpliThreshold,
                AffectedCount = criticalActivities.Count,
                IsApproximate = cpliApproximate,
                Recommendation = cpli < 0.95
                    ? "CPLI below 0.95 indicates the schedule is at risk of delay. Review and compress the critical path."
                    : "CPLI is healthy. Continue monitoring."
            });

            // ================================================================
            // CHECK 14: BASELINE EXECUTION INDEX (BEI)
            // ================================================================
            var tasksShouldBeComplete = workableActivities
                .Where(a => a.BaselineFinishDate.HasValue && a.BaselineFinishDate.Value <= dataDate)
                .ToList();
            // Completion is taken from IsComplete, regardless of when the activity actually
            // finished.
            var tasksCompleted = tasksShouldBeComplete.Where(a => a.IsComplete).ToList();
            // For example, 36 completed out of 40 due gives 0.90. With nothing due by the data
            // date the index is 1.0, so schedules without baselines pass.
            var bei = tasksShouldBeComplete.Count > 0
                ? (double)tasksCompleted.Count / tasksShouldBeComplete.Count
                : 1.0;

            // A NaN ratio would otherwise fail every comparison, so it is reported as 1.0.
            if (double.IsNaN(bei)) bei = 1.0;

            // The recommendation switches at a fixed 0.95, while Passed uses MinBeiThreshold, so
            // the text and the pass flag can disagree when that option differs.
            report.Metrics.Add(new DcmaMetric
            {
                Number = 14,
                Name = "Baseline Execution Index (BEI)",
                Description = "Ratio of completed tasks vs. tasks scheduled to be complete by now. BEI ≥ 0.95 is healthy.",
                MeasuredValue = Math.Round(bei, 2),
                Threshold = 0.95,
                Unit = "ratio",
                ThresholdDirection = "min",
                Passed = bei >= _options.MinBeiThreshold,
                AffectedCount = tasksShouldBeComplete.Count - tasksCompleted.Count,
                AffectedActivityIds = tasksShouldBeComplete.Where(a => !a.IsComplete).Select(a => a.ActivityId).ToList(),
                Recommendation = bei < 0.95
                    ? $"BEI of {bei:F2} indicates poor baseline adherence. Investigate delays and update recovery plans."
                    : "BEI is healthy. The project is executing according to baseline."
            });

            // Overall pass
            report.OverallPass = report.Metrics.All(m => m.Passed);

            // OverallPass is set only after all fourteen metrics are added and needs every one of
            // them to pass, including an approximate CPLI.
            return report;
        }
    }
}
