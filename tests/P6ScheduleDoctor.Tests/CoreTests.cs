/*
 * Exercises the core engines end to end on XER text built by the statically imported TestXer
 * helpers. The tests cover parsing, the fifteen health checks and their score, DCMA metrics and
 * presets, earned value, comparison, trends across snapshots, automatic fixes and translations.
 * Most tests start from the Clean() or Dirty() schedule and assert exact values, so any change to
 * those fixtures or to an engine default shows up here. File-based tests write into a fresh folder
 * from NewFolder. LangTests changes the process-wide language and restores English afterwards,
 * because other assertions expect English texts.
 */
using System.Security.Cryptography;
using System.Text;
using P6ScheduleDoctor.Core.Engines;
using P6ScheduleDoctor.Core.Localization;
using P6ScheduleDoctor.Core.Models;
using P6ScheduleDoctor.Core.Parsers;
using static P6ScheduleDoctor.Tests.TestXer;

namespace P6ScheduleDoctor.Tests;

public class ParserTests
{
    [Fact]
    public void Parse_ReadsTablesTypedRowsAndCalendarHours()
    {
        // A1 runs on calendar 2 and carries the extra restart and reend columns, while A2 leaves
        // them empty. Relationship 7 runs A1 to A2 and relationship 8 runs A2 to A1, so each lag
        // lands on a different successor calendar.
        var xer = Parse(Header() + Table("TASK", TaskFields + "|restart_date|reend_date",
                Task(1, "A1", calendar: 2, totalFloat: 40, freeFloat: 20) + "|2026-03-10 08:00|2026-04-10 17:00", Task(2, "A2") + "||")
            + Rels(Rel(7, 1, 2, lagHours: 24)) + Rels(Rel(8, 2, 1, lagHours: 20)));

        // Raw tables are kept in file order, and Header() contributes the PROJECT and CALENDAR
        // tables ahead of TASK.
        Assert.Equal(new[] { "PROJECT", "CALENDAR", "TASK", "TASKPRED" }, xer.RawTables.Keys);
        Assert.Equal("TEST-PRJ", xer.Projects.Single().ProjectShortName);
        Assert.Equal(new DateTime(2026, 3, 2, 8, 0, 0), xer.Projects[0].DataDate);
        var a1 = xer.Activities[0];
        // Calendar 2 gives 10 h/day, so the 40 h of total float becomes 4 days.
        Assert.Equal(10, a1.HoursPerDay);
        Assert.Equal(4, a1.TotalFloatDays);
        // A2 has no calendar of its own here and uses 8 h/day.
        Assert.Equal(8, xer.Activities[1].HoursPerDay);
        // Baseline from the target dates, not the remaining ones; header fields in their standard places
        Assert.Equal((new DateTime(2026, 3, 2, 8, 0, 0), new DateTime(2026, 3, 31, 17, 0, 0)), (a1.BaselineStartDate, a1.BaselineFinishDate));
        Assert.Equal(("db", "USD"), (xer.DatabaseVersion, xer.CurrencyName));
        // Lag days in the successor's calendar: 24 h on 8 h/day, 20 h on 10 h/day
        Assert.Equal(new[] { 3.0, 2.0 }, xer.Relationships.Select(r => r.LagDays));
    }

    [Fact]
    public void Parse_Windows1252FileKeepsAccentsAndWarns()
    {
        // Over 8 KB of ASCII before the first accent
        var lead = Table("RISKTYPE", "risk_type_id|risk_type", Enumerable.Range(1, 500).Select(i => $"{i}|Risk type {i}"));
        // The 500 risk-type rows are pure ASCII, so the only non-ASCII bytes come late in the
        // file, in the renamed activity.
        var content = Header() + lead + Table("TASK", TaskFields, Task(1, "A1").Replace("Activity A1", "Bétonnage façade"));
        var path = Path.Combine(NewFolder(), "west.xer");
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Code page 1252 is available from Encoding.GetEncoding on .NET only after
        // CodePagesEncodingProvider has been registered, so registration must come first.
        File.WriteAllBytes(path, Encoding.GetEncoding(1252).GetBytes(content));

        var xer = new XerParser().Parse(path);

        Assert.Equal("Bétonnage façade", xer.Activities[0].ActivityName);
        // The parser reports the encoding it chose and adds a warning that mentions Windows-1252.
        Assert.Equal("windows-1252", xer.DetectedEncodingName);
        Assert.Contains(xer.Warnings, w => w.Contains("Windows-1252"));
    }

