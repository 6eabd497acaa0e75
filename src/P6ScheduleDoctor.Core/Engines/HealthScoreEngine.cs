/*
 * Scores one XER schedule, optionally narrowed to one project, by running fifteen checks in the
 * fixed order HC001 to HC015. Analyze first builds shared sets: incomplete workable activities,
 * activities with predecessors or successors, and tasks with resource assignments. Each check then
 * measures a percentage or a count and hands it to Add, which looks up the localized texts. Add
 * marks a check passed when its value is at or below its threshold. The score is the passed
 * checks' weight as a share of the total weight, and the score is then banded into a grade.
 */
using System.Diagnostics;
using P6ScheduleDoctor.Core.Localization;
using P6ScheduleDoctor.Core.Models;

namespace P6ScheduleDoctor.Core.Engines
{
    /// <summary>
    /// Schedule Health Score Engine.
    /// Runs the 15 health checks (HC001–HC015) and weighs the passed ones into a 0–100 score.
    /// </summary>
    public class HealthScoreEngine
    {
        /// <summary>
        /// Every row of these tables counts toward HC010 when the table is present in the raw
        /// tables, and each row is labelled "TABLE:first value the row dictionary yields".
        /// </summary>
        private static readonly string[] PobsTables = { "PROJPCAT", "POBS", "PCATTYPE", "PCATVAL" };

        private readonly HealthEngineOptions _options;

        /// <summary>
        /// A null options object falls back to the defaults, so callers can pass a preset's options
        /// or nothing at all.
        /// </summary>
        public HealthScoreEngine(HealthEngineOptions? options = null)
        {
            _options = options ?? new HealthEngineOptions();
        }

