/*
 * Renders one set of schedule analysis results into a single A4 PDF using QuestPDF. Generate first
 * stores the project type and the high-duration threshold in instance fields, then builds one page
 * template whose header, content and footer are filled by Header, Content and Footer; the content
 * flows onto as many pages as it needs. Content stacks its sections in a fixed order: KPI cards,
 * file info, health checks, recommendations for failed checks, DCMA metrics, and then EVA,
 * auto-fix and cleaning sections that appear only when those reports are passed in and hold data.
 * The static constructor sets the QuestPDF license and loads an optional embedded logo once for
 * all instances, and nearly all visible text is looked up through Core.Localization.Lang.
 * LocalizedFix reads the fields that Generate writes, so calls to Generate on the same instance
 * must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using P6ScheduleDoctor.Core.Models;
using P6ScheduleDoctor.Core.Engines;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace P6ScheduleDoctor.Services.Reporting
{
    /// <summary>
    /// Generates professional PDF reports using QuestPDF.
    /// Light theme with blue accents for print-friendly output.
    /// </summary>
    public class PdfReportGenerator
    {
        /// <summary>
        /// Palette used by every section as hex strings for Background and FontColor. Success marks
        /// passes, Danger marks failures, and Warning marks non-critical failures, so the status
        /// colours mean the same thing in every table.
        /// </summary>
        private static readonly string Primary = "#1B365D";
        private static readonly string Accent = "#2E86AB";
        private static readonly string Success = "#28A745";
        private static readonly string Danger = "#DC3545";
        private static readonly string Warning = "#FFC107";
        private static readonly string Info = "#17A2B8";
        private static readonly string LightBg = "#F8F9FA";
        private static readonly string Muted = "#6C757D";
        /// <summary>
        /// Logo image shared by all instances. It stays null when no embedded resource matches or
        /// when loading throws, and Header then leaves out the logo slot.
        /// </summary>
        private static byte[]? _logoBytes;

        /// <summary>
        /// Per-report state that Generate overwrites before rendering and that LocalizedFix reads
        /// for the HC006 and HC009 texts. These initial values are only seen if LocalizedFix runs
        /// before Generate has set them.
        /// </summary>
        private ProjectTypeClassifier.ProjectType _projectType = ProjectTypeClassifier.ProjectType.General;
        private int _highDurationDays = 44;

        /// <summary>
        /// The static constructor runs once, before the type is first used, so the license is
        /// already set by the time any Document.Create call runs.
        /// </summary>
        static PdfReportGenerator()
        {
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
            LoadLogo();
        }

        private static void LoadLogo()
        {
            // Any failure while reading the resource is swallowed and leaves _logoBytes null, so
            // reports render without a logo instead of the type failing to initialize.
            try
            {
                var asm = typeof(PdfReportGenerator).Assembly;
                // Takes the first manifest resource whose name ends with logo.png, ignoring case,
                // so the namespace prefix that embedding adds to the name does not matter. If
                // several names match, the order returned by GetManifestResourceNames decides
                // which one is used.
                var resourceName = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase));
                if (resourceName != null)
                {
                    using var stream = asm.GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        // Copies the resource into a byte array so the image stays usable after
                        // the stream is disposed and can be reused for every report.
                        using var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        _logoBytes = ms.ToArray();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the PDF to outputPath and returns that same path. The cleaning, auto-fix and EVA
        /// reports are optional, and each only adds its section when it is non-null. Exceptions
        /// from layout or file writing propagate to the caller.
        /// </summary>
        public string Generate(
            string outputPath,
            XerFile xer,
            HealthReport health,
            DcmaReport dcma,
            CleaningReport? cleaning = null,
            AutoFixReport? autoFix = null,
            EvaReport? eva = null)
        {
            // Only the first project appears in the header. For a file with no projects this is
            // null, and Header prints N/A for the name and the data date.
            var project = xer.Projects.FirstOrDefault();
            var isRtl = Core.Localization.Lang.IsRtl;

            // Pre-compute localized lag example & high-duration for health check fixes
            _projectType = ProjectTypeClassifier.Classify(xer);
            // Copies the threshold the health check actually used, so the HC009 recommendation
            // quotes the same day count that was applied.
            _highDurationDays = health.HighDurationDays;
            // A single page template is used; QuestPDF repeats its header and footer on every page
            // produced as the content overflows.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    // A4 with 30pt top and bottom margins and 40pt side margins. The fixed column
                    // widths in the tables below assume this usable width.
                    page.Size(PageSizes.A4);
                    page.MarginVertical(30);
                    page.MarginHorizontal(40);
                    page.DefaultTextStyle(x => x.FontSize(10));

                    if (isRtl) page.ContentFromRightToLeft();

                    // The header and content lambdas capture the method arguments, and rendering
                    // happens inside GeneratePdf, before Generate returns.
                    page.Header().Element(c => Header(c, project, health));
                    page.Content().Element(c => Content(c, xer, health, dcma, cleaning, autoFix, eva));
                    page.Footer().Element(Footer);
                });
            }).GeneratePdf(outputPath);

            return outputPath;
        }

        /// <summary>
        /// Builds a name of the form ScheduleDoctor_{project}_{language}_{type code}_{local time as
        /// yyyyMMdd_HHmm}.{extension}. The time only goes down to the minute, so two names built in
        /// the same minute for the same project, language and type come out identical. A file with
        /// no projects uses the short name "Unknown".
        /// </summary>
        public static string BuildFileName(XerFile xer, string extension = "pdf")
        {
            var projectName = SanitizeFileName(xer.Projects.FirstOrDefault()?.ProjectShortName ?? "Unknown");
            var lang = Core.Localization.Lang.Current;
            var projType = ProjectTypeClassifier.TypeCode(ProjectTypeClassifier.Classify(xer));
            var date = DateTime.Now.ToString("yyyyMMdd_HHmm");
            return $"ScheduleDoctor_{projectName}_{lang}_{projType}_{date}.{extension}";
        }

        /// <summary>
        /// Removes every character that is invalid in a file name, plus spaces, and then keeps at
        /// most the first 30 characters. For example, "Plant A/1" becomes "PlantA1". If nothing is
        /// left, for instance when the name was only spaces, it falls back to "Project".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var clean = new string(name.Where(c => !invalid.Contains(c) && c != ' ').ToArray());
            if (clean.Length > 30) clean = clean[..30];
            return string.IsNullOrEmpty(clean) ? "Project" : clean;
        }

        /// <summary>Returns localized grade text</summary>
        private static string LocalizedGrade(HealthGrade grade)
        {
            // The key is the grade enum name in lower case, so each HealthGrade member needs a
            // matching grade.* entry in the language tables.
            return Core.Localization.Lang.Get("grade." + grade.ToString().ToLowerInvariant());
        }

        /// <summary>Returns localized health check name</summary>
        private static string LocalizedCheckName(string checkId)
        {
            // Keys follow health.<lowercased check id>.name; LocalizedFix uses the same pattern
            // with .fix.
            return Core.Localization.Lang.Get($"health.{checkId.ToLowerInvariant()}.name");
        }

        /// <summary>Returns project-type-aware fix text for time-sensitive checks</summary>
        private string LocalizedFix(string checkId)
        {
            // Only HC006 and HC009 go through string.Format. HC006 gets a lag example chosen by
            // project type and language, and HC009 gets the high-duration day count. Every other
            // fix text is returned unformatted, so braces in those texts are printed as they are.
            var s = Core.Localization.Lang.Get($"health.{checkId.ToLowerInvariant()}.fix");
            if (checkId.Equals("HC006", StringComparison.OrdinalIgnoreCase))
            {
                var ex = ProjectTypeClassifier.LagExample(_projectType, Core.Localization.Lang.Current);
                return string.Format(s, ex);
            }
            if (checkId.Equals("HC009", StringComparison.OrdinalIgnoreCase))
                return string.Format(s, _highDurationDays);
            return s;
        }

        /// <summary>Returns localized category</summary>
        private static string LocalizedCategory(string cat)
        {
            // Matches the English category names produced by the checks exactly. Any category not
            // listed passes through untranslated.
            return cat switch
            {
                "Logic" => Core.Localization.Lang.Get("cat.logic"),
                "Float" => Core.Localization.Lang.Get("cat.float"),
                "Constraints" => Core.Localization.Lang.Get("cat.constraints"),
                "Duration" => Core.Localization.Lang.Get("cat.duration"),
                "Dates" => Core.Localization.Lang.Get("cat.dates"),
                "Resources" => Core.Localization.Lang.Get("cat.resources"),
                "Data Quality" => Core.Localization.Lang.Get("cat.data_quality"),
                _ => cat
            };
        }

        /// <summary>Returns localized DCMA metric name</summary>
        private static string LocalizedDcmaName(int number)
        {
            // Metric numbers map straight to keys dcma.m1, dcma.m2 and so on.
            return Core.Localization.Lang.Get($"dcma.m{number}");
        }

        /// <summary>Returns localized pass/fail text</summary>
        private static string LocalizedResult(bool passed)
        {
            return passed ? Core.Localization.Lang.Get("ui.pass") : Core.Localization.Lang.Get("ui.fail");
        }

        /// <summary>Returns localized safety text</summary>
        private static string LocalizedSafety(FixSafety safety)
        {
            // Any FixSafety value not listed falls back to the enum name.
            return safety switch
            {
                FixSafety.Safe => Core.Localization.Lang.Get("autofix.safe"),
                FixSafety.Recommended => Core.Localization.Lang.Get("autofix.recommended"),
                FixSafety.RequiresUserApproval => Core.Localization.Lang.Get("autofix.user_approval"),
                FixSafety.ManualReview => Core.Localization.Lang.Get("autofix.manual"),
                _ => safety.ToString()
            };
        }

        /// <summary>Returns localized autofix action name</summary>
        private static string LocalizedActionName(string engineName)
        {
            // Matches the auto-fix engine's action names by exact string. A name that is not
            // listed, or one that has changed, is printed in English as it is.
            return engineName switch
            {
                "Remove POBS / Global Category Data" => Core.Localization.Lang.Get("fix.remove_pobs"),
                "Missing Successors (Open Ends)" => Core.Localization.Lang.Get("fix.open_ends"),
                "Missing Predecessors (Open Starts)" => Core.Localization.Lang.Get("fix.open_starts"),
                "Remove Negative Lags (Leads)" => Core.Localization.Lang.Get("fix.neg_lags"),
                "Convert Hard Constraints to ASAP" => Core.Localization.Lang.Get("fix.hard_constraints"),
                "Clear Future Actual Dates" => Core.Localization.Lang.Get("fix.future_dates"),
                "Remove Orphaned Risk Types" => Core.Localization.Lang.Get("fix.orphan_risks"),
                "Remove Unused Calendars" => Core.Localization.Lang.Get("fix.unused_cals"),
                "Duplicate Activity IDs" => Core.Localization.Lang.Get("fix.dup_ids"),
                "Start-to-Finish Relationships" => Core.Localization.Lang.Get("fix.sf_rels"),
                "Remove Duplicate Relationships" => Core.Localization.Lang.Get("fix.dup_rels"),
                _ => engineName
            };
        }

        /// <summary>
        /// Draws a filled bar with an optional 52pt logo, the title above the project, data date
        /// and generation time, and the overall score with its grade on the right, coloured through
        /// ScoreColor.
        /// </summary>
        private void Header(IContainer container, XerProject? project, HealthReport health)
        {
            container.Column(col =>
            {
                col.Item().Background(Primary).PaddingVertical(8).PaddingHorizontal(15).Row(row =>
                {
                    // The logo column is only added when a logo was loaded, so without one the
                    // title block takes its width.
                    if (_logoBytes != null)
                        row.ConstantItem(52).AlignMiddle().PaddingRight(10).Image(_logoBytes).FitArea();

                    row.RelativeItem().AlignMiddle().Column(c =>
                    {
                        c.Item().Text(Core.Localization.Lang.Get("report.title")).FontSize(14).Bold().FontColor(Colors.White);
                        c.Item().Text(t =>
                        {
                            t.Span(Core.Localization.Lang.Get("ui.project") + ": ").FontSize(8).FontColor("#8899AA");
                            t.Span(project?.ProjectShortName ?? "N/A").FontSize(8).FontColor(Colors.White);
                            t.Span("   " + Core.Localization.Lang.Get("ui.data_date") + ": ").FontSize(8).FontColor("#8899AA");
                            // A project with no data date, or no project at all, shows N/A.
                            t.Span(project?.DataDate?.ToString("yyyy-MM-dd") ?? "N/A").FontSize(8).FontColor(Colors.White);
                            t.Span("   " + Core.Localization.Lang.Get("ui.generated") + ": ").FontSize(8).FontColor("#8899AA");
                            // Uses the local clock at render time, not the data date.
                            t.Span(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).FontSize(8).FontColor(Colors.White);
                        });
                    });

                    row.ConstantItem(100).AlignMiddle().AlignRight().Text(
                        $"{health.OverallScore}/100 {LocalizedGrade(health.Grade)}"
                    ).Bold().FontSize(16).FontColor(ScoreColor(health.OverallScore));
                });
            });
        }

        /// <summary>
        /// Appends every section to one column in a fixed order. Optional sections are skipped
        /// entirely, headers included, when their condition fails.
        /// </summary>
        private void Content(IContainer container, XerFile xer, HealthReport health,
            DcmaReport dcma, CleaningReport? cleaning, AutoFixReport? autoFix, EvaReport? eva)
        {
            container.PaddingTop(10).Column(col =>
            {
                // ===== KPI Row =====
                col.Item().Row(row =>
                {
                    // Four equal-width cards separated by 8pt fixed spacers. Each card receives a
                    // title, a main value, a sub-line and a colour for the value.
                    row.RelativeItem().Element(c => KpiCard(c, Core.Localization.Lang.Get("ui.health_score"),
                        $"{health.OverallScore}/100", LocalizedGrade(health.Grade), ScoreColor(health.OverallScore)));
                    row.ConstantItem(8);
                    row.RelativeItem().Element(c => KpiCard(c, Core.Localization.Lang.Get("ui.dcma_assessment"),
                        $"{dcma.PassedCount}/{dcma.TotalMetrics}",
                        dcma.OverallPass ? Core.Localization.Lang.Get("ui.pass") : Core.Localization.Lang.Get("ui.fail"),
                        dcma.OverallPass ? Success : Danger));
                    row.ConstantItem(8);
                    row.RelativeItem().Element(c => KpiCard(c, Core.Localization.Lang.Get("ui.activities"),
                        $"{health.TotalActivities}",
                        $"{health.TotalRelationships} {Core.Localization.Lang.Get("ui.relationships")}", Accent));
                    row.ConstantItem(8);
                    // The issues card turns yellow as soon as any check failed, and green
                    // otherwise.
                    row.RelativeItem().Element(c => KpiCard(c, Core.Localization.Lang.Get("ui.issues_found"),
                        $"{health.FailedCount}",
                        $"{health.AffectedActivitiesCount} {Core.Localization.Lang.Get("ui.affected")}",
                        health.FailedCount > 0 ? Warning : Success));
                });

                // ===== File Info =====
                col.Item().PaddingTop(4).Background(LightBg).Padding(6).Row(row =>
                {
                    // A single 7pt style is shared by all four file-info spans. The "Tables" and
                    // "POBS" labels below are fixed English text, not localized.
                    var fs = TextStyle.Default.FontSize(7);
                    row.RelativeItem().Text(t =>
                    {
                        t.Span(Core.Localization.Lang.Get("ui.file") + ": ").Style(fs).FontColor(Muted);
                        t.Span(xer.FileName).Style(fs);
                    });
                    row.RelativeItem().Text(t =>
                    {
                        t.Span(Core.Localization.Lang.Get("ui.file_size") + ": ").Style(fs).FontColor(Muted);
                        t.Span(xer.FileSizeFriendly).Style(fs);
                    });
                    row.RelativeItem().Text(t =>
                    {
                        t.Span("Tables: ").Style(fs).FontColor(Muted);
                        t.Span($"{xer.TotalTableCount}").Style(fs);
                    });
                    row.RelativeItem().Text(t =>
                    {
                        t.Span("POBS: ").Style(fs).FontColor(Muted);
                        t.Span($"{xer.PobsEntries.Count}").Style(fs);
                    });
                });

                // ===== Health Checks =====
                SectionHeader(col, Core.Localization.Lang.Get("health.title"));
                // The health check table lists every check, passed or failed, in the order of
                // health.Checks. In QuestPDF a table header repeats when the table breaks across
                // pages.
                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        // Widths are 24 for status, 48 for id, flexible for the name, 56 for
                        // category, 50 for value, 50 for threshold and 40 for count. Cells are
                        // filled row by row, so each row must add exactly seven cells in this
                        // order.
                        c.ConstantColumn(24); c.ConstantColumn(48); c.RelativeColumn(3);
                        c.ConstantColumn(56); c.ConstantColumn(50); c.ConstantColumn(50); c.ConstantColumn(40);
                    });
                    var hs = TextStyle.Default.FontSize(7.5f).FontColor(Colors.White).Bold();
                    table.Header(h =>
                    {
                        h.Cell().Background(Primary).Padding(3).Text("").Style(hs);
                        h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.id")).Style(hs);
                        h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.check")).Style(hs);
                        h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.category")).Style(hs);
                        h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.value")).Style(hs);
                        h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.threshold")).Style(hs);
                        h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.count")).Style(hs);
                    });
                    // The row counter alternates backgrounds: even rows are white and odd rows use
                    // LightBg.
                    int ri = 0;
                    foreach (var r in health.Checks)
                    {
                        var bg = ri++ % 2 == 0 ? "#FFFFFF" : LightBg;
                        var ts = TextStyle.Default.FontSize(7.5f);
                        // Passed checks are green. Failed checks are red when their severity is
                        // Critical and yellow for any other severity.
                        string rc = r.Passed ? Success : (r.Severity == IssueSeverity.Critical ? Danger : Warning);
                        table.Cell().Background(bg).Padding(2.5f).AlignCenter()
                            .Text(LocalizedResult(r.Passed)).Bold().Style(ts).FontColor(rc);
                        table.Cell().Background(bg).Padding(2.5f).Text(r.CheckId).Style(ts);
                        table.Cell().Background(bg).Padding(2.5f).Text(LocalizedCheckName(r.CheckId)).Style(ts);
                        table.Cell().Background(bg).Padding(2.5f).Text(LocalizedCategory(r.Category)).Style(ts).FontColor(Muted);
                        // The value is coloured only for failed checks; passed values stay black.
                        table.Cell().Background(bg).Padding(2.5f).AlignRight()
                            .Text(FmtVal(r.Value, r.Unit)).Bold().Style(ts).FontColor(r.Passed ? Colors.Black : rc);
                        table.Cell().Background(bg).Padding(2.5f).AlignRight()
                            .Text(FmtThr(r.Threshold, r.Unit)).Style(ts).FontColor(Muted);
                        table.Cell().Background(bg).Padding(2.5f).AlignRight()
                            .Text($"{r.AffectedCount}").Style(ts);
                    }
                });

                // ===== Recommendations =====
                var failed = health.Checks.Where(c => !c.Passed).ToList();
                // Recommendations appear only when at least one check failed, listing each failed
                // check's fix text in the same order as the health table.
                if (failed.Count > 0)
                {
                    SectionHeader(col, Core.Localization.Lang.Get("ui.recommendations"));
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c => { c.ConstantColumn(50); c.RelativeColumn(); });
                        var hs = TextStyle.Default.FontSize(7.5f).FontColor(Colors.White).Bold();
                        table.Header(h =>
                        {
                            h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.check")).Style(hs);
                            h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("ui.recommendations")).Style(hs);
                        });
                        int ri = 0;
                        foreach (var c in failed)
                        {
                            var bg = ri++ % 2 == 0 ? "#FFFFFF" : LightBg;
                            var ts = TextStyle.Default.FontSize(7.5f);
                            table.Cell().Background(bg).Padding(2.5f).Text(c.CheckId).Bold().Style(ts);
                            table.Cell().Background(bg).Padding(2.5f).Text(LocalizedFix(c.CheckId)).Style(ts);
                        }
                    });
                }

                // ===== DCMA =====
                SectionHeader(col, Core.Localization.Lang.Get("dcma.title") + " " + (dcma.OverallPass ? Core.Localization.Lang.Get("ui.pass") : Core.Localization.Lang.Get("ui.fail")));
                // The DCMA table has six columns: number, localized metric name, result, measured
                // value, threshold and affected count. Value and threshold strings come
                // preformatted from the metric.
                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.ConstantColumn(20); c.RelativeColumn(2.5f); c.ConstantColumn(50);
                        c.ConstantColumn(55); c.ConstantColumn(55); c.ConstantColumn(40);
                    });
                    var hs = TextStyle.Default.FontSize(7.5f).FontColor(Colors.White).Bold();
                    table.Header(h =>
                    {
                        h.Cell().Background(Primary).Padding(3).Text("#").Style(hs);
                        h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.metric")).Style(hs);
                        h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.result")).Style(hs);
                        h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.measured")).Style(hs);
                        h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.threshold")).Style(hs);
                        h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.count")).Style(hs);
                    });
                    int ri = 0;
                    foreach (var m in dcma.Metrics)
                    {
                        var bg = ri++ % 2 == 0 ? "#FFFFFF" : LightBg;
                        var ts = TextStyle.Default.FontSize(7.5f);
                        // The approximate marker is appended to both the metric name and the
                        // result, so an estimated pass is visibly different from a measured one.
                        var approx = m.IsApproximate ? " ≈" : "";
                        table.Cell().Background(bg).Padding(2.5f).Text($"{m.Number}").Bold().Style(ts);
                        table.Cell().Background(bg).Padding(2.5f).Text(LocalizedDcmaName(m.Number) + approx).Style(ts);
                        table.Cell().Background(bg).Padding(2.5f).AlignCenter()
                            .Text(LocalizedResult(m.Passed) + approx).Bold().Style(ts)
                            .FontColor(m.Passed ? Success : Danger);
                        table.Cell().Background(bg).Padding(2.5f).AlignRight()
                            .Text(m.FormattedValue).Bold().Style(ts);
                        table.Cell().Background(bg).Padding(2.5f).AlignRight()
                            .Text(m.FormattedThreshold).Style(ts).FontColor(Muted);
                        table.Cell().Background(bg).Padding(2.5f).AlignRight()
                            .Text($"{m.AffectedCount}").Style(ts);
                    }
                });

                // ≈ Legend (if any approximate results)
                if (dcma.Metrics.Any(m => m.IsApproximate))
                {
                    // The legend line is only added when at least one metric is approximate, and
                    // its text is fixed English.
                    col.Item().PaddingTop(2).Text(t =>
                    {
                        t.Span("≈ ").FontSize(8).Bold().FontColor(Warning);
                        t.Span("Marked metrics use estimated data (e.g., CPLI when critical float is unavailable). Results may differ from P6.")
                            .FontSize(7).FontColor(Muted);
                    });
                }

                // ===== EVA =====
                if (eva != null && eva.HasMeaningfulData)
                {
                    // The EVA section is shown only when a report is present and HasMeaningfulData
                    // is true. All of its labels are fixed English.
                    SectionHeader(col, "Earned Value Analysis (EVA)");
                    // High confidence shows in green, Medium in yellow, and any other level in
                    // red.
                    var confColor = eva.Confidence == EvaConfidence.High ? Success
                        : eva.Confidence == EvaConfidence.Medium ? Warning : Danger;
                    col.Item().Background(LightBg).Padding(6).Row(row =>
                    {
                        var cs = TextStyle.Default.FontSize(8);
                        row.RelativeItem().Text(t =>
                        {
                            t.Span("Data Source: ").Style(cs).FontColor(Muted);
                            t.Span(eva.DataSourceLabel).Style(cs);
                        });
                        row.RelativeItem().Text(t =>
                        {
                            t.Span("Confidence: ").Style(cs).FontColor(Muted);
                            t.Span(eva.Confidence.ToString()).Style(cs).FontColor(confColor);
                        });
                    });
                    col.Item().PaddingTop(4).Row(row =>
                    {
                        // An index at or above 1.0 counts as favourable. For example, an SPI of
                        // 0.95 shows "0.95" with "Behind" in red, while exactly 1.00 shows "On
                        // Track" in green.
                        row.RelativeItem().Element(c => KpiCard(c, "SPI",
                            $"{eva.Summary.SPI:F2}", eva.Summary.SPI >= 1.0 ? "On Track" : "Behind",
                            eva.Summary.SPI >= 1.0 ? Success : Danger));
                        row.ConstantItem(8);
                        row.RelativeItem().Element(c => KpiCard(c, "CPI",
                            $"{eva.Summary.CPI:F2}", eva.Summary.CPI >= 1.0 ? "Under Budget" : "Over Budget",
                            eva.Summary.CPI >= 1.0 ? Success : Danger));
                        row.ConstantItem(8);
                        row.RelativeItem().Element(c => KpiCard(c, "BAC",
                            $"{eva.Summary.BAC:N0}", "Budget at Completion", Accent));
                        row.ConstantItem(8);
                        // The EAC card shows EAC_CPI but takes its colour from the sign of VAC:
                        // zero or positive is green, negative is red.
                        row.RelativeItem().Element(c => KpiCard(c, "EAC",
                            $"{eva.Summary.EAC_CPI:N0}", "Estimate at Completion",
                            eva.Summary.VAC >= 0 ? Success : Danger));
                    });
                    col.Item().PaddingTop(4).Table(table =>
                    {
                        table.ColumnsDefinition(c => { c.RelativeColumn(3); c.RelativeColumn(2); c.RelativeColumn(2); c.RelativeColumn(2); });
                        var hs = TextStyle.Default.FontSize(8).FontColor(Colors.White).Bold();
                        var cs = TextStyle.Default.FontSize(8);
                        table.Header(h =>
                        {
                            h.Cell().Background(Primary).Padding(3).Text("Metric").Style(hs);
                            h.Cell().Background(Primary).Padding(3).AlignRight().Text("Value").Style(hs);
                            h.Cell().Background(Primary).Padding(3).AlignRight().Text("Status").Style(hs);
                            h.Cell().Background(Primary).Padding(3).AlignRight().Text("").Style(hs);
                        });
                        // Each tuple is a label, a formatted value, a status word and a status
                        // colour. Monetary figures use N0 and indices use F3. These rows use their
                        // own hex colours rather than the palette, and TCPI is read the other way
                        // round: 1.0 or below is "Achievable", above 1.0 is "Challenging" in
                        // orange.
                        var items = new[]
                        {
                            ("Planned Value (PV)", $"{eva.Summary.PV:N0}", "", ""),
                            ("Earned Value (EV)", $"{eva.Summary.EV:N0}", "", ""),
                            ("Actual Cost (AC)", $"{eva.Summary.AC:N0}", "", ""),
                            ("Schedule Variance (SV)", $"{eva.Summary.SV:N0}", eva.Summary.SV >= 0 ? "Ahead" : "Behind", eva.Summary.SV >= 0 ? "#4CAF50" : "#F44336"),
                            ("Cost Variance (CV)", $"{eva.Summary.CV:N0}", eva.Summary.CV >= 0 ? "Under" : "Over", eva.Summary.CV >= 0 ? "#4CAF50" : "#F44336"),
                            ("Schedule Performance Index (SPI)", $"{eva.Summary.SPI:F3}", eva.Summary.SPI >= 1 ? "On Track" : "Behind", eva.Summary.SPI >= 1 ? "#4CAF50" : "#F44336"),
                            ("Cost Performance Index (CPI)", $"{eva.Summary.CPI:F3}", eva.Summary.CPI >= 1 ? "On Track" : "Over Budget", eva.Summary.CPI >= 1 ? "#4CAF50" : "#F44336"),
                            ("Estimate to Complete (ETC)", $"{eva.Summary.ETC:N0}", "", ""),
                            ("Variance at Completion (VAC)", $"{eva.Summary.VAC:N0}", eva.Summary.VAC >= 0 ? "Under Budget" : "Over Budget", eva.Summary.VAC >= 0 ? "#4CAF50" : "#F44336"),
                            ("To-Complete Perf Index (TCPI)", $"{eva.Summary.TCPI:F3}", eva.Summary.TCPI <= 1.0 ? "Achievable" : "Challenging", eva.Summary.TCPI <= 1.0 ? "#4CAF50" : "#FF9800"),
                        };
                        // An index loop is used here so that i can drive the row shading directly.
                        for (int i = 0; i < items.Length; i++)
                        {
                            var (m, v, s, c) = items[i];
                            var bg = i % 2 == 0 ? "#FFFFFF" : LightBg;
                            table.Cell().Background(bg).Padding(2.5f).Text(m).Style(cs);
                            table.Cell().Background(bg).Padding(2.5f).AlignRight().Text(v).Style(cs);
                            // Rows with no status have an empty colour string, which falls back to
                            // Muted.
                            table.Cell().Background(bg).Padding(2.5f).AlignRight().Text(s).FontColor(c != "" ? c : Muted).Style(cs);
                            // The fourth column is always filled with an empty cell to keep four
                            // cells per row.
                            table.Cell().Background(bg).Padding(2.5f).Text("").Style(cs);
                        }
                    });
                }

                // ===== Auto-Fix Report (professional) =====
                if (autoFix != null)
                {
                    // Only show if any action found items
                    if (autoFix.Actions.Any(a => a.ItemsFound > 0))
                    {
                        // The whole auto-fix section, header included, is skipped when no action
                        // found any items, even if an auto-fix report was supplied.
                        SectionHeader(col, Core.Localization.Lang.Get("autofix.title"));

                        // Score comparison bar
                        if (autoFix.PreFixHealthScore.HasValue && autoFix.PostFixHealthScore.HasValue)
                        {
                            // The before/after bar needs both scores. The before score is always
                            // drawn in red and the after score in green, whatever their values.
                            col.Item().Background("#E8F5E9").Padding(8).Row(row =>
                            {
                                var bs = TextStyle.Default.FontSize(9);
                                row.RelativeItem().Text(t =>
                                {
                                    t.Span(Core.Localization.Lang.Get("autofix.before") + ": ").Style(bs).FontColor(Muted);
                                    t.Span($"{autoFix.PreFixHealthScore}/100").Style(bs).Bold().FontColor(Danger);
                                    t.Span("  →  " + Core.Localization.Lang.Get("autofix.after") + ": ").Style(bs).FontColor(Muted);
                                    t.Span($"{autoFix.PostFixHealthScore}/100").Style(bs).Bold().FontColor(Success);
                                    t.Span($"  |  {Core.Localization.Lang.Get("autofix.fixes_applied")}: {autoFix.TotalFixesApplied}").Style(bs).FontColor(Muted);
                                });
                            });
                            // An empty padded item adds spacing between the bar and the table.
                            col.Item().PaddingTop(4);
                        }

                        // Detailed fix table
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.ConstantColumn(20);  // Status icon
                                c.ConstantColumn(70);  // Safety
                                c.RelativeColumn();     // Action
                                c.ConstantColumn(50);   // Found
                                c.ConstantColumn(40);   // Fixed
                            });

                            var hsa = TextStyle.Default.FontSize(7.5f).FontColor(Colors.White).Bold();
                            table.Header(h =>
                            {
                                h.Cell().Background(Primary).Padding(3).Text("").Style(hsa);
                                h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.safety")).Style(hsa);
                                h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.fix")).Style(hsa);
                                h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.found")).Style(hsa);
                                h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.fixed")).Style(hsa);
                            });

                            int ri = 0;
                            // Only actions that found items are listed, which keeps the rows
                            // consistent with the condition that admitted the section.
                            foreach (var a in autoFix.Actions.Where(x => x.ItemsFound > 0))
                            {
                                var bg = ri++ % 2 == 0 ? "#FFFFFF" : LightBg;
                                var ts = TextStyle.Default.FontSize(7.5f);
                                // Safe is green, Recommended uses Info, RequiresUserApproval is
                                // yellow, and every other value, including ManualReview, is muted.
                                var sc = a.Safety switch
                                {
                                    FixSafety.Safe => Success,
                                    FixSafety.Recommended => Info,
                                    FixSafety.RequiresUserApproval => Warning,
                                    _ => Muted
                                };

                                table.Cell().Background(bg).Padding(2.5f).AlignCenter().Text(a.StatusIcon).Style(ts);
                                table.Cell().Background(bg).Padding(2.5f).Text(LocalizedSafety(a.Safety)).Bold().Style(ts).FontColor(sc);
                                table.Cell().Background(bg).Padding(2.5f).Text(LocalizedActionName(a.Name)).Style(ts);
                                table.Cell().Background(bg).Padding(2.5f).AlignRight().Text($"{a.ItemsFound}").Bold().Style(ts);
                                // The fixed count is green only when the action was actually
                                // applied; otherwise it is muted even if the number is non-zero.
                                table.Cell().Background(bg).Padding(2.5f).AlignRight().Text($"{a.ItemsFixed}").Bold().Style(ts)
                                    .FontColor(a.WasApplied ? Success : Muted);
                            }
                        });
                    }
                }

                // ===== Cleaning =====
                if (cleaning != null && cleaning.Actions.Count > 0)
                {
                    // The cleaning section needs a report with at least one action.
                    SectionHeader(col, Core.Localization.Lang.Get("cleaner.title"));
                    // The size banner appears only when a cleaned size was recorded. The
                    // percentage shown is the report's own SizeReductionPercent with one decimal.
                    if (cleaning.CleanedSizeBytes > 0)
                    {
                        col.Item().Background(Success).Padding(8).Text(t =>
                        {
                            t.Span(Core.Localization.Lang.Get("cleaner.size_reduction") + ": ").Bold().FontSize(9).FontColor(Colors.White);
                            t.Span($"{cleaning.OriginalSizeBytes:N0} → {cleaning.CleanedSizeBytes:N0} bytes ({cleaning.SizeReductionPercent:F1}%)").FontSize(9).FontColor(Colors.White);
                        });
                        col.Item().PaddingTop(4);
                    }
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(75); c.RelativeColumn(); c.ConstantColumn(60);
                        });
                        var hs = TextStyle.Default.FontSize(7.5f).FontColor(Colors.White).Bold();
                        table.Header(h =>
                        {
                            h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.table")).Style(hs);
                            h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.description")).Style(hs);
                            h.Cell().Background(Primary).Padding(3).Text(Core.Localization.Lang.Get("tbl.removed")).Style(hs);
                        });
                        int ri = 0;
                        foreach (var a in cleaning.Actions)
                        {
                            var bg = ri++ % 2 == 0 ? "#FFFFFF" : LightBg;
                            var ts = TextStyle.Default.FontSize(7.5f);
                            table.Cell().Background(bg).Padding(2.5f).Text(a.TableName).Bold().Style(ts);
                            table.Cell().Background(bg).Padding(2.5f).Text(a.Description).Style(ts);
                            // Removed row counts are shown in red to mark deleted data.
                            table.Cell().Background(bg).Padding(2.5f).AlignRight().Text($"{a.RowsRemoved}").Bold().Style(ts).FontColor(Danger);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Adds three stacked items: the title, a 1.5pt accent rule and an empty spacer. Callers
        /// get the same gap before and after every heading.
        /// </summary>
        private void SectionHeader(ColumnDescriptor col, string title)
        {
            col.Item().PaddingTop(14).Text(title).FontSize(12).Bold().FontColor(Primary);
            col.Item().PaddingTop(3).LineHorizontal(1.5f).LineColor(Accent);
            col.Item().PaddingTop(6);
        }

        /// <summary>
        /// Page numbers use QuestPDF placeholders, so the total page count is filled in after
        /// layout has decided how many pages the content needs.
        /// </summary>
        private void Footer(IContainer container)
        {
            container.BorderTop(1).BorderColor("#DEE2E6").PaddingTop(4).Row(row =>
            {
                row.RelativeItem().Text(Core.Localization.Lang.Get("report.footer")).FontSize(7).FontColor(Muted);
                row.RelativeItem().AlignRight().Text(t =>
                {
                    t.Span(Core.Localization.Lang.Get("report.page") + " ").FontSize(7).FontColor(Muted);
                    t.CurrentPageNumber().FontSize(7).FontColor(Muted);
                    t.Span(" " + Core.Localization.Lang.Get("report.of") + " ").FontSize(7).FontColor(Muted);
                    t.TotalPages().FontSize(7).FontColor(Muted);
                });
            });
        }

        /// <summary>
        /// A bordered white card: a small muted title, a large bold value in the given colour, and
        /// a muted sub-line.
        /// </summary>
        private void KpiCard(IContainer container, string title, string value, string sub, string color)
        {
            container.Border(1).BorderColor("#DEE2E6").Background(Colors.White).Padding(8).Column(col =>
            {
                col.Item().Text(title).FontSize(7).FontColor(Muted);
                col.Item().PaddingTop(1).Text(value).Bold().FontSize(16).FontColor(color);
                col.Item().Text(sub).FontSize(8).FontColor(Muted);
            });
        }

        /// <summary>
        /// Maps a score to a colour. Scores of 75 and above are green, 60 to 74 yellow, 40 to 59
        /// orange, and anything below 40 red. For example, 82 is green and 55 is orange.
        /// </summary>
        private string ScoreColor(int s)
        {
            if (s >= 90) return Success;
            if (s >= 75) return Success;
            if (s >= 60) return Warning;
            if (s >= 40) return "#FD7E14";
            return Danger;
        }

        /// <summary>
        /// Percent units keep one decimal, so 12.34 becomes "12.3%"; every other unit is rounded to
        /// a whole number, so 7.6 becomes "8". Thresholds are always printed as an upper bound with
        /// no decimals, so 5 with unit % becomes "≤ 5%".
        /// </summary>
        private string FmtVal(double v, string u) => u == "%" ? $"{v:F1}%" : $"{v:F0}";
        private string FmtThr(double v, string u) => u == "%" ? $"≤ {v:F0}%" : $"≤ {v:F0}";

    }
}