    [Fact]
    public void Parse_WarnsWhenNoCalendarHoursAndRefusesMissingFile()
    {
        // With no Header there is no CALENDAR table, so the parser warns and every activity gets 8
        // h/day.
        var xer = Parse(Table("TASK", TaskFields, Task(1, "A1")));
        Assert.Contains(xer.Warnings, w => w.Contains("No calendar hours"));
        Assert.Equal(8, xer.Activities[0].HoursPerDay);
        // A path that does not exist throws FileNotFoundException instead of returning an empty
        // file.
        Assert.Throws<FileNotFoundException>(() => new XerParser().Parse(Path.Combine(NewFolder(), "missing.xer")));
    }
}

public class HealthScoreTests
{
    [Fact]
    public void CleanSchedule_PassesAllFifteenChecks()
    {
        var report = new HealthScoreEngine().Analyze(Parse(Clean()));

        // The check IDs must appear in exactly the order Analyze adds them.
        Assert.Equal(Enumerable.Range(1, 15).Select(i => $"HC{i:000}"), report.Checks.Select(c => c.CheckId));
        Assert.All(report.Checks, c => Assert.True(c.Passed, c.CheckId));
        Assert.Equal(100, report.OverallScore);
        Assert.Equal(HealthGrade.Excellent, report.Grade);
        Assert.Equal(21, report.TotalActivities);
        // The expected name assumes the current language is English.
        Assert.Equal("Missing Predecessors (Open Starts)", report.Checks[0].CheckName);
    }

    [Fact]
    public void DirtySchedule_FailsEveryRuleFamily()
    {
        var report = new HealthScoreEngine().Analyze(Parse(Dirty()));
        HealthCheckResult Check(string id) => report.Checks.Single(c => c.CheckId == id);

        // Every check fails, and since all weight is lost the score is 0.
        Assert.All(report.Checks, c => Assert.False(c.Passed, c.CheckId));
        Assert.Equal(0, report.OverallScore);
        Assert.Equal(HealthGrade.Critical, report.Grade);
        // Float and duration in each activity's own calendar: A2 has 40 days on 10 h/day, A3 50 days on 8 h/day
        Assert.Equal(new[] { "A3" }, Check("HC003").AffectedActivityIds);
        // HC009 singles out A3 for the same reason: 50 days of remaining work on 8 h/day exceeds
        // 44 × 8 h.
        Assert.Equal(new[] { "A3" }, Check("HC009").AffectedActivityIds);
        Assert.Equal(new[] { "Rel#3" }, Check("HC007").AffectedActivityIds);
        // HC012 merges future actuals and past forecasts into one list, so the IDs are sorted
        // before they are compared.
        Assert.Equal(new[] { "A4", "A6" }, Check("HC012").AffectedActivityIds.OrderBy(x => x));
        // 51 POBS rows is one over the default MaxPobsRows of 50, and 31 risk types is one over
        // MaxRiskTypes of 30.
        Assert.Equal(51, Check("HC010").Value);
        Assert.Equal(31, Check("HC011").Value);
        Assert.Equal(new[] { "A4" }, Check("HC015").AffectedActivityIds);
        // A value of 100 means every incomplete task lacks a resource assignment, which is twice
        // the 50% limit.
        Assert.Equal(100, Check("HC014").Value);
        // The HC003 description is formatted with the high-float day limit of 44.
        Assert.Contains("44", Check("HC003").Description);
    }

