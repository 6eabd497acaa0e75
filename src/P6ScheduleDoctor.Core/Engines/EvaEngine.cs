/*
 * Computes earned-value figures from a parsed schedule file. Analyze picks a project, filters
 * activities and resource assignments by the optional id, and chooses one cost source for the
 * whole run. Each workable activity then gets budget, actual and remaining amounts, earned value
 * by the chosen method, and planned value interpolated across its planned dates. Activity items
 * are summed by AggregateMetrics into a project total and per-WBS summaries. AssessPerformance
 * turns the total into status bands and narrative text, and the ten worst cost and schedule
 * variances are kept.
 */
using System.Diagnostics;
using P6ScheduleDoctor.Core.Models;

namespace P6ScheduleDoctor.Core.Engines;

public class EvaEngine
{
    public EvaReport Analyze(XerFile xer, int? projectId = null, EarnedValueMethod method = EarnedValueMethod.PercentComplete)
    {
        var sw = Stopwatch.StartNew();
        
        // An id that matches no project leaves project null, so the name falls back to the file
        // name and the data date to the current clock.
        var project = projectId != null
            ? xer.Projects.FirstOrDefault(p => p.ProjectId == projectId.Value)
            : xer.Projects.FirstOrDefault();

        // With no id, every activity and assignment in the file is used, while only the first
        // project supplies name and dates.
        var activities = projectId != null
            ? xer.Activities.Where(a => a.ProjectId == projectId.Value).ToList()
            : xer.Activities;

        var resourceAssignments = projectId != null
            ? xer.ResourceAssignments.Where(ra => ra.ProjectId == projectId.Value).ToList()
            : xer.ResourceAssignments;

        // With no project data date, planned values depend on when the analysis runs.
        var dataDate = project?.DataDate ?? DateTime.Now;

        var report = new EvaReport
        {
            ProjectName = project?.ProjectName ?? xer.FileName,
            DataDate = dataDate,
            PlannedStart = project?.PlannedStartDate,
            PlannedFinish = project?.MustFinishByDate ?? project?.FinishDate
        };

        // Determine data source
        // Priority: ResourceAssignments.TargetCost → Activity.BudgetCost → Duration-based
        var hasResourceCosts = resourceAssignments.Any(ra => ra.TargetCost > 0 || ra.ActualCost > 0);
        var hasActivityCosts = activities.Any(a => a.BudgetCost > 0 || a.ActualCost > 0);
        
        // The source is decided once for all activities: a single assignment with positive target
        // or actual cost selects ResourceAssignments for every activity, even those that have no
        // assignment of their own.
        report.DataSource = hasResourceCosts 
            ? EvaDataSource.ResourceAssignments
            : hasActivityCosts 
                ? EvaDataSource.ActivityCosts 
                : EvaDataSource.DurationBased;
        // The method only affects activities that are neither complete nor not started; the other
        // two cases ignore it.
        report.Method = method;

        // Build resource assignment lookup for fast cost calculation
        // Sum all resource assignments per activity
        var raByActivity = resourceAssignments
            .GroupBy(ra => ra.TaskId)
            .ToDictionary(
                g => g.Key,
                g => new
                {
                    BAC = g.Sum(ra => ra.TargetCost),
                    AC = g.Sum(ra => ra.ActualCost),
                    ETC = g.Sum(ra => ra.RemainingCost)
                }
            );

        // Calculate per-activity EVA
        foreach (var act in activities.Where(a => a.IsWorkable).ToList())
        {
            // Only activities with IsWorkable true get an item, so the rest are absent from
            // totals, WBS groups and top lists.
            var item = new EvaActivityItem
            {
                ActivityId = act.ActivityId,
                ActivityName = act.ActivityName,
                WbsId = act.WbsId,
                Status = act.Status,
                PercentComplete = act.PercentComplete
            };

            // Get costs based on selected source
            switch (report.DataSource)
            {
                // Costs are summed per TaskId, so two assignments with TargetCost 300 and 200 give
                // a BAC of 500.
                case EvaDataSource.ResourceAssignments:
                    // Priority 1: Sum resource assignment costs
                    if (raByActivity.TryGetValue(act.TaskId, out var costs))
                    {
                        item.BAC = costs.BAC;
                        item.AC = costs.AC;
                        item.ETC = costs.ETC;
                    }
                    else
                    {
                        // Fallback to activity-level costs if no resource assignments
                        item.BAC = act.BudgetCost;
                        item.AC = act.ActualCost;
                        item.ETC = act.RemainingCost;
                    }
                    break;
                    
                case EvaDataSource.ActivityCosts:
                    // Priority 2: Use activity-level budget/actual costs
                    item.BAC = act.BudgetCost;
                    item.AC = act.ActualCost;
                    item.ETC = act.RemainingCost;
                    break;
                    
                // Here BAC, AC and ETC hold durations, so every later sum, index and forecast is
                // in duration units rather than money.
                case EvaDataSource.DurationBased:
                    // Priority 3: Fallback to duration-based (no dollar amounts)
                    item.BAC = act.OriginalDuration;
                    item.AC = act.ActualDuration;
                    item.ETC = act.RemainingDuration;
                    break;
            }

            // --- EV Calculation ---
            if (act.IsComplete)
            {
                // A complete activity earns its full BAC whatever percent was recorded, and the
                // item's percent is overwritten with 100.
                item.EV = item.BAC;
                item.PercentComplete = 100;
            }
            else if (act.IsNotStarted)
            {
                // Not-started activities earn nothing, even if a percent complete is recorded.
                item.EV = 0;
            }
            else
            {
                // Use specified EarnedValueMethod
                double methodPercent = method switch
                {
                    EarnedValueMethod.PercentComplete => act.PercentComplete / 100.0,
                    EarnedValueMethod.PhysicalPercent => act.PercentComplete / 100.0, // Same as percent complete
                    EarnedValueMethod.Fixed50_50 => 0.5,
                    EarnedValueMethod.Fixed0_100 => 0.0, // Conservative
                    _ => act.PercentComplete / 100.0
                };
                // With BAC 1000 and 40 percent complete, EV is 400 under PercentComplete, 500
                // under Fixed50_50 and 0 under Fixed0_100.
                item.EV = item.BAC * methodPercent;
            }

            // --- PV Calculation (from planned dates) ---
            item.PV = CalculatePlannedValue(act, item.BAC, dataDate);

            // --- EVA Variances ---
            item.SV = item.EV - item.PV;
            // A positive CV means more value was earned than was spent.
            item.CV = item.EV - item.AC;

            // --- EVA Indices ---
            item.SPI = item.PV > 0 ? item.EV / item.PV : 1.0;
            // A zero denominator gives an index of 1.0 rather than dividing by zero. For example,
            // BAC 1000, EV 400 and AC 500 give a CPI of 0.8 and an EAC of 1250. When EV is 0 and
            // AC is positive, CPI is 0 and EAC falls back to BAC.
            item.CPI = item.AC > 0 ? item.EV / item.AC : 1.0;

            // --- Forecasts ---
            item.EAC = item.CPI > 0 ? item.BAC / item.CPI : item.BAC;

            report.Activities.Add(item);
        }

        // Project-level summary
        report.Summary = AggregateMetrics(report.Activities, "Project Total");

        // WBS breakdown
        var wbsDict = xer.WbsNodes.ToDictionary(w => w.WbsId, w => w);
        // Building the lookup above needs each WbsId to be unique, because ToDictionary throws on
        // a repeated key. Groups are ordered by WbsId.
        var wbsGroups = report.Activities.GroupBy(a => a.WbsId).OrderBy(g => g.Key);

        foreach (var group in wbsGroups)
        {
            // Ids with no matching WBS node are labelled by number alone.
            var wbsName = wbsDict.TryGetValue(group.Key, out var wbs)
                ? $"{wbs.WbsShortName} — {wbs.WbsName}"
                : $"WBS #{group.Key}";
                
            var summary = AggregateMetrics(group.ToList(), wbsName);
            // The id is stamped on the summary after aggregation, because AggregateMetrics only
            // takes a name.
            summary.WbsId = group.Key;
            report.WbsBreakdown.Add(summary);
        }

        // Performance assessment
        report.Assessment = AssessPerformance(report.Summary);

        // Top variances
        report.TopCostVariances = report.Activities
            .Where(a => a.BAC > 0 && !double.IsNaN(a.CV) && !double.IsInfinity(a.CV))
            .OrderBy(a => a.CV)
            .Take(10)
            .ToList();

        // As with the cost list, items with zero BAC or a non-finite variance are skipped, and the
        // most negative variances come first, at most ten.
        report.TopScheduleVariances = report.Activities
            .Where(a => a.BAC > 0 && !double.IsNaN(a.SV) && !double.IsInfinity(a.SV))
            .OrderBy(a => a.SV)
            .Take(10)
            .ToList();

        sw.Stop();
        // Elapsed time covers the whole analysis, including grouping and the top lists.
        report.AnalysisDuration = sw.Elapsed;

        return report;
    }

