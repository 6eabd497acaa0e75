/*
 * Builds a TrendReport from two or more XER schedule snapshots. Each file is parsed (or taken
 * pre-parsed) and one project is chosen per file; HealthScoreEngine and DcmaEngine run scoped to
 * that project, and activity, relationship and float counts are gathered into a TrendSnapshot.
 * Snapshots are then sorted by data date. CalculateTrends compares the first and last snapshots
 * and fills per-period deltas, and GenerateAlerts mostly compares the last two. Both depend on
 * that sort, because they read trends from list position.
 */
using P6ScheduleDoctor.Core.Models;
using P6ScheduleDoctor.Core.Parsers;

namespace P6ScheduleDoctor.Core.Engines;

/// <summary>
/// Analyzes multiple schedule snapshots over time to detect trends,
/// scope creep, deteriorating quality, and float erosion.
/// </summary>
public class TrendEngine
{
    /// <summary>
    /// Runs health + DCMA checks on each XER file and compares them.
    /// Files are sorted by DataDate ascending.
    /// </summary>
    public TrendReport Analyze(IEnumerable<string> xerFilePaths, int? projectId = null)
    {
        // Every path is parsed through ToList before any analysis starts, so a file that fails to
        // parse stops the whole run before any scoring.
        var parser = new XerParser();
        var xerFiles = xerFilePaths.Select(p => parser.Parse(p)).ToList();
        return Analyze(xerFiles, projectId);
    }

    /// <summary>
    /// Runs health + DCMA checks on pre-parsed XER files and compares them.
    /// Scoped to a specific project (or first project in each file when null).
    /// </summary>
    public TrendReport Analyze(IList<XerFile> xerFiles, int? projectId = null)
    {
        // Two snapshots is the minimum because every trend and alert compares at least two
        // periods.
        if (xerFiles == null || xerFiles.Count < 2)
            throw new ArgumentException("Trend analysis requires at least 2 XER snapshots.");

        // Warn about multi-project XER files with different project names
        var projectNames = xerFiles.Select(x => {
            // This uses the same project choice as the main loop. When a projectId is given but a
            // file has no such project, the file name stands in as the name.
            var proj = projectId == null ? x.Projects.FirstOrDefault() : x.Projects.FirstOrDefault(p => p.ProjectId == projectId.Value);
            return proj?.ProjectName ?? x.FileName;
        }).Distinct().ToList();
        // This is only a log warning, and analysis continues with the mixed snapshots. When
        // projectId is given, differing names are not reported.
        if (projectNames.Count > 1 && projectId == null)
        {
            AppLogger.Warn($"Trend: multiple project names detected across snapshots: {string.Join(", ", projectNames)}. Consider using projectId parameter for precise matching.");
        }

        // One instance of each engine is reused for every snapshot.
        var healthEngine = new HealthScoreEngine();
        var dcmaEngine = new DcmaEngine();

        var snapshots = new List<TrendSnapshot>();

        foreach (var x in xerFiles)
        {
            var project = projectId == null
                ? x.Projects.FirstOrDefault()
                : x.Projects.FirstOrDefault(p => p.ProjectId == projectId.Value);
            // With no projectId this falls back to the first project's id. If the file has no
            // projects, scopeId is null and every activity and relationship in the file is
            // counted. A given projectId is kept even when the file lacks it, which filters the
            // counts to that id.
            var scopeId = projectId ?? project?.ProjectId;
            var health = healthEngine.Analyze(x, scopeId);
            var dcma = dcmaEngine.Analyze(x, scopeId);

            // Filter activities/relationships for snapshot metrics
            var activities = scopeId == null ? x.Activities.ToList() : x.Activities.Where(a => a.ProjectId == scopeId.Value).ToList();
            var relationships = scopeId == null ? x.Relationships.ToList() : x.Relationships.Where(r => r.ProjectId == scopeId.Value).ToList();

            double projHours = x.ProjectHoursPerDay;
            // Float is compared in hours, so the 44-day limit is converted with the file's hours
            // per day. For example, at 8 hours per day the threshold is 352 hours.
            double highFloatHours = 44 * projHours; // DCMA metric: 44 work days threshold
            // Only incomplete, workable activities feed the float, criticality and constraint
            // counts; completed work is left out.
            var incompleteActivities = activities.Where(a => a.IsIncomplete && a.IsWorkable).ToList();

            // A snapshot without a matching project gets DateTime.MinValue as its data date, so it
            // sorts ahead of every dated snapshot.
            snapshots.Add(new TrendSnapshot
            {
                FileName = x.FileName,
                DataDate = project?.DataDate ?? DateTime.MinValue,
                ProjectName = project?.ProjectName ?? x.FileName,

                HealthScore = health.OverallScore,
                HealthGrade = health.GradeLabel,
                FailedChecks = health.FailedCount,

                DcmaPassed = dcma.PassedCount,
                DcmaTotal = dcma.TotalMetrics,
                DcmaOverallPass = dcma.OverallPass,

                TotalActivities = activities.Count,
                CompletedActivities = activities.Count(a => a.Status == "TK_Complete"),
                InProgressActivities = activities.Count(a => a.Status == "TK_Active"),
                NotStartedActivities = activities.Count(a => a.Status == "TK_NotStart"),
                TotalRelationships = relationships.Count,
                NegativeLagCount = relationships.Count(r => r.LagHours < 0),
                NonFsCount = relationships.Count(r => r.RelationType != "PR_FS"),
                LaggedRelationships = relationships.Count(r => r.LagHours > 0),

                CriticalActivities = incompleteActivities.Count(a => a.TotalFloat <= 0),
                HighFloatActivities = incompleteActivities.Count(a => a.TotalFloat > highFloatHours),
                NegativeFloatActivities = incompleteActivities.Count(a => a.HasNegativeFloat),
                AvgFloatDays = incompleteActivities.Count > 0 ? incompleteActivities.Average(a => a.TotalFloatDays) : 0,
                HardConstraints = incompleteActivities.Count(a => a.HasAnyHardConstraint),
                OverallPercentComplete = activities.Count > 0
                    ? (double)activities.Count(a => a.Status == "TK_Complete") / activities.Count * 100
                    : 0,

                CheckResults = health.Checks.Select(c => new TrendCheckPoint
                {
                    CheckId = c.CheckId,
                    Value = c.Value,
                    Passed = c.Passed,
                    AffectedCount = c.AffectedCount
                }).ToList()
            });
        }

        // Sort by data date
        snapshots = snapshots.OrderBy(s => s.DataDate).ToList();

        // Because the list is sorted, First and Last give the earliest and latest data dates. The
        // report takes its name from the earliest snapshot.
        var report = new TrendReport
        {
            ProjectName = snapshots.First().ProjectName,
            Snapshots = snapshots,
            PeriodCount = snapshots.Count,
            FirstDate = snapshots.First().DataDate,
            LastDate = snapshots.Last().DataDate
        };

        CalculateTrends(report);
        GenerateAlerts(report);

        return report;
    }