    [Fact]
    public void Score_WeighsFailedChecksIntoGradeBands()
    {
        // A duplicate ID and a lead: HC015 and HC007 fail
        var xer = Parse(Clean(extraTasks: Task(99, "A2"), extraRels: Rel(99, 99, 21, lagHours: -8)));
        var report = new HealthScoreEngine().Analyze(xer);

        Assert.Equal(new[] { "HC007", "HC015" }, report.Checks.Where(c => !c.Passed).Select(c => c.CheckId));
        // The two failed weights are 8 and 9 out of 100, giving 100 − 17 = 83, which falls in the
        // 75–89 Good band.
        Assert.Equal(83, report.OverallScore);
        Assert.Equal(HealthGrade.Good, report.Grade);
    }

    [Fact]
    public void EmptySchedule_ScoresWithoutDividingByZero()
    {
        // A header-only file has no tasks or relationships, so Pct returns 0 and every count is 0.
        // All checks pass and the score is 100.
        var report = new HealthScoreEngine().Analyze(Parse(Header()));
        Assert.Equal(100, report.OverallScore);
        Assert.All(report.Checks, c => Assert.Equal(0, c.Value));
    }

    [Fact]
    public void LagFix_NamesAWaitingActivityForTheProjectType()
    {
        // Renaming A3 to "Pour concrete slab" gives Building keyword hits, and the added 80 h lag
        // makes sure HC006 has a lag to report.
        var xer = Parse(Clean(extraRels: Rel(99, 2, 21, lagHours: 80)).Replace("Activity A3", "Pour concrete slab"));
        var check = new HealthScoreEngine().Analyze(xer).Checks.Single(c => c.CheckId == "HC006");

        Assert.Equal(ProjectTypeClassifier.ProjectType.Building, ProjectTypeClassifier.Classify(xer));
        // The recommendation is set for every check, whether it passed or failed, and includes the
        // waiting-activity name for the Building type.
        Assert.Contains("'Concrete Curing'", check.Recommendation);
    }
}

public class DcmaAndPresetTests
{
    [Fact]
    public void Dcma_AssessesFourteenMetrics()
    {
        var report = new DcmaEngine().Analyze(Parse(Dirty()));

        Assert.Equal(Enumerable.Range(1, 14), report.Metrics.Select(m => m.Number));
        Assert.False(report.OverallPass);
        // On the dirty schedule, metrics 1 to 11 fail and 12 to 14 pass.
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 }, report.Metrics.Where(m => !m.Passed).Select(m => m.Number));
        Assert.True(new DcmaEngine().Analyze(Parse(Clean())).OverallPass);

        // CPLI = (critical path length + critical float) / length: 100 days of critical work, 10 days ahead or behind
        foreach (var (criticalFloat, cpli) in new[] { ("80", 1.1), ("-80", 0.9) })
        {
            // Metrics[12] is the thirteenth metric, CPLI. A critical float of 80 h on 8 h/day is
            // 10 days, so (100 + 10) / 100 = 1.1, and −80 gives 0.9.
            var metric = new DcmaEngine().Analyze(Parse(Clean().Replace(Header(), Header(criticalFloat: criticalFloat)))).Metrics[12];
            Assert.Equal(cpli, metric.MeasuredValue);
            // CPLI passes only when it is above 1.
            Assert.Equal(cpli > 1, metric.Passed);
        }
    }

    [Fact]
    public void Presets_ResolveNamesAndCarryThresholdsToBothEngines()
    {
        // Preset names resolve from short aliases, and an unknown name falls back to Standard
        // instead of throwing.
        Assert.Equal(PresetType.DcmaStrict, AnalysisPresets.Get("strict").Type);
        Assert.Equal("Owner Audit", AnalysisPresets.Get("owner").Name);
        Assert.Equal(PresetType.Standard, AnalysisPresets.Get("no-such-preset").Type);

        // One open start in ten tasks: 10 % fails the 5 % Standard limit, passes the 15 % Quick Check one
        var xer = Parse(Clean(tasks: 10, linkFirst: false));
        foreach (var (name, passes) in new[] { ("standard", false), ("quick", true) })
        {
            var preset = AnalysisPresets.Get(name);
            // The same preset must drive both engines: Checks[0] is HC001 (open starts) and
            // Metrics[0] is DCMA metric 1.
            Assert.Equal(passes, new HealthScoreEngine(preset.Health).Analyze(xer).Checks[0].Passed);
            Assert.Equal(passes, new DcmaEngine(preset.Dcma).Analyze(xer).Metrics[0].Passed);
        }
    }
}

