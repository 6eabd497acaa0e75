/*
 * Builds a zip evidence pack for one analysed schedule. Generate stages everything in a
 * timestamped temporary folder: the source XER, the repaired XER if there is one, PDF, Excel and
 * HTML reports, a change log when auto-fix recorded details, a summary JSON, and a metadata JSON
 * holding the source file's SHA-256. It then zips that folder to the output path. Report
 * generators run through TryGenerate, so one that throws is logged and left out instead of
 * aborting the pack. The finally block removes the temporary folder whether or not zipping
 * succeeds.
 */
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using P6ScheduleDoctor.Core;
using P6ScheduleDoctor.Core.Models;

namespace P6ScheduleDoctor.Services.Reporting;

public class EvidencePackGenerator
{
    public string Generate(string outputPath, string originalXerPath,
        XerFile xer, HealthReport health, DcmaReport dcma,
        AutoFixReport? autoFix = null, string? repairedXerPath = null, string? presetName = null)
    {
        // The folder name carries local time to the second, for example
        // EvidencePack_20240101_093000.
        string tempDir = Path.Combine(Path.GetTempPath(), $"EvidencePack_{DateTime.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(tempDir);

        try
        {
            // 1. Copy original XER
            string originalName = Path.GetFileNameWithoutExtension(originalXerPath);
            // Every staged file reuses the source base name, so "Plan.xer" yields
            // Plan_ORIGINAL.xer, Plan_REPAIRED.xer and Plan_Report.pdf.
            string origPath = Path.Combine(tempDir, originalName + "_ORIGINAL.xer");
            File.Copy(originalXerPath, origPath, true);

            // 2. Copy repaired XER (if exists)
            if (repairedXerPath != null && File.Exists(repairedXerPath))
            {
                string repairedPath = Path.Combine(tempDir, originalName + "_REPAIRED.xer");
                File.Copy(repairedXerPath, repairedPath, true);
            }

            // 3. Generate reports (best-effort — skip if generator fails)
            string pdfPath = Path.Combine(tempDir, originalName + "_Report.pdf");
            string xlsxPath = Path.Combine(tempDir, originalName + "_Report.xlsx");
            string htmlPath = Path.Combine(tempDir, originalName + "_Report.html");

            // Each generator runs on its own. If one throws, the warning is logged and the next
            // still runs, so the pack may lack that report.
            TryGenerate(() => new PdfReportGenerator().Generate(pdfPath, xer, health, dcma, null, autoFix));
            TryGenerate(() => new ExcelReportGenerator().Generate(xlsxPath, xer, health, dcma, null, null, autoFix));
            TryGenerate(() => new HtmlReportGenerator().Generate(htmlPath, xer, health, dcma, null, autoFix));

            // 4. Change log (from auto-fix)
            if (autoFix != null && autoFix.Details.Count > 0)
            {
                // The change log is written only when auto-fix produced at least one detail
                // record; an empty Details list skips it.
                string changeLog = GenerateChangeLog(autoFix);
                File.WriteAllText(Path.Combine(tempDir, "changelog.txt"), changeLog);
            }

            // 5. Summary JSON
            string summary = GenerateSummaryJson(xer, health, dcma, autoFix, presetName);
            File.WriteAllText(Path.Combine(tempDir, "summary.json"), summary);

            // 6. File hashes and metadata
            string metadata = GenerateMetadata(originalXerPath, xer, health, dcma, autoFix, presetName);
            File.WriteAllText(Path.Combine(tempDir, "metadata.json"), metadata);

            // 7. Zip it up
            if (File.Exists(outputPath)) File.Delete(outputPath);
            // Passing false for includeBaseDirectory puts the staged files at the archive root
            // rather than inside a named folder.
            System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, outputPath,
                System.IO.Compression.CompressionLevel.Optimal, false);

            // The logged size is the finished zip's length in bytes.
            AppLogger.FileOp("EvidencePack", outputPath, new FileInfo(outputPath).Length);
            return outputPath;
        }
        finally
        {
            // Cleanup errors are swallowed so a failed delete neither replaces the returned path
            // nor masks an exception from the try block.
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }

    private string GenerateMetadata(string originalPath, XerFile xer, HealthReport health,
        DcmaReport dcma, AutoFixReport? autoFix, string? presetName)
    {
        string hash;
        // The file is hashed as a stream and rendered as 64 lower-case hex characters with the
        // dashes removed.
        using (var sha = SHA256.Create())
        using (var fs = File.OpenRead(originalPath))
            hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();

        // Only the first project is described. With none, project falls back to xer.FileName and
        // dataDate serializes as null.
        var proj = xer.Projects.FirstOrDefault();

        // Without an auto-fix report, fixesApplied is 0 while postFixHealth and postFixDcma
        // serialize as null. A null preset is recorded as "Standard".
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            tool = "P6 Schedule Doctor v1.2 Enterprise",
            generatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            preset = presetName ?? "Standard",
            sourceFile = new
            {
                name = Path.GetFileName(originalPath),
                sizeBytes = new FileInfo(originalPath).Length,
                sha256 = hash
            },
            schedule = new
            {
                project = proj?.ProjectName ?? xer.FileName,
                dataDate = proj?.DataDate?.ToString("yyyy-MM-dd"),
                activities = xer.Activities.Count,
                relationships = xer.Relationships.Count,
                calendars = xer.Calendars.Count
            },
            scores = new
            {
                healthScore = health.OverallScore,
                healthGrade = health.GradeLabel,
                dcmaZeroFail = dcma.OverallPass,
                dcmaPassed = dcma.PassedCount,
                dcmaTotal = dcma.TotalMetrics,
                fixesApplied = autoFix?.TotalFixesApplied ?? 0,
                postFixHealth = autoFix?.PostFixHealthScore,
                postFixDcma = autoFix?.PostFixDcmaPassed
            }
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    private string GenerateSummaryJson(XerFile xer, HealthReport health, DcmaReport dcma,
        AutoFixReport? autoFix, string? preset)
    {
        // Check values are rounded to two places, for example 3.14159 becomes 3.14. autoFixActions
        // is null when there is no auto-fix report and otherwise lists only actions that found at
        // least one item.
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            healthScore = health.OverallScore,
            healthGrade = health.GradeLabel,
            dcmaPass = dcma.OverallPass,
            dcmaScore = $"{dcma.PassedCount}/{dcma.TotalMetrics}",
            preset = preset ?? "Standard",
            checks = health.Checks.Select(c => new {
                c.CheckId, c.CheckName, c.Passed, value = Math.Round(c.Value, 2), c.Threshold, c.AffectedCount
            }),
            dcmaMetrics = dcma.Metrics.Select(m => new {
                m.Number, m.Name, m.Passed, m.MeasuredValue, m.Threshold
            }),
            autoFixActions = autoFix?.Actions.Where(a => a.ItemsFound > 0).Select(a => new {
                a.Name, a.ItemsFound, a.ItemsFixed, safety = a.Safety.ToString()
            })
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    private string GenerateChangeLog(AutoFixReport autoFix)
    {
        var lines = new List<string>
        {
            "P6 SCHEDULE DOCTOR — CHANGE LOG",
            $"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            $"Original:  {autoFix.OriginalFilePath}",
            $"SHA256:    {autoFix.OriginalFileHash}",
            $"Fixes:     {autoFix.TotalFixesApplied}",
            ""
        };

        // Before-and-after scores appear only when a pre-fix health score exists. DCMA counts are
        // shown against a fixed 14.
        if (autoFix.PreFixHealthScore.HasValue)
        {
            lines.Add($"Health Score: {autoFix.PreFixHealthScore} → {autoFix.PostFixHealthScore}");
            lines.Add($"DCMA:        {autoFix.PreFixDcmaPassed}/14 → {autoFix.PostFixDcmaPassed}/14");
            lines.Add("");
        }

        lines.Add("CHANGES:");
        lines.Add(new string('─', 80));

        // Each detail becomes a five-line block: header, old value, new value, description and a
        // blank separator.
        foreach (var d in autoFix.Details)
        {
            lines.Add($"[{d.Category}] {d.Table} | {d.RecordId} | {d.Field}");
            lines.Add($"  Old: {d.OldValue}");
            lines.Add($"  New: {d.NewValue}");
            lines.Add($"  {d.Description}");
            lines.Add("");
        }

        // Lines are joined with the platform newline, so line endings follow the machine that
        // builds the pack.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Catches every exception but logs only its message, so the stack trace is not recorded.
    /// </summary>
    private static void TryGenerate(Action action)
    {
        try { action(); } catch (Exception ex) { AppLogger.Warn("EvidencePack report generation failed: " + ex.Message); }
    }
}
