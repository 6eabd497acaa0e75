/*
 * Builds one self-contained HTML report from a parsed schedule file and its analysis results, then
 * writes it to disk. Generate appends markup to a single StringBuilder in a fixed order: a header
 * with the score, an info bar, KPI cards, the health-check table with recommendations, and the
 * DCMA metrics table. After those come cleaner, earned-value and auto-fix sections, each rendered
 * only when its report is passed in and has content. Private helpers format numbers, map scores to
 * CSS class suffixes, HTML-encode text and supply the inline stylesheet, so the report needs no
 * outside files. No state is kept between calls.
 */
using System.Net;
using System.Text;
using P6ScheduleDoctor.Core.Models;

namespace P6ScheduleDoctor.Services.Reporting;

public class HtmlReportGenerator
{
    /// <summary>
    /// The last three reports are optional, and passing null omits their sections. The whole page
    /// is built in memory and written to disk only at the end, so an exception while building
    /// writes nothing.
    /// </summary>
    public void Generate(string outputPath, XerFile xer, HealthReport health, DcmaReport dcma,
        CleaningReport? cleaning = null, AutoFixReport? autoFix = null, EvaReport? eva = null)
    {
        // Only the first project in the file is reported. If the file has no projects, proj is
        // null and the name and date fields fall back to the file name or "N/A".
        var proj = xer.Projects.FirstOrDefault();
        var sb = new StringBuilder();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\"><head><meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        sb.AppendLine($"<title>P6 Schedule Doctor — {Esc(proj?.ProjectShortName ?? xer.FileName)}</title>");
        sb.AppendLine("<style>");
        // The CSS is inlined so the page renders the same when the HTML file is opened on its own.
        sb.AppendLine(EmbeddedCss());
        sb.AppendLine("</style></head><body>");

        // Header
        sb.AppendLine("<div class=\"header\"><div class=\"header-left\">");
        sb.AppendLine("<h1>P6 SCHEDULE DOCTOR</h1>");
        sb.AppendLine("<p>Schedule Health Analysis Report</p></div>");
        sb.AppendLine("<div class=\"header-right\">");
        // ScoreClass picks the colour suffix. For example, a score of 82 gives "score-good". The
        // score is an int, so it is inserted without encoding.
        sb.AppendLine($"<div class=\"score score-{ScoreClass(health.OverallScore)}\">{health.OverallScore}</div>");
        sb.AppendLine($"<div class=\"grade\">{health.GradeLabel}</div></div></div>");

        // Info bar
        sb.AppendLine("<div class=\"info-bar\">");
        sb.AppendLine($"<span><b>Project:</b> {Esc(proj?.ProjectShortName ?? "N/A")}</span>");
        // DataDate is nullable, so either a missing project or a missing date shows "N/A".
        sb.AppendLine($"<span><b>Data Date:</b> {proj?.DataDate?.ToString("yyyy-MM-dd") ?? "N/A"}</span>");
        sb.AppendLine($"<span><b>File:</b> {Esc(xer.FileName)} ({xer.FileSizeFriendly})</span>");
        // Uses the local clock of the machine that produces the report.
        sb.AppendLine($"<span><b>Generated:</b> {DateTime.Now:yyyy-MM-dd HH:mm}</span>");
        sb.AppendLine("</div>");

        // KPI cards — 4 cards
        sb.AppendLine("<div class=\"kpi-row\">");
        // The row holds four cards, matching the four-column grid in the stylesheet. It drops to
        // two columns below 768px wide.
        KpiCard(sb, "Health Score", $"{health.OverallScore}/100", health.GradeLabel, ScoreClass(health.OverallScore));
        // The PASS or FAIL label comes from OverallPass and is not derived from the counts. For
        // example, "11/14" shows whatever OverallPass says.
        KpiCard(sb, "DCMA Assessment", $"{dcma.PassedCount}/{dcma.TotalMetrics}", dcma.OverallPass ? "PASS" : "FAIL", dcma.OverallPass ? "success" : "danger");
        KpiCard(sb, "Activities", $"{health.TotalActivities}", $"{health.TotalRelationships} relationships", "info");
        // The card turns to warning style as soon as any single check has failed.
        KpiCard(sb, "Issues Found", $"{health.FailedCount}", $"{health.AffectedActivitiesCount} affected", health.FailedCount > 0 ? "warning" : "success");
        sb.AppendLine("</div>");

        // Health checks table
        sb.AppendLine("<h2>Health Score Analysis — 15 Checks</h2>");
        sb.AppendLine("<table><thead><tr><th>Status</th><th>ID</th><th>Check</th><th>Category</th><th>Value</th><th>Threshold</th><th>Affected</th></tr></thead><tbody>");
        foreach (var c in health.Checks)
        {
            // Passed rows always get "pass" whatever their severity. Failed rows map Critical to
            // "critical", Warning to "warn" and any other severity to "info". Only "critical" and
            // "warn" rows get a coloured left border from the CSS.
            var cls = c.Passed ? "pass" : c.Severity == IssueSeverity.Critical ? "critical" :
                       c.Severity == IssueSeverity.Warning ? "warn" : "info";
            sb.AppendLine($"<tr class=\"{cls}\">");
            sb.AppendLine($"<td class=\"status-{(c.Passed ? "pass" : "fail")}\">{(c.Passed ? "PASS" : "FAIL")}</td>");
            sb.AppendLine($"<td>{c.CheckId}</td><td>{Esc(c.CheckName)}</td><td class=\"muted\">{c.Category}</td>");
            // For example, a value of 12.345 with unit "%" shows "12.3%", and 4.6 with any other
            // unit shows "5".
            sb.AppendLine($"<td class=\"num\"><b>{FmtVal(c.Value, c.Unit)}</b></td>");
            // Health thresholds are always shown as upper limits with ≤, unlike the DCMA table,
            // whose direction varies per metric.
            sb.AppendLine($"<td class=\"num muted\">&le; {FmtThr(c.Threshold, c.Unit)}</td>");
            sb.AppendLine($"<td class=\"num\">{c.AffectedCount}</td></tr>");
        }
        sb.AppendLine("</tbody></table>");

        // Recommendations
        var recs = health.Checks.Where(c => !c.Passed).ToList();
        if (recs.Count > 0)
        {
            sb.AppendLine("<h3>Recommendations</h3><div class=\"recs\">");
            foreach (var c in recs)
            {
                // The class suffix here is "warning", not the row class "warn", because it must
                // match the rec-warning rule in the stylesheet.
                var cls = c.Severity == IssueSeverity.Critical ? "critical" : c.Severity == IssueSeverity.Warning ? "warning" : "info";
                sb.AppendLine($"<div class=\"rec rec-{cls}\"><strong>{c.CheckId} — {Esc(c.CheckName)}</strong><br><span class=\"muted\">{Esc(c.Recommendation)}</span></div>");
            }
            sb.AppendLine("</div>");
        }

        // DCMA table with PASS/FAIL badge at top
        sb.AppendLine($"<h2>DCMA 14-Point Assessment <span class=\"badge badge-{(dcma.OverallPass ? "success" : "danger")}\">{(dcma.OverallPass ? "PASS" : "FAIL")}</span></h2>");
        sb.AppendLine("<table><thead><tr><th>#</th><th>Metric</th><th>Result</th><th>Measured</th><th>Threshold</th><th>Affected</th></tr></thead><tbody>");
        foreach (var m in dcma.Metrics)
        {
            // A direction of "min" means the measured value must reach the threshold. Any other
            // direction string is shown as a maximum.
            var thrSym = m.ThresholdDirection == "min" ? "&ge;" : "&le;";
            // The same marker goes into both the name cell and the result cell, with a hover
            // tooltip from the title attribute.
            var approxMark = m.IsApproximate ? " <span title=\"Approximate — based on estimated data\">≈</span>" : "";
            // DCMA rows have only two styles: a passed metric, or a failed one shown as critical.
            sb.AppendLine($"<tr class=\"{(m.Passed ? "pass" : "critical")}\">");
            sb.AppendLine($"<td><b>{m.Number}</b></td><td>{Esc(m.Name)}{approxMark}</td>");
            sb.AppendLine($"<td class=\"status-{(m.Passed ? "pass" : "fail")}\">{m.Result}{approxMark}</td>");
            // DCMA values and thresholds arrive already formatted from each metric, so FmtVal and
            // FmtThr are not used here.
            sb.AppendLine($"<td class=\"num\"><b>{m.FormattedValue}</b></td>");
            sb.AppendLine($"<td class=\"num muted\">{thrSym} {m.FormattedThreshold}</td>");
            sb.AppendLine($"<td class=\"num\">{m.AffectedCount}</td></tr>");
        }
        sb.AppendLine("</tbody></table>");

        // Show CPLI approximation note if applicable
        if (dcma.Metrics.Any(m => m.IsApproximate))
        {
            sb.AppendLine("<p class=\"muted\" style=\"font-size:0.8em\">≈ Marked metrics use estimated data (e.g., CPLI when critical float is unavailable). Results may differ from P6.</p>");
        }

        // XER Cleaner section
        if (cleaning != null && cleaning.Actions.Count > 0)
        {
            sb.AppendLine("<h2>XER Cleaner Analysis</h2>");
            // The size line appears only when a cleaned size is known (greater than zero). N0 adds
            // thousands separators, for example 1234567 becomes "1,234,567".
            if (cleaning.CleanedSizeBytes > 0)
            {
                sb.AppendLine($"<div class=\"size-bar\">Size Reduction: {cleaning.OriginalSizeBytes:N0} &rarr; {cleaning.CleanedSizeBytes:N0} bytes ({cleaning.SizeReductionPercent:F1}% smaller)</div>");
            }
            sb.AppendLine("<div class=\"recs\">");
            foreach (var a in cleaning.Actions)
            {
                // Every cleaner action uses the warning style, whatever its table.
                sb.AppendLine($"<div class=\"rec rec-warning\"><strong>{Esc(a.TableName)}</strong><br><span class=\"muted\">{Esc(a.Description)}</span><br>Rows to remove: <b class=\"danger\">{a.RowsRemoved}</b></div>");
            }
            sb.AppendLine("</div>");
        }

        // Earned Value Analysis section
        if (eva != null && eva.HasMeaningfulData)
        {
            // Confidence maps High to success and Medium to warning. Any other value, including
            // Low, maps to danger.
            var cls = eva.Confidence == EvaConfidence.High ? "success" :
                       eva.Confidence == EvaConfidence.Medium ? "warning" : "danger";
            sb.AppendLine("<h2>Earned Value Analysis (EVA)</h2>");
            sb.AppendLine($"<div class=\"size-bar\">Data Source: <b>{Esc(eva.DataSourceLabel)}</b> | Confidence: <b class=\"{cls}\">{eva.Confidence}</b> | Method: {eva.Method}</div>");
            sb.AppendLine("<div class=\"kpi-row\">");
            // The cut-off is inclusive, so an SPI of exactly 1.0 counts as on track. An SPI of
            // 0.97 shows "0.97", Behind, in danger style.
            KpiCard(sb, "SPI", $"{eva.Summary.SPI:F2}", eva.Summary.SPI >= 1.0 ? "On Track" : "Behind", eva.Summary.SPI >= 1.0 ? "success" : "danger");
            KpiCard(sb, "CPI", $"{eva.Summary.CPI:F2}", eva.Summary.CPI >= 1.0 ? "Under Budget" : "Over Budget", eva.Summary.CPI >= 1.0 ? "success" : "danger");
            KpiCard(sb, "BAC", $"{eva.Summary.BAC:N0}", "Budget", "info");
            // The card shows the EAC_CPI figure, but its label and colour follow the sign of VAC.
            KpiCard(sb, "EAC", $"{eva.Summary.EAC_CPI:N0}", eva.Summary.VAC >= 0 ? "Under Budget" : "Over Budget", eva.Summary.VAC >= 0 ? "success" : "danger");
            sb.AppendLine("</div>");

            sb.AppendLine("<table><thead><tr><th>Metric</th><th>Value</th><th>Status</th></tr></thead><tbody>");
            // Every element of this anonymous-type array has the same four properties, so they
            // share one inferred type. Rows with an empty Status show no verdict. TCPI is judged
            // the other way round, so values at or below 1.0 count as achievable.
            var rows = new[]
            {
                new { Label = "Planned Value (PV)", Value = $"{eva.Summary.PV:N0}", Status = "", Class = "" },
                new { Label = "Earned Value (EV)", Value = $"{eva.Summary.EV:N0}", Status = "", Class = "" },
                new { Label = "Actual Cost (AC)", Value = $"{eva.Summary.AC:N0}", Status = "", Class = "" },
                new { Label = "Schedule Variance (SV)", Value = $"{eva.Summary.SV:N0}", Status = eva.Summary.SV >= 0 ? "Ahead" : "Behind", Class = eva.Summary.SV >= 0 ? "pass" : "fail" },
                new { Label = "Cost Variance (CV)", Value = $"{eva.Summary.CV:N0}", Status = eva.Summary.CV >= 0 ? "Under" : "Over", Class = eva.Summary.CV >= 0 ? "pass" : "fail" },
                new { Label = "SPI", Value = $"{eva.Summary.SPI:F3}", Status = eva.Summary.SPI >= 1.0 ? "On Track" : "Behind", Class = eva.Summary.SPI >= 1.0 ? "pass" : "fail" },
                new { Label = "CPI", Value = $"{eva.Summary.CPI:F3}", Status = eva.Summary.CPI >= 1.0 ? "On Track" : "Over Budget", Class = eva.Summary.CPI >= 1.0 ? "pass" : "fail" },
                new { Label = "ETC", Value = $"{eva.Summary.ETC:N0}", Status = "", Class = "" },
                new { Label = "VAC", Value = $"{eva.Summary.VAC:N0}", Status = eva.Summary.VAC >= 0 ? "Under Budget" : "Over Budget", Class = eva.Summary.VAC >= 0 ? "pass" : "fail" },
                new { Label = "TCPI", Value = $"{eva.Summary.TCPI:F3}", Status = eva.Summary.TCPI <= 1.0 ? "Achievable" : "Challenging", Class = eva.Summary.TCPI <= 1.0 ? "pass" : "warn" },
            };
            foreach (var r in rows)
            {
                sb.AppendLine($"<tr><td>{r.Label}</td><td class=\"num\">{r.Value}</td>");
                // An empty Class falls back to status-pass. Because those rows have empty status
                // text, nothing visible changes.
                sb.AppendLine($"<td class=\"status-{(r.Class == "" ? "pass" : r.Class)}\">{r.Status}</td></tr>");
            }
            sb.AppendLine("</tbody></table>");

            // WBS breakdown
            if (eva.WbsBreakdown.Count > 0)
            {
                sb.AppendLine("<h3>WBS Breakdown</h3>");
                sb.AppendLine("<table><thead><tr><th>WBS</th><th>Activities</th><th>BAC</th><th>EV</th><th>SPI</th><th>CPI</th><th>CV</th></tr></thead><tbody>");
                // Sorting by absolute CV puts the largest variances first in either direction. For
                // example, a CV of -50,000 comes before +20,000.
                foreach (var w in eva.WbsBreakdown.OrderByDescending(x => Math.Abs(x.CV)))
                {
                    sb.AppendLine($"<tr><td>{Esc(w.Name)}</td><td class=\"num\">{w.ActivityCount}</td>");
                    sb.AppendLine($"<td class=\"num\">{w.BAC:N0}</td><td class=\"num\">{w.EV:N0}</td>");
                    sb.AppendLine($"<td class=\"status-{(w.SPI >= 1 ? "pass" : "fail")}\">{w.SPI:F2}</td>");
                    sb.AppendLine($"<td class=\"status-{(w.CPI >= 1 ? "pass" : "fail")}\">{w.CPI:F2}</td>");
                    sb.AppendLine($"<td class=\"num\">{w.CV:N0}</td></tr>");
                }
                sb.AppendLine("</tbody></table>");
            }
        }

        // AutoFix section
        if (autoFix != null)
        {
            // The section appears only if at least one fix found something. The table below
            // applies the same filter, so zero-found fixes never show.
            if (autoFix.Actions.Any(a => a.ItemsFound > 0))
            {
                sb.AppendLine("<h2>Schedule Cleanser — Auto-Fix Report</h2>");
                // The before/after line needs both health scores. The DCMA counts are printed over
                // a fixed denominator of 14.
                if (autoFix.PreFixHealthScore.HasValue && autoFix.PostFixHealthScore.HasValue)
                {
                    sb.AppendLine($"<div class=\"size-bar\">Health Score: {autoFix.PreFixHealthScore} &rarr; {autoFix.PostFixHealthScore} | DCMA: {autoFix.PreFixDcmaPassed}/14 &rarr; {autoFix.PostFixDcmaPassed}/14 | Fixes: {autoFix.TotalFixesApplied}</div>");
                }
                sb.AppendLine("<table><thead><tr><th>Status</th><th>Safety</th><th>Fix</th><th>Found</th><th>Fixed</th></tr></thead><tbody>");
                foreach (var a in autoFix.Actions.Where(x => x.ItemsFound > 0))
                {
                    // Safe maps to pass and Logic maps to info. Any other safety level falls to
                    // warn.
                    var cls = a.Safety switch { FixSafety.Safe => "pass", FixSafety.Logic => "info", _ => "warn" };
                    sb.AppendLine($"<tr class=\"{cls}\">");
                    sb.AppendLine($"<td>{a.StatusIcon}</td>");
                    // Only Safe fixes show green in the Safety column. Every other level uses the
                    // red status-fail style.
                    sb.AppendLine($"<td class=\"status-{(a.Safety == FixSafety.Safe ? "pass" : "fail")}\">{a.Safety}</td>");
                    sb.AppendLine($"<td>{Esc(a.Name)}</td>");
                    sb.AppendLine($"<td class=\"num\"><b>{a.ItemsFound}</b></td>");
                    sb.AppendLine($"<td class=\"num\"><b>{a.ItemsFixed}</b></td></tr>");
                }
                sb.AppendLine("</tbody></table>");
            }
        }

        sb.AppendLine("<div class=\"footer\">P6 Schedule Doctor v1.2 — Professional Schedule Analysis</div>");
        sb.AppendLine("</body></html>");

        // Encoding.UTF8 writes a byte-order mark, which matches the UTF-8 charset declared in the
        // head. Any existing file at outputPath is replaced.
        File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// The arguments are inserted as they are, so any free text must be passed through Esc first.
    /// The cls value becomes a kpi-{cls} suffix, which the stylesheet defines for success, good,
    /// warning, danger, info and poor.
    /// </summary>
    private void KpiCard(StringBuilder sb, string title, string value, string sub, string cls)
    {
        sb.AppendLine($"<div class=\"kpi kpi-{cls}\"><div class=\"kpi-title\">{title}</div><div class=\"kpi-value\">{value}</div><div class=\"kpi-sub\">{sub}</div></div>");
    }

    /// <summary>
    /// The bands are 90 and up, 75–89, 60–74, 40–59 and below 40. For example, 74 gives "warning"
    /// and 40 gives "poor". The returned names serve both score- and kpi- classes.
    /// </summary>
    private string ScoreClass(int s) =>
        s >= 90 ? "success" : s >= 75 ? "good" : s >= 60 ? "warning" : s >= 40 ? "poor" : "danger";

    /// <summary>
    /// Percentages keep one decimal place, and everything else is rounded to a whole number.
    /// </summary>
    private string FmtVal(double v, string u) => u == "%" ? $"{v:F1}%" : $"{v:F0}";
    /// <summary>
    /// Percent thresholds drop the decimal. For example, 5.0 shows "5%".
    /// </summary>
    private string FmtThr(double v, string u) => u == "%" ? $"{v:F0}%" : $"{v:F0}";
    /// <summary>
    /// WebUtility.HtmlEncode turns characters such as &lt;, &gt;, &amp; and quotes into entities,
    /// so names taken from the schedule cannot change the markup.
    /// </summary>
    private string Esc(string s) => WebUtility.HtmlEncode(s);

    /// <summary>
    /// This is a verbatim string holding every class name Generate emits. Renaming a class here or
    /// in Generate needs the matching change in the other place.
    /// </summary>
    private string EmbeddedCss() => @"
*{margin:0;padding:0;box-sizing:border-box}body{font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,sans-serif;color:#333;background:#f5f5f5;max-width:1100px;margin:0 auto;padding:20px}
.header{background:#1B365D;color:#fff;padding:20px 25px;display:flex;justify-content:space-between;align-items:center;border-radius:8px 8px 0 0}
.header h1{font-size:22px;margin-bottom:4px}.header p{color:#B0C4DE;font-size:13px}
.score{font-size:38px;font-weight:800;text-align:right}.grade{text-align:right;font-size:13px;opacity:.8}
.score-success{color:#5CDB95}.score-good{color:#8BC34A}.score-warning{color:#FFD93D}.score-poor{color:#FD7E14}.score-danger{color:#FF6B6B}
.info-bar{background:#f8f9fa;padding:10px 25px;display:flex;gap:25px;flex-wrap:wrap;border:1px solid #dee2e6;font-size:13px}
.kpi-row{display:grid;grid-template-columns:repeat(4,1fr);gap:12px;margin:20px 0}
.kpi{background:#fff;border:1px solid #dee2e6;border-radius:6px;padding:15px;border-top:3px solid #ccc}
.kpi-success{border-top-color:#28A745}.kpi-good{border-top-color:#8BC34A}.kpi-warning{border-top-color:#FFC107}.kpi-danger{border-top-color:#DC3545}.kpi-info{border-top-color:#2E86AB}.kpi-poor{border-top-color:#FD7E14}
.kpi-title{font-size:11px;color:#6c757d;text-transform:uppercase;letter-spacing:.5px}
.kpi-value{font-size:28px;font-weight:700;margin:4px 0}.kpi-sub{font-size:12px;color:#6c757d}
h2{color:#1B365D;margin:25px 0 10px;padding-bottom:8px;border-bottom:2px solid #2E86AB;font-size:18px}
h3{color:#1B365D;margin:15px 0 8px;font-size:15px}
table{width:100%;border-collapse:collapse;background:#fff;margin-bottom:20px;font-size:13px;border:1px solid #dee2e6}
th{background:#1B365D;color:#fff;padding:8px 10px;text-align:left;font-size:12px}
td{padding:7px 10px;border-bottom:1px solid #eee}
tr:nth-child(even){background:#f8f9fa}
tr.critical td:first-child{border-left:3px solid #DC3545}tr.warn td:first-child{border-left:3px solid #FFC107}
.num{text-align:right;font-variant-numeric:tabular-nums}
.status-pass{color:#28A745;font-weight:700}.status-fail{color:#DC3545;font-weight:700}
.muted{color:#6c757d}
.badge{display:inline-block;padding:3px 10px;border-radius:12px;font-size:13px;font-weight:700;vertical-align:middle;margin-left:8px}
.badge-success{background:#d4edda;color:#155724}.badge-danger{background:#f8d7da;color:#721c24}
.recs{display:flex;flex-direction:column;gap:8px}
.rec{background:#fff;border:1px solid #dee2e6;border-radius:4px;padding:10px 14px;border-left:4px solid #ccc;font-size:13px}
.rec-critical{border-left-color:#DC3545}.rec-warning{border-left-color:#FFC107}.rec-info{border-left-color:#17A2B8}
.size-bar{background:#28A745;color:#fff;padding:12px 20px;border-radius:4px;margin-bottom:12px;font-weight:600}
.danger{color:#DC3545}
.footer{margin-top:30px;padding:15px 0;border-top:1px solid #dee2e6;text-align:center;color:#6c757d;font-size:12px}
@media(max-width:768px){.kpi-row{grid-template-columns:repeat(2,1fr)}.info-bar{flex-direction:column;gap:5px}}
";
}