public class EvaTests
{
    // Baseline 2026-03-01 to 03-11, data date 03-06: half the work planned, a quarter done
    private static XerFile Progress(string extra = "", double cost = 0, double actCost = 0) => Parse(
        Header(dataDate: "2026-03-06 08:00") + Table("TASK", TaskFields,
            Task(1, "A1", "TK_Active", pct: 25, baselineStart: "2026-03-01 08:00", baselineEnd: "2026-03-11 08:00",
                remain: 80, cost: cost, actCost: actCost)) + extra);

    [Fact]
    public void Eva_TakesCostsFromTheRichestSource()
    {
        // The assignments carry a cost of 2000 against an activity cost of 1000, and the
        // assignments win. PV is half of 2000, or 1000, and EV is 25% of 2000, or 500, so SPI =
        // 500/1000 = 0.5 and CPI = 500 / actual 1000 = 0.5.
        var byResource = new EvaEngine().Analyze(Progress(Assignments(new[] { 1 }, cost: 2000, actCost: 1000), cost: 1000, actCost: 500));
        Assert.Equal(EvaDataSource.ResourceAssignments, byResource.DataSource);
        Assert.Equal(2000, byResource.Summary.BAC);
        Assert.Equal(0.5, byResource.Summary.SPI, 3);
        Assert.Equal(0.5, byResource.Summary.CPI, 3);

        // Without assignments, EV is 25% of 1000, or 250, and CPI = 250 / 125 = 2.0.
        var byActivity = new EvaEngine().Analyze(Progress(cost: 1000, actCost: 125));
        Assert.Equal(EvaDataSource.ActivityCosts, byActivity.DataSource);
        Assert.Equal(250, byActivity.Summary.EV, 3);
        Assert.Equal(2.0, byActivity.Summary.CPI, 3);

        // With no costs at all, the BAC equals the 80 given as remaining duration, and confidence
        // drops to Approximate.
        var byDuration = new EvaEngine().Analyze(Progress());
        Assert.Equal(EvaDataSource.DurationBased, byDuration.DataSource);
        Assert.Equal(80, byDuration.Summary.BAC);
        Assert.Equal(EvaConfidence.Approximate, byDuration.Confidence);
    }

    [Fact]
    public void Eva_TimePhasesPlannedValueAndSeesASpentBudget()
    {
        // Finished early: half its value is planned by the data date, all of it earned
        var early = new EvaEngine().Analyze(Parse(Header(dataDate: "2026-03-06 08:00") + Table("TASK", TaskFields,
            Task(1, "A1", "TK_Complete", pct: 100, baselineStart: "2026-03-01 08:00", baselineEnd: "2026-03-11 08:00", remain: 0, cost: 1000))));
        // The data date sits halfway through the baseline, so PV is 500 while the finished work
        // has earned 1000, giving SPI = 2.0.
        Assert.Equal(500, early.Summary.PV, 3);
        Assert.Equal(2.0, early.Summary.SPI, 3);

        // The whole budget spent with three quarters of the work left
        var spent = new EvaEngine().Analyze(Progress(cost: 1000, actCost: 1200));
        // With 1200 already spent against a 1000 budget, TCPI is reported as positive infinity and
        // the narrative calls the target very difficult.
        Assert.Equal(double.PositiveInfinity, spent.Summary.TCPI);
        Assert.Contains("very difficult", spent.Assessment.TcpiNarrative);
    }
}