        /// <summary>
        /// Run the 15 health checks on an XER file.
        /// Optionally filter to a specific project.
        /// </summary>
        public HealthReport Analyze(XerFile xer, int? projectId = null)
        {
            var sw = Stopwatch.StartNew();

            // Resolve project-specific subsets (as DcmaEngine does)
            var activities = projectId.HasValue
                ? xer.Activities.Where(a => a.ProjectId == projectId.Value).ToList()
                : xer.Activities;

            // With no projectId the file's lists are used as they are; with one, activities and
            // relationships are filtered on their own ProjectId values.
            var relationships = projectId.HasValue
                ? xer.Relationships.Where(r => r.ProjectId == projectId.Value).ToList()
                : xer.Relationships;

            // Without a projectId the first project supplies the data date. If no project matches,
            // the data date below falls back to the current clock.
            var project = projectId.HasValue
                ? xer.Projects.FirstOrDefault(p => p.ProjectId == projectId.Value)
                : xer.Projects.FirstOrDefault();

            // Most percentage checks divide by this incomplete, workable set, so completed or
            // non-workable activities are left out of both the count and the base.
            var incomplete = activities.Where(a => a.IsIncomplete && a.IsWorkable).ToList();
            var workable = activities.Where(a => a.IsWorkable).ToList();
            var taskIds = new HashSet<int>(activities.Select(a => a.TaskId));
            // A relationship's TaskId is its successor, so this set holds activities that have a
            // predecessor; the next set uses PredTaskId to find those with a successor. Both keep
            // only IDs of the selected activities.
            var withPred = new HashSet<int>(relationships.Where(r => taskIds.Contains(r.TaskId)).Select(r => r.TaskId));
            var withSucc = new HashSet<int>(relationships.Where(r => taskIds.Contains(r.PredTaskId)).Select(r => r.PredTaskId));
            // Built from every resource assignment in the file, with no project filter.
            var taskIdsWithRes = new HashSet<int>(xer.ResourceAssignments.Select(ra => ra.TaskId));
            var dataDate = project?.DataDate ?? DateTime.Now;
            // Project-level hours per day is used only to format the HC003 and HC009 descriptions;
            // the checks themselves use each activity's own HoursPerDay.
            var hpd = xer.ProjectHoursPerDay;
            var o = _options;

            // ProjectCount counts every project in the file, even when a projectId narrows the
            // analysis.
            var report = new HealthReport
            {
                HighDurationDays = o.HighDurationDays,
                FileName = xer.FileName,
                FileSize = xer.FileSizeFriendly,
                TotalActivities = activities.Count,
                TotalRelationships = relationships.Count,
                ProjectCount = xer.Projects.Count
            };

            // Logic
            var openStarts = incomplete.Where(a => !withPred.Contains(a.TaskId)).ToList();
            // Pct returns 0 when there are no incomplete activities, so an empty schedule passes.
            // Example: 3 open starts among 60 incomplete activities is 5.0%, which passes the
            // default 5% limit because Add compares with <=.
            Add(report, "HC001", "Logic", IssueSeverity.Critical, 10, Pct(openStarts.Count, incomplete.Count),
                o.MaxOpenStartsPercent, "%", Ids(openStarts));

            var openEnds = incomplete.Where(a => !withSucc.Contains(a.TaskId)).ToList();
            Add(report, "HC002", "Logic", IssueSeverity.Critical, 10, Pct(openEnds.Count, incomplete.Count),
                o.MaxOpenEndsPercent, "%", Ids(openEnds));

            // Float (in each activity's own hours per day)
            var highFloat = incomplete.Where(a => a.TotalFloat > o.HighFloatDays * a.HoursPerDay).ToList();
            // TotalFloat is compared in hours: 44 days is 352 h on an 8 h/day calendar and 440 h
            // on a 10 h/day one, so 400 h of float fails on the first and passes on the second.
            Add(report, "HC003", "Float", IssueSeverity.Warning, 6, Pct(highFloat.Count, incomplete.Count),
                o.MaxHighFloatPercent, "%", Ids(highFloat), descArgs: new object[] { o.HighFloatDays, hpd });

            var negFloat = incomplete.Where(a => a.HasNegativeFloat).ToList();
            // With a threshold of 0, a single activity with negative float fails the check.
            Add(report, "HC004", "Float", IssueSeverity.Critical, 8, Pct(negFloat.Count, incomplete.Count),
                0, "%", Ids(negFloat));

            // Constraints
            var hardConst = incomplete.Where(a => a.HasAnyHardConstraint).ToList();
            Add(report, "HC005", "Constraints", IssueSeverity.Warning, 7, Pct(hardConst.Count, incomplete.Count),
                o.MaxHardConstraintPercent, "%", Ids(hardConst));

            // Relationships
            var posLag = relationships.Where(r => r.HasPositiveLag).ToList();
            // The project type is classified over the whole file, not just the selected project,
            // and its waiting-activity name in the current language is inserted into the HC006
            // recommendation.
            var lagExample = ProjectTypeClassifier.LagExample(ProjectTypeClassifier.Classify(xer), Lang.Current);
            // The lag checks divide by all relationships, with no incomplete filter, unlike the
            // activity checks.
            Add(report, "HC006", "Logic", IssueSeverity.Warning, 6, Pct(posLag.Count, relationships.Count),
                o.MaxLagPercent, "%", RelIds(posLag), fixArgs: new object[] { lagExample });

            var negLag = relationships.Where(r => r.HasNegativeLag).ToList();
            // This check uses a count rather than a percentage, so one lead is enough to fail it.
            Add(report, "HC007", "Logic", IssueSeverity.Critical, 8, negLag.Count, 0, "count", RelIds(negLag));

            var nonFs = relationships.Where(r => !r.IsFinishToStart).ToList();
            Add(report, "HC008", "Logic", IssueSeverity.Warning, 5, Pct(nonFs.Count, relationships.Count),
                o.MaxNonFSPercent, "%", RelIds(nonFs));

            // Duration
            var highDur = incomplete.Where(a => a.IsTask && a.RemainingDuration > o.HighDurationDays * a.HoursPerDay).ToList();
            // Only task-type activities are tested, and RemainingDuration is compared in hours as
            // in HC003. The fix text receives only the day limit.
            Add(report, "HC009", "Duration", IssueSeverity.Warning, 6, Pct(highDur.Count, incomplete.Count),
                o.MaxHighDurationPercent, "%", Ids(highDur),
                descArgs: new object[] { o.HighDurationDays, hpd }, fixArgs: new object[] { o.HighDurationDays });

            // Data quality: POBS / global category rows and risk types
            var pobsRows = PobsTables.Where(t => xer.RawTables.ContainsKey(t))
                .SelectMany(t => xer.RawTables[t].Rows.Select(r => $"{t}:{r.Values.FirstOrDefault()}"))
                .ToList();
            // The value is an absolute row count across the POBS-related tables, checked against
            // MaxPobsRows (default 50).
            Add(report, "HC010", "Data Quality", IssueSeverity.Info, 4, pobsRows.Count, o.MaxPobsRows, "count", pobsRows);

            Add(report, "HC011", "Data Quality", IssueSeverity.Info, 3, xer.RiskTypes.Count, o.MaxRiskTypes, "count",
                xer.RiskTypes.Select(rt => rt.RiskTypeName));

            // Dates
            var futureActual = workable.Where(a => a.ActualStartDate > dataDate).ToList();
            // Actual starts after the data date are checked on every workable activity, while
            // early finishes before it are checked only on incomplete ones.
            var pastForecast = incomplete.Where(a => a.EarlyFinishDate < dataDate).ToList();
            var invalidDates = futureActual.Count + pastForecast.Count;
            // The value adds both counts, so an activity in both lists counts twice, while the
            // affected list is de-duplicated.
            Add(report, "HC012", "Dates", IssueSeverity.Critical, 8, invalidDates, 0, "count",
                Ids(futureActual.Concat(pastForecast)).Distinct());

            // A baseline needs both dates; if either one is missing, the activity is counted.
            var noBaseline = incomplete.Where(a => !a.BaselineStartDate.HasValue || !a.BaselineFinishDate.HasValue).ToList();
            Add(report, "HC013", "Dates", IssueSeverity.Warning, 5, Pct(noBaseline.Count, incomplete.Count),
                o.MaxNoBaselinePercent, "%", Ids(noBaseline));

            // Resources
            var noResource = incomplete.Where(a => a.IsTask && !taskIdsWithRes.Contains(a.TaskId)).ToList();
            // Only task-type activities are counted, and the default limit is 50%.
            Add(report, "HC014", "Resources", IssueSeverity.Info, 5, Pct(noResource.Count, incomplete.Count),
                o.MaxNoResourcePercent, "%", Ids(noResource));

            // Activity IDs used more than once
            var duplicateIds = activities.GroupBy(a => a.ActivityId).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            // The value is the number of distinct duplicated IDs, not the number of activities:
            // three activities sharing A4 count as 1.
            Add(report, "HC015", "Data Quality", IssueSeverity.Critical, 9, duplicateIds.Count, 0, "count", duplicateIds);

            // Score from the weights of the passed checks
            var totalWeight = report.Checks.Sum(c => c.Weight);
            // The fifteen weights sum to 100, so the score equals the passed weight. For example,
            // failing HC007 (8) and HC015 (9) leaves 83.
            var passedWeight = report.Checks.Where(c => c.Passed).Sum(c => c.Weight);
            // The zero-weight guard gives 100 when there are no checks.
            report.OverallScore = totalWeight > 0 ? (int)Math.Round(100.0 * passedWeight / totalWeight) : 100;
            // Each band is an inclusive lower bound: 90 is Excellent, 83 is Good, and 39 is
            // Critical.
            report.Grade = report.OverallScore >= 90 ? HealthGrade.Excellent
                : report.OverallScore >= 75 ? HealthGrade.Good
                : report.OverallScore >= 60 ? HealthGrade.Fair
                : report.OverallScore >= 40 ? HealthGrade.Poor
                : HealthGrade.Critical;

            sw.Stop();
            report.AnalysisDuration = sw.Elapsed;
            return report;
        }