    /// <summary>
    /// Calculates Planned Value (PV) for an activity based on baseline schedule.
    /// PV represents the planned value of work scheduled to be completed by the data date.
    /// </summary>
    private double CalculatePlannedValue(XerActivity act, double bac, DateTime dataDate)
    {
        // Priority: Baseline → Target → Early
        var plannedStart = act.BaselineStartDate ?? act.TargetStartDate ?? act.EarlyStartDate;
        // Start and finish are chosen independently, so a baseline start may pair with a target or
        // early finish.
        var plannedFinish = act.BaselineFinishDate ?? act.TargetFinishDate ?? act.EarlyFinishDate;

        // Without both dates, the activity contributes no planned value and its SPI defaults to
        // 1.0.
        if (!plannedStart.HasValue || !plannedFinish.HasValue)
        {
            // No planned dates - no planned value
            return 0;
        }

        if (act.IsComplete && dataDate >= plannedFinish.Value)
        {
            return bac; // Completed work was fully planned by its planned finish
        }

        if (dataDate >= plannedFinish.Value)
        {
            // Data date is after planned finish - all work should be done
            return bac;
        }

        // A data date exactly on the planned start still gives zero.
        if (dataDate <= plannedStart.Value)
        {
            // Data date is before planned start - no work planned yet
            return 0;
        }

        // Linear interpolation: PV = BAC × (elapsed planned time / total planned time)
        var totalPlanned = (plannedFinish.Value - plannedStart.Value).TotalDays;
        if (totalPlanned <= 0)
            return bac; // Same day start/finish - treat as complete

        var elapsed = (dataDate - plannedStart.Value).TotalDays;
        // TotalDays counts calendar time, including non-work days. With a start on day 0, a finish
        // on day 10 and a data date of day 4, the fraction is 0.4, so a BAC of 1000 gives a PV of
        // 400.
        var pvPercent = Math.Min(1.0, Math.Max(0.0, elapsed / totalPlanned));
        
        return bac * pvPercent;
    }