public class ComparisonAndTrendTests
{
    [Fact]
    public void Compare_FindsActivityRelationshipAndFloatChanges()
    {
        var a = Parse(Header() + Table("TASK", TaskFields, Task(1, "A1", calendar: 2, totalFloat: 40), Task(2, "A2"), Task(3, "A3"))
            + Rels(Rel(1, 1, 2)));
        // B drops A3, adds task 4 as A4, and reuses the ID A4 for task 5. It also cuts A1's float
        // from 40 h to 0 and replaces the A1→A2 link with A2→A4.
        var b = Parse(Header() + Table("TASK", TaskFields, Task(1, "A1", calendar: 2, totalFloat: 0), Task(2, "A2"), Task(4, "A4"), Task(5, "A4"))
            + Rels(Rel(2, 2, 4)));

        var report = new ComparisonEngine().Compare(a, b);

        Assert.Equal("A4", report.AddedActivities.Single().ActivityId);
        Assert.Equal("A3", report.RemovedActivities.Single().ActivityId);
        // A1's float change of −40 h on its 10 h/day calendar gives −4 days.
        var change = report.ModifiedActivities.Single().FieldChanges.Single(f => f.FieldName == "Total Float (days)");
        Assert.Equal(-4, change.NumericDelta);
        Assert.Equal("A2", report.AddedRelationships.Single().PredecessorId);
        Assert.Equal("A1", report.RemovedRelationships.Single().PredecessorId);
        Assert.Equal(new[] { "A4" }, report.DuplicateIdsInB);
        // With zero float in B, A1 is reported once as newly critical.
        Assert.Equal(1, report.CriticalPath.NewCriticalActivities.Count(id => id == "A1"));
    }

    [Fact]
    public void Trend_SortsSnapshotsByDataDateAndRaisesAlerts()
    {
        var folder = NewFolder();
        var earlier = Write(Clean(), folder, "march.xer");
        // April holds a task of a second project too, left out of the first project's snapshot
        var later = Write(Header(dataDate: "2026-04-01 08:00") + Table("TASK", TaskFields, Task(1, "A1"), Task(2, "A1"), Task(50, "B1").Replace("50|1|", "50|2|"))
            + Rels(Rel(1, 1, 2, lagHours: -8)), folder, "april.xer");

        // A single snapshot is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => new TrendEngine().Analyze(new[] { earlier }));
        // The files are passed latest first to check that the engine orders them by data date.
        var report = new TrendEngine().Analyze(new[] { later, earlier });

        Assert.Equal(new[] { "march.xer", "april.xer" }, report.Snapshots.Select(s => s.FileName));
        // April's task in project 2 is left out of the project-1 snapshot, which leaves 2
        // activities.
        Assert.Equal(new[] { 21, 2 }, report.Snapshots.Select(s => s.TotalActivities));
        Assert.Equal(TrendDirection.Deteriorating, report.OverallDirection);
        Assert.Contains(report.Alerts, a => a.Metric == "HealthScore" && a.Severity == AlertSeverity.Critical);
        Assert.Contains(report.Alerts, a => a.Metric == "NegativeLags");
        // The lead in April fails HC007, so that check is listed as deteriorated and a
        // NegativeLags alert is raised.
        Assert.Contains("HC007", report.DeterioratedChecks);
    }
}

public class AutoFixTests
{
    [Fact]
    public void Preview_ListsFixesWithoutChangingTheSchedule()
    {
        var xer = Parse(Dirty());
        var report = new AutoFixEngine().Preview(xer);
        // Each fix category appears exactly once in the preview, and ItemsFound gives how many
        // records it would touch.
        int Found(FixCategory c) => report.Actions.Single(a => a.Category == c).ItemsFound;

        Assert.Equal(1, Found(FixCategory.NegativeLags));
        Assert.Equal(1, Found(FixCategory.HardConstraints));
        Assert.Equal(1, Found(FixCategory.FutureActuals));
        Assert.Equal(51, Found(FixCategory.PobsPollution));
        Assert.Equal(30, Found(FixCategory.OrphanedRisks));
        Assert.Equal(1, Found(FixCategory.DuplicateRelationships));
        // Open ends are listed but marked ManualOnly.
        Assert.Equal(FixSafety.ManualOnly, report.Actions.Single(a => a.Category == FixCategory.OpenEnds).Safety);
        Assert.All(report.Actions, a => Assert.False(a.WasApplied));
        // After the preview, the third relationship still has its −8 h lag, which shows the parsed
        // schedule was not changed.
        Assert.Equal(-8, xer.Relationships[2].LagHours);
    }

