/*
 * Tests the HTML, Excel, PDF and zipped evidence-pack report writers against one deliberately
 * faulty schedule. The constructor writes the Dirty schedule, whose project short name holds
 * HTML-special characters, into a new folder as site.xer. It then parses the file and runs the
 * health and DCMA engines, and every test reuses those results. Repair runs the auto-fix engine on
 * the same input, and EVA results are made on demand, so each test can compare output with and
 * without the optional sections.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ClosedXML.Excel;
using P6ScheduleDoctor.Core.Engines;
using P6ScheduleDoctor.Core.Localization;
using P6ScheduleDoctor.Core.Models;
using P6ScheduleDoctor.Services.Reporting;
using UglyToad.PdfPig;
using static P6ScheduleDoctor.Tests.TestXer;

namespace P6ScheduleDoctor.Tests;

public class ReportTests
{
    private readonly string _folder = NewFolder();
    private readonly string _input;
    private readonly XerFile _xer;
    private readonly HealthReport _health;
    private readonly DcmaReport _dcma;

    public ReportTests()
    {
        // The short name "R&D <Lab>" checks HTML escaping and also ends up in the PDF file name.
        _input = Write(Dirty("R&D <Lab>"), _folder, "site.xer");
        _xer = new P6ScheduleDoctor.Core.Parsers.XerParser().Parse(_input);
        _health = new HealthScoreEngine().Analyze(_xer);
        _dcma = new DcmaEngine().Analyze(_xer);
    }

    /// <summary>
    /// The repaired file goes next to the input as site_REPAIRED.xer, and the already parsed
    /// schedule is passed in so it is not read again.
    /// </summary>
    private AutoFixReport Repair() => new AutoFixEngine().Apply(_input, Path.Combine(_folder, "site_REPAIRED.xer"), parsedXer: _xer);

    [Fact]
    public void Html_ShowsChecksMetricsAndOptionalSections()
    {
        var plain = Path.Combine(_folder, "plain.html");
        var full = Path.Combine(_folder, "full.html");
        new HtmlReportGenerator().Generate(plain, _xer, _health, _dcma);
        new HtmlReportGenerator().Generate(full, _xer, _health, _dcma, null, Repair(), new EvaEngine().Analyze(_xer));

        var html = File.ReadAllText(plain);
        // The plain report must hold exactly 15 cells starting "HC0" and 14 bold whole-number
        // cells; these counts move if checks are added or removed.
        Assert.Equal(15, System.Text.RegularExpressions.Regex.Matches(html, "<td>HC0").Count);
        Assert.Equal(14, System.Text.RegularExpressions.Regex.Matches(html, "<td><b>\\d+</b></td>").Count);
        Assert.Contains("R&amp;D &lt;Lab&gt;", html);
        Assert.DoesNotContain("R&D <Lab>", html);
        // Without the EVA argument the whole EVA section is left out, not shown empty.
        Assert.DoesNotContain("Earned Value Analysis", html);
        var withSections = File.ReadAllText(full);
        Assert.Contains("Earned Value Analysis (EVA)", withSections);
        Assert.Contains("Schedule Cleanser — Auto-Fix Report", withSections);
    }

    [Fact]
    public void Excel_WritesSheetsAndFloatInCalendarDays()
    {
        var plain = Path.Combine(_folder, "plain.xlsx");
        var full = Path.Combine(_folder, "full.xlsx");
        new ExcelReportGenerator().Generate(plain, _xer, _health, _dcma);
        // Comparing the schedule with itself is only a way to get a Comparison sheet written.
        var comparison = new ComparisonEngine().Compare(_xer, _xer);
        new ExcelReportGenerator().Generate(full, _xer, _health, _dcma, null, comparison, Repair(), new EvaEngine().Analyze(_xer));

        using (var wb = new XLWorkbook(plain))
        {
            Assert.Equal(new[] { "Summary", "Health Checks", "DCMA 14-Point", "Activities" }, wb.Worksheets.Select(w => w.Name));
            var activities = wb.Worksheet("Activities");
            Assert.Equal("Free Float (d)", activities.Cell(1, 17).GetString());
            var a6 = activities.RowsUsed().Single(r => r.Cell(1).GetString() == "A6");
            // A6 has 40 free-float hours on calendar 2, which works 10 h a day, so the sheet shows
            // 40 / 10 = 4.0 days, not the 5 days an 8 h calendar would give.
            Assert.Equal(4.0, a6.Cell(17).GetDouble());
            // One row is subtracted for the header, leaving one row per health check.
            Assert.Equal(15, wb.Worksheet("Health Checks").RowsUsed().Count() - 1);
        }
        using (var wb = new XLWorkbook(full))
        {
            Assert.Contains("EVA", wb.Worksheets.Select(w => w.Name));
            Assert.Contains("Schedule Cleanser", wb.Worksheets.Select(w => w.Name));
            Assert.Contains("Comparison", wb.Worksheets.Select(w => w.Name));
        }

        // The whole budget spent with work left: TCPI is out of reach
        var spent = Path.Combine(_folder, "spent.xlsx");
        // Budget 1000, actual cost 1200, 25 % done: the budget left (1000 − 1200) is already
        // negative, so the remaining work cannot be finished within it. Only the EVA input comes
        // from this schedule; the other sections still use the site schedule.
        var overBudget = new EvaEngine().Analyze(Parse(Header() + Table("TASK", TaskFields, Task(1, "A1", "TK_Active", pct: 25, cost: 1000, actCost: 1200))));
        new ExcelReportGenerator().Generate(spent, _xer, _health, _dcma, eva: overBudget);
        using (var wb = new XLWorkbook(spent))
            Assert.Equal("Challenging", wb.Worksheet("EVA").RowsUsed().Single(r => r.Cell(1).GetString().Contains("TCPI")).Cell(3).GetString());
    }

    [Theory]
    [InlineData("en")]
    [InlineData("ar")]
    public void Pdf_WritesPagesWithCheckNamesInTheReportLanguage(string lang)
    {
        try
        {
            // Lang is a process-wide setting, so the finally block sets it back to English for the
            // tests that follow.
            Lang.Set(lang);
            var path = Path.Combine(_folder, PdfReportGenerator.BuildFileName(_xer));
            new PdfReportGenerator().Generate(path, _xer, _health, _dcma, null, Repair(), new EvaEngine().Analyze(_xer));

            using var pdf = PdfDocument.Open(path);
            // Spaces are stripped from both the page text and the expected strings so the matches
            // do not depend on how the PDF text is split into words.
            var text = string.Concat(pdf.GetPages().Select(p => p.Text)).Replace(" ", "");
            Assert.True(pdf.NumberOfPages >= 2);
            Assert.Contains(Lang.Get("health.hc001.name").Replace(" ", ""), text);
            // Open ends are ManualOnly, which the PDF reads as ManualReview
            Assert.Contains(Lang.Get("autofix.manual").Replace(" ", ""), text);
            // Checks that a footer of the form "page 2 of N" exists, in the current language's
            // words, with N the real page count.
            Assert.Contains($"{Lang.Get("report.page")}2{Lang.Get("report.of")}{pdf.NumberOfPages}", text);
            // Spaces leave the project part; the type code comes from "Building" in the project name
            Assert.Matches($"^ScheduleDoctor_R&D<Lab>_{lang}_BLD_\\d{{8}}_\\d{{4}}\\.pdf$", Path.GetFileName(path));
        }
        finally
        {
            Lang.Set("en");
        }
    }

    [Fact]
    public void EvidencePack_ZipsOriginalRepairedReportsAndMetadata()
    {
        var autoFix = Repair();
        var pack = new EvidencePackGenerator().Generate(Path.Combine(_folder, "pack.zip"), _input, _xer, _health, _dcma,
            autoFix, autoFix.RepairedFilePath, "Owner Audit");

        using var zip = ZipFile.OpenRead(pack);
        // The entries are sorted ordinally so the check does not depend on the order in which the
        // zip was written.
        Assert.Equal(new[] { "changelog.txt", "metadata.json", "site_ORIGINAL.xer", "site_REPAIRED.xer", "site_Report.html",
            "site_Report.pdf", "site_Report.xlsx", "summary.json" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        using var metadata = JsonDocument.Parse(zip.GetEntry("metadata.json")!.Open());
        // The metadata must carry the lowercase hex SHA-256 of the untouched input file.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_input))).ToLowerInvariant(),
            metadata.RootElement.GetProperty("sourceFile").GetProperty("sha256").GetString());
        Assert.Equal("Owner Audit", metadata.RootElement.GetProperty("preset").GetString());
        using var changelog = new StreamReader(zip.GetEntry("changelog.txt")!.Open());
        // Relation 3 in the Dirty schedule has a −8 h lag, so the repair must log a change to its
        // lag_hr_cnt.
        Assert.Contains("[NegativeLags] TASKPRED | 3 | lag_hr_cnt", changelog.ReadToEnd());
    }

    [Fact]
    public void EvidencePack_WithoutRepairHasNoRepairedFileOrChangelog()
    {
        var pack = new EvidencePackGenerator().Generate(Path.Combine(_folder, "pack.zip"), _input, _xer, _health, _dcma);

        using var zip = ZipFile.OpenRead(pack);
        // With no auto-fix result passed, the pack has no repaired file and no changelog but still
        // has the summary.
        Assert.DoesNotContain(zip.Entries, e => e.FullName.EndsWith("_REPAIRED.xer") || e.FullName == "changelog.txt");
        Assert.Contains(zip.Entries, e => e.FullName == "summary.json");
    }
}