    /// <summary>
    /// Aggregates individual activity metrics into summary metrics.
    /// </summary>
    private EvaSummary AggregateMetrics(List<EvaActivityItem> items, string name)
    {
        // Status counts match the literal codes TK_Complete and TK_Active only.
        var summary = new EvaSummary
        {
            Name = name,
            ActivityCount = items.Count,
            CompletedCount = items.Count(a => a.Status == "TK_Complete"),
            InProgressCount = items.Count(a => a.Status == "TK_Active"),

            // Aggregate EVMS fundamentals
            BAC = items.Sum(a => a.BAC),
            PV = items.Sum(a => a.PV),
            EV = items.Sum(a => a.EV),
            AC = items.Sum(a => a.AC),
            ETC = items.Sum(a => a.ETC)
        };

        // Calculate variances
        summary.SV = summary.EV - summary.PV;
        summary.CV = summary.EV - summary.AC;

        // Calculate indices
        summary.SPI = summary.PV > 0 ? summary.EV / summary.PV : 1.0;
        // Indices come from the summed amounts, not an average of item indices, so activities with
        // larger budgets weigh more.
        summary.CPI = summary.AC > 0 ? summary.EV / summary.AC : 1.0;

        // Calculate forecasts (all three methods)
        summary.EAC_CPI = summary.CPI > 0 ? summary.BAC / summary.CPI : summary.BAC;
        // With BAC 1000, CPI 0.8 and SPI 0.8, the combined EAC is 1000 / 0.64 = 1562.5.
        summary.EAC_Combined = (summary.CPI * summary.SPI) > 0 
            ? summary.BAC / (summary.CPI * summary.SPI) 
            : summary.BAC;
        // The bottom-up EAC uses the recorded remaining amounts instead of a performance index.
        summary.EAC_Bottom = summary.AC + summary.ETC;
        summary.ETC_Forecast = summary.EAC_CPI - summary.AC;
        // A negative VAC means the CPI-based forecast exceeds the budget.
        summary.VAC = summary.BAC - summary.EAC_CPI;

        // Calculate TCPI to budget
        var remainingBac = summary.BAC - summary.AC;
        // With BAC 1000, EV 400 and AC 500, TCPI is 600 / 500 = 1.2. When AC reaches or exceeds
        // BAC, there is no remaining budget and TCPI becomes positive infinity.
        summary.TCPI = remainingBac > 0 
            ? (summary.BAC - summary.EV) / remainingBac 
            : double.PositiveInfinity;
        
        // Handle NaN TCPI; an infinite one (budget already spent) stays, as no CPI can reach it
        if (double.IsNaN(summary.TCPI))
            summary.TCPI = 0;

        // Percentages
        summary.PercentComplete = summary.BAC > 0 ? (summary.EV / summary.BAC) * 100 : 0;
        summary.PercentSpent = summary.BAC > 0 ? (summary.AC / summary.BAC) * 100 : 0;
        summary.SVPercent = summary.PV > 0 ? (summary.SV / summary.PV) * 100 : 0;
        // Each percentage reads 0 when its base is zero, rather than dividing by zero.
        summary.CVPercent = summary.EV > 0 ? (summary.CV / summary.EV) * 100 : 0;

        return summary;
    }

