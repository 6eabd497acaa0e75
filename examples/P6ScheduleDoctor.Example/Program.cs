// Example start: runs the P6 Schedule Doctor libraries end to end on one or more XER snapshots.
using P6ScheduleDoctor.Core.Engines;
using P6ScheduleDoctor.Core.Localization;
using P6ScheduleDoctor.Core.Parsers;
using P6ScheduleDoctor.License;
using P6ScheduleDoctor.Services.Reporting;

// Reads XER paths and options from the command line and checks the licence. It then analyses the
// first file for health, DCMA metrics and earned value under the chosen preset. The parsed data
// feeds the auto-fix engine, which writes a repaired copy, and the report generators, which write
// HTML, Excel, PDF and a zip pack into the output folder. With two or more files, the first is
// compared with the last, and all of them go to trend analysis. Exit code 1 means bad usage, 2 an
// invalid licence and 0 success.
var files = new List<string>();
string presetName = "standard", lang = "en", outDir = Directory.GetCurrentDirectory();
for (int i = 0; i < args.Length; i++)
{
    // Any argument that is not a recognised option followed by a value counts as a file. A
    // trailing "--out" with nothing after it therefore becomes a file name and then fails the
    // existence check below.
    if (args[i] == "--preset" && i + 1 < args.Length) presetName = args[++i];
    else if (args[i] == "--lang" && i + 1 < args.Length) lang = args[++i];
    else if (args[i] == "--out" && i + 1 < args.Length) outDir = args[++i];
    else files.Add(args[i]);
}
// An empty list and a nonexistent path both end here, so one bad path among several stops the
// whole run.
if (files.Count == 0 || files.Any(f => !File.Exists(f)))
{
    Console.Error.WriteLine("usage: P6ScheduleDoctor.Example <file.xer> [<later.xer> ...] [--preset NAME] [--lang CODE] [--out DIR]");
    return 1;
}

// Every tool checks its licence at start (a first run starts the trial)
var license = new LicenseManager().Check();
Console.WriteLine($"License: {license.DisplayStatus}");
if (!license.IsValid) return 2;

Lang.Set(lang);
var preset = AnalysisPresets.Get(presetName);
Directory.CreateDirectory(outDir);

var xer = new XerParser().Parse(files[0]);
var health = new HealthScoreEngine(preset.Health).Analyze(xer);
var dcma = new DcmaEngine(preset.Dcma).Analyze(xer);
var eva = new EvaEngine().Analyze(xer);
Console.WriteLine($"Preset: {preset.Name}");
Console.WriteLine($"Health score: {health.OverallScore}/100 ({health.GradeLabel}), {health.FailedCount} of {health.TotalChecks} checks failed");
Console.WriteLine($"DCMA: {dcma.PassedCount}/{dcma.TotalMetrics} passed");
Console.WriteLine($"EVA ({eva.DataSourceLabel}): SPI {eva.Summary.SPI:F2}, CPI {eva.Summary.CPI:F2}");
foreach (var warning in xer.Warnings) Console.WriteLine($"Warning: {warning}");

var name = Path.GetFileNameWithoutExtension(files[0]);
var repaired = Path.Combine(outDir, name + "_REPAIRED.xer");
var autoFix = new AutoFixEngine().Apply(files[0], repaired, parsedXer: xer);
Console.WriteLine($"Auto-fix: {autoFix.TotalFixesApplied} fixes applied, health score {autoFix.PreFixHealthScore} -> {autoFix.PostFixHealthScore}");

// Only the first and last snapshots are compared; any files in between count only in the trend
// below, which receives the full list.
var comparison = files.Count > 1
    ? new ComparisonEngine().Compare(xer, new XerParser().Parse(files[^1]))
    : null;
if (comparison != null)
{
    Console.WriteLine($"Comparison: {comparison.AddedActivities.Count} added, {comparison.RemovedActivities.Count} removed, " +
        $"{comparison.ModifiedActivities.Count} modified activities; {comparison.AddedRelationships.Count} added, " +
        $"{comparison.RemovedRelationships.Count} removed relationships");
    var trend = new TrendEngine().Analyze(files);
    Console.WriteLine($"Trend: {trend.OverallDirection} ({trend.HealthScoreTrend:+0;-0;0} points over {trend.PeriodCount} snapshots)");
    foreach (var alert in trend.Alerts) Console.WriteLine($"Alert [{alert.Severity}]: {alert.Message}");
}

var html = Path.Combine(outDir, name + "_Report.html");
var xlsx = Path.Combine(outDir, name + "_Report.xlsx");
// The PDF name is built from the parsed schedule rather than from the input file name.
var pdf = Path.Combine(outDir, PdfReportGenerator.BuildFileName(xer));
var pack = Path.Combine(outDir, name + "_EvidencePack.zip");
new HtmlReportGenerator().Generate(html, xer, health, dcma, null, autoFix, eva);
// Only the Excel report receives the comparison, so it is null there when one file was given.
new ExcelReportGenerator().Generate(xlsx, xer, health, dcma, null, comparison, autoFix, eva);
new PdfReportGenerator().Generate(pdf, xer, health, dcma, null, autoFix, eva);
new EvidencePackGenerator().Generate(pack, files[0], xer, health, dcma, autoFix, repaired, preset.Name);
foreach (var written in new[] { repaired, html, xlsx, pdf, pack }) Console.WriteLine($"Wrote {written}");
return 0;