    private void CalculateTrends(TrendReport report)
    {
        var s = report.Snapshots;
        if (s.Count < 2) return;

        var first = s.First();
        var last = s.Last();

        // Overall direction
        report.HealthScoreTrend = last.HealthScore - first.HealthScore;
        // Each trend is last minus first, so a positive value means the count rose over the whole
        // span.
        report.DcmaPassedTrend = last.DcmaPassed - first.DcmaPassed;
        report.CriticalActivityTrend = last.CriticalActivities - first.CriticalActivities;
        report.HighFloatTrend = last.HighFloatActivities - first.HighFloatActivities;
        report.NegativeLagTrend = last.NegativeLagCount - first.NegativeLagCount;

        // The direction only changes when the score moves by more than 5 points. For example, a
        // change of +6 is Improving, -6 is Deteriorating, and anything from -5 to +5 inclusive is
        // Stable.
        report.OverallDirection = report.HealthScoreTrend > 5 ? TrendDirection.Improving :
                                   report.HealthScoreTrend < -5 ? TrendDirection.Deteriorating :
                                   TrendDirection.Stable;

        // Calculate deltas between consecutive periods
        for (int i = 1; i < s.Count; i++)
        {
            // The loop starts at index 1, so the earliest snapshot keeps its default delta values.
            var prev = s[i - 1];
            var curr = s[i];
            curr.HealthScoreDelta = curr.HealthScore - prev.HealthScore;
            curr.DcmaPassedDelta = curr.DcmaPassed - prev.DcmaPassed;
            curr.ActivityCountDelta = curr.TotalActivities - prev.TotalActivities;
            curr.CriticalDelta = curr.CriticalActivities - prev.CriticalActivities;
            // Completion here is a count-based percentage, so for example 30 of 120 activities
            // complete gives 25. Durations are not weighted.
            curr.CompletionDelta = curr.OverallPercentComplete - prev.OverallPercentComplete;
        }

        // Identify improved/deteriorated checks (first vs last)
        var firstChecks = first.CheckResults.Select(c => c.CheckId).ToList();
        // Only check ids present in the first snapshot are compared. A check that appears only in
        // the last snapshot is never listed, and a check whose pass state did not change goes in
        // neither list.
        foreach (var checkId in firstChecks)
        {
            var firstCheck = first.CheckResults.FirstOrDefault(c => c.CheckId == checkId);
            var lastCheck = last.CheckResults.FirstOrDefault(c => c.CheckId == checkId);
            if (firstCheck != null && lastCheck != null)
            {
                if (firstCheck.Passed && !lastCheck.Passed)
                    report.DeterioratedChecks.Add(checkId);
                else if (!firstCheck.Passed && lastCheck.Passed)
                    report.ImprovedChecks.Add(checkId);
            }
        }
    }