    [Fact]
    public void Apply_WritesARepairedFileWithBackupHashAndChangelog()
    {
        // Calendar 3 serves a resource and has calendar 4 as its base; calendar 5 serves nothing
        var input = Write(Dirty() + Table("CALENDAR", "clndr_id|clndr_name|clndr_type|base_clndr_id", "3|Crew|CA_Rsrc|4", "4|Global|CA_Base|", "5|Spare|CA_Base|")
            + Table("RSRC", "rsrc_id|rsrc_name|clndr_id", "1|Crew|3"));
        var output = Path.Combine(Path.GetDirectoryName(input)!, "repaired.xer");

        // Removing unused calendars is turned on explicitly, through AutoFixOptions.
        var report = new AutoFixEngine().Apply(input, output, new AutoFixOptions { RemoveUnusedCalendars = true });
        var repaired = new XerParser().Parse(output);

        Assert.True(File.Exists(input + ".backup"));
        // The recorded hash must match a lowercase hex SHA-256 of the input as it stands after
        // Apply, so the input file itself is left unchanged.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(input))).ToLowerInvariant(), report.OriginalFileHash);
        Assert.DoesNotContain(repaired.Relationships, r => r.LagHours < 0);
        // Removing the duplicate relationship leaves 5.
        Assert.Equal(5, repaired.Relationships.Count);
        Assert.Equal("", repaired.Activities.Single(a => a.TaskId == 4).PrimaryConstraintType);
        Assert.Null(repaired.Activities.Single(a => a.TaskId == 5).ActualStartDate);
        Assert.False(repaired.RawTables.ContainsKey("PROJPCAT"));
        Assert.Equal(new[] { 1 }, repaired.RiskTypes.Select(r => r.RiskTypeId));
        // Calendar 5 is removed. Calendar 3 stays because a resource uses it, and calendar 4 stays
        // as the base of calendar 3.
        Assert.Equal(new[] { 1, 2, 3, 4 }, repaired.Calendars.Select(c => c.CalendarId));
        Assert.Contains(report.Details, d => d.Category == FixCategory.NegativeLags && d.OldValue == "-8" && d.NewValue == "0");
        Assert.Contains(report.Details, d => d.Category == FixCategory.DuplicateRelationships && d.RecordId == "6");
        // The fixes must raise the health score.
        Assert.True(report.PostFixHealthScore > report.PreFixHealthScore);
        Assert.True(report.Actions.Single(a => a.Category == FixCategory.NegativeLags).WasApplied);
    }
}

public class LangTests
{
    [Fact]
    public void Lang_KeepsLanguageOnUnknownCodeAndFallsBackToTheKey()
    {
        // Lang holds process-wide state, so the finally block restores English for the other
        // tests.
        try
        {
            // Codes are matched case-insensitively: "DE" selects German, and "xx" is ignored, so
            // German stays current.
            Lang.Set("DE");
            Lang.Set("xx");
            Assert.Equal("de", Lang.Current);
            Assert.Equal("Gesundheitswert", Lang.Get("ui.health_score"));
            // An unknown key comes back unchanged.
            Assert.Equal("no.such.key", Lang.Get("no.such.key"));
            // Every available language must define the same number of keys as English.
            Assert.All(Lang.Available, code => Assert.Equal(Lang.GetKeys("en").Count, Lang.GetKeys(code).Count));
        }
        finally
        {
            Lang.Set("en");
        }
    }
}