        /// <summary>
        /// Appends one HealthCheckResult, so report.Checks keeps the call order. Value is stored
        /// rounded to one decimal, but Passed uses the unrounded value, so 5.04% is shown as 5.0
        /// yet still fails a 5% limit.
        /// </summary>
        private static void Add(HealthReport report, string checkId, string category, IssueSeverity severity, int weight,
            double value, double threshold, string unit, IEnumerable<string> affected,
            object[]? descArgs = null, object[]? fixArgs = null)
        {
            // The texts come from keys such as health.hc001.name, .desc and .fix. A description or
            // fix is formatted only when its argument array is given.
            var key = "health." + checkId.ToLowerInvariant();
            report.Checks.Add(new HealthCheckResult
            {
                CheckId = checkId,
                CheckName = Lang.Get(key + ".name"),
                Description = descArgs == null ? Lang.Get(key + ".desc") : Lang.Fmt(key + ".desc", descArgs),
                Recommendation = fixArgs == null ? Lang.Get(key + ".fix") : Lang.Fmt(key + ".fix", fixArgs),
                Category = category,
                Severity = severity,
                Weight = weight,
                Value = Math.Round(value, 1),
                Threshold = threshold,
                Unit = unit,
                Passed = value <= threshold,
                AffectedActivityIds = affected.ToList()
            });
        }

        /// <summary>
        /// Returns a percentage, or 0 when total is 0; for example, 2 of 8 gives 25.
        /// </summary>
        private static double Pct(int count, int total) => total > 0 ? (double)count / total * 100 : 0;

        private static IEnumerable<string> Ids(IEnumerable<XerActivity> activities) => activities.Select(a => a.ActivityId);

        /// <summary>
        /// Relationships are identified by their TaskPredId, as in Rel#3.
        /// </summary>
        private static IEnumerable<string> RelIds(IEnumerable<XerRelationship> rels) => rels.Select(r => $"Rel#{r.TaskPredId}");
    }
}