    private void GenerateAlerts(TrendReport report)
    {
        var s = report.Snapshots;
        if (s.Count < 2) return;

        var last = s.Last();
        // Every alert below compares the last two periods, except float erosion, which scans all
        // snapshots.
        var prev = s[s.Count - 2];

        // Health score dropped significantly
        if (last.HealthScore < prev.HealthScore - 10)
        {
            // An alert needs a drop of more than 10 points. For example, 80 to 69 alerts, but 80
            // to 70 does not.
            report.Alerts.Add(new TrendAlert
            {
                Severity = AlertSeverity.Critical,
                Message = $"Health score dropped significantly: {prev.HealthScore} → {last.HealthScore} (-{prev.HealthScore - last.HealthScore} points)",
                Metric = "HealthScore"
            });
        }

        // DCMA compliance lost
        if (prev.DcmaOverallPass && !last.DcmaOverallPass)
        {
            // This fires only on a change from pass to fail; a schedule that was already failing
            // raises no alert here.
            report.Alerts.Add(new TrendAlert
            {
                Severity = AlertSeverity.Critical,
                Message = $"DCMA compliance lost: was PASS ({prev.DcmaPassed}/{prev.DcmaTotal}), now FAIL ({last.DcmaPassed}/{last.DcmaTotal})",
                Metric = "DCMA"
            });
        }

        // Critical activities increased by 50% or more
        if (last.CriticalActivities > prev.CriticalActivities * 1.5 && last.CriticalActivities > 10)
        {
            // Both conditions must hold. For example, 8 to 13 alerts (13 > 12 and 13 > 10), while
            // 4 to 9 does not. When the previous count is 0, any count above 10 alerts.
            report.Alerts.Add(new TrendAlert
            {
                Severity = AlertSeverity.Warning,
                Message = $"Critical activities increased 50%+: {prev.CriticalActivities} → {last.CriticalActivities}",
                Metric = "CriticalPath"
            });
        }

        // New negative lags introduced
        if (last.NegativeLagCount > prev.NegativeLagCount)
        {
            // Any rise in the negative-lag count alerts, even by one relationship.
            report.Alerts.Add(new TrendAlert
            {
                Severity = AlertSeverity.Warning,
                Message = $"New negative lags introduced: {prev.NegativeLagCount} → {last.NegativeLagCount}",
                Metric = "NegativeLags"
            });
        }

        // Activity count jumped (possible scope creep)
        if (last.TotalActivities > prev.TotalActivities * 1.1 && last.TotalActivities > prev.TotalActivities + 50)
        {
            // Growth must be over 10% and more than 50 activities. For example, 200 to 260 alerts
            // (260 > 220 and 260 > 250), while 1000 to 1090 does not (1090 is not above 1100).
            report.Alerts.Add(new TrendAlert
            {
                Severity = AlertSeverity.Warning,
                Message = $"Possible scope creep: activity count grew {prev.TotalActivities} → {last.TotalActivities} (+{last.TotalActivities - prev.TotalActivities})",
                Metric = "ScopeCreep"
            });
        }

        // Completion % stalled
        if (Math.Abs(last.OverallPercentComplete - prev.OverallPercentComplete) < 0.1
            && last.OverallPercentComplete > 0 && last.OverallPercentComplete < 100)
        {
            // A stall is a change of under 0.1 percentage points while completion lies strictly
            // between 0 and 100, so unstarted and finished schedules never raise it.
            report.Alerts.Add(new TrendAlert
            {
                Severity = AlertSeverity.Warning,
                Message = $"No measurable progress between periods: {prev.OverallPercentComplete:F1}% → {last.OverallPercentComplete:F1}%",
                Metric = "Progress"
            });
        }

        // Float erosion - consistent decline across 3+ periods
        if (s.Count >= 3)
        {
            // The average float must fall strictly at every step. A single equal or higher value
            // clears the flag, so a flat period blocks the alert.
            bool floatEroding = true;
            for (int i = 1; i < s.Count; i++)
            {
                if (s[i].AvgFloatDays >= s[i - 1].AvgFloatDays)
                { floatEroding = false; break; }
            }
            if (floatEroding)
            {
                // The message reports the drop from the earliest snapshot to the latest across all
                // periods, not just the last two.
                report.Alerts.Add(new TrendAlert
                {
                    Severity = AlertSeverity.Warning,
                    Message = $"Float eroding consistently: avg float dropped from {s.First().AvgFloatDays:F1} to {last.AvgFloatDays:F1} days over {s.Count} periods",
                    Metric = "FloatErosion"
                });
            }
        }
    }
}