    /// <summary>
    /// Provides narrative assessment of project performance with SPI/CPI status.
    /// </summary>
    private EvaAssessment AssessPerformance(EvaSummary summary)
    {
        // Arms are tested top to bottom, so each index falls into the first band it meets: an SPI
        // of 0.9 is Behind, and 0.95 is Caution.
        var assessment = new EvaAssessment();

        // Schedule Status
        assessment.ScheduleStatus = summary.SPI switch
        {
            >= 1.0 => EvaStatus.OnTrack,
            >= 0.95 => EvaStatus.Caution,
            >= 0.85 => EvaStatus.Behind,
            _ => EvaStatus.Critical
        };
        
        assessment.ScheduleNarrative = summary.SPI switch
        {
            >= 1.0 => $"Project is ahead of schedule (SPI={summary.SPI:F2}). Earning value faster than planned.",
            >= 0.95 => $"Project is slightly behind schedule (SPI={summary.SPI:F2}). Within acceptable range but needs monitoring.",
            >= 0.85 => $"Project is behind schedule (SPI={summary.SPI:F2}). Corrective action recommended.",
            _ => $"Project is critically behind schedule (SPI={summary.SPI:F2}). Immediate intervention required."
        };

        // Cost Status
        assessment.CostStatus = summary.CPI switch
        {
            >= 1.0 => EvaStatus.OnTrack,
            >= 0.95 => EvaStatus.Caution,
            >= 0.85 => EvaStatus.Behind,
            _ => EvaStatus.Critical
        };
        
        assessment.CostNarrative = summary.CPI switch
        {
            >= 1.0 => $"Project is under budget (CPI={summary.CPI:F2}). Getting more value per dollar spent.",
            >= 0.95 => $"Project is slightly over budget (CPI={summary.CPI:F2}). Minor cost overruns detected.",
            >= 0.85 => $"Project is over budget (CPI={summary.CPI:F2}). Cost control measures needed.",
            _ => $"Project has critical cost overruns (CPI={summary.CPI:F2}). Budget revision may be required."
        };

        // Overall Status (worst of both)
        assessment.OverallStatus = (assessment.ScheduleStatus, assessment.CostStatus) switch
        {
            (EvaStatus.OnTrack, EvaStatus.OnTrack) => EvaStatus.OnTrack,
            (EvaStatus.Critical, _) => EvaStatus.Critical,
            (_, EvaStatus.Critical) => EvaStatus.Critical,
            (EvaStatus.Behind, _) => EvaStatus.Behind,
            (_, EvaStatus.Behind) => EvaStatus.Behind,
            _ => EvaStatus.Caution
        };

        // EAC Narrative
        if (summary.VAC < 0)
        {
            // N0 rounds to whole units, so a VAC of -250.4 reads as 250 more.
            assessment.EacNarrative = $"At current performance, project will cost {Math.Abs(summary.VAC):N0} more than budgeted (EAC={summary.EAC_CPI:N0}).";
        }
        else if (summary.VAC > 0)
        {
            assessment.EacNarrative = $"At current performance, project will finish {summary.VAC:N0} under budget (EAC={summary.EAC_CPI:N0}).";
        }
        else
        {
            // Only a VAC of exactly zero reaches this text.
            assessment.EacNarrative = $"Project is exactly on budget (EAC={summary.EAC_CPI:N0}).";
        }

        // TCPI Narrative
        if (summary.TCPI > 1.2)
        {
            // An infinite TCPI (budget already spent) also lands in this band.
            assessment.TcpiNarrative = $"To finish within budget, remaining work must achieve CPI of {summary.TCPI:F2} — very difficult.";
        }
        else if (summary.TCPI > 1.0)
        {
            assessment.TcpiNarrative = $"To finish within budget, remaining work must achieve CPI of {summary.TCPI:F2} — achievable with discipline.";
        }
        else
        {
            // Any TCPI of 1.0 or less, including 0, reports the budget as achievable.
            assessment.TcpiNarrative = $"Budget target is achievable (TCPI={summary.TCPI:F2}).";
        }

        return assessment;
    }
}
