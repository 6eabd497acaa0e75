/*
 * Builds a multi-sheet Excel workbook from an already-parsed schedule and the reports computed
 * from it, using ClosedXML. Generate is the only entry point. It always adds the Summary, Health
 * Checks, DCMA and Activities sheets in that order, then appends the EVA, auto-fix, cleaning and
 * comparison sheets only when their optional report is supplied and has content, and saves the
 * workbook last. Every sheet method writes cells top to bottom with a local row cursor, and shares
 * the static colour palette and the StyleHeaderRow, SetLabelValue and SetDateCell helpers.
 */
using ClosedXML.Excel;
using P6ScheduleDoctor.Core.Models;

namespace P6ScheduleDoctor.Services.Reporting;

/// <summary>
/// Generates professional Excel reports using ClosedXML.
/// Includes formatted tables, conditional formatting, and multiple worksheets.
/// </summary>
public class ExcelReportGenerator
{
    /// <summary>
    /// Shared palette read by every sheet method: Primary fills titles and header rows, Accent
    /// draws section underlines and EVA WBS headers, the green/red pairs colour pass/fail text, and
    /// the *Bg values fill whole rows.
    /// </summary>
    private static readonly XLColor Primary = XLColor.FromHtml("#1B365D");
    private static readonly XLColor Accent = XLColor.FromHtml("#2E86AB");
    private static readonly XLColor SuccessGreen = XLColor.FromHtml("#28A745");
    private static readonly XLColor DangerRed = XLColor.FromHtml("#DC3545");
    private static readonly XLColor WarningYellow = XLColor.FromHtml("#FFF3CD");
    private static readonly XLColor LightBg = XLColor.FromHtml("#F8F9FA");
    private static readonly XLColor SuccessBg = XLColor.FromHtml("#D4EDDA");
    private static readonly XLColor DangerBg = XLColor.FromHtml("#F8D7DA");

    /// <summary>
    /// Sheet order follows the call order below, so the four mandatory sheets always come first.
    /// The workbook exists only in memory until SaveAs, and the using declaration disposes it when
    /// the method returns.
    /// </summary>
    public void Generate(string outputPath, XerFile xer, HealthReport health, DcmaReport dcma,
        CleaningReport? cleaning = null, ComparisonReport? comparison = null, AutoFixReport? autoFix = null, EvaReport? eva = null)
    {
        using var wb = new XLWorkbook();

        CreateSummarySheet(wb, xer, health, dcma);
        CreateHealthSheet(wb, health);
        CreateDcmaSheet(wb, dcma);
        CreateActivitiesSheet(wb, xer);
        // Each optional sheet has its own content test. For auto-fix, the test matches the
        // ItemsFound > 0 filter in CreateAutoFixSheet, so that sheet is never created with an
        // empty actions table. A comparison sheet is created whenever a comparison is given, even
        // with no changes.
        if (eva != null && eva.HasMeaningfulData) CreateEvaSheet(wb, eva);
        if (autoFix != null && autoFix.Actions.Any(a => a.ItemsFound > 0)) CreateAutoFixSheet(wb, autoFix);
        if (cleaning != null && cleaning.Actions.Count > 0) CreateCleaningSheet(wb, cleaning);
        if (comparison != null) CreateComparisonSheet(wb, comparison);

        wb.SaveAs(outputPath);
    }

    private void CreateSummarySheet(IXLWorkbook wb, XerFile xer, HealthReport health, DcmaReport dcma)
    {
        var ws = wb.AddWorksheet("Summary");
        // Only the first project row is reported, and with no projects the name and data date fall
        // back to "N/A".
        var project = xer.Projects.FirstOrDefault();

        // Title
        ws.Cell("A1").Value = "P6 SCHEDULE DOCTOR — Analysis Report";
        // The title is merged across A:F, so the autofit at the end of the method does not size
        // columns from it.
        ws.Range("A1:F1").Merge().Style
            .Font.SetBold().Font.SetFontSize(16).Font.SetFontColor(XLColor.White)
            .Fill.SetBackgroundColor(Primary).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
        ws.Row(1).Height = 35;

        var row = 3;
        ws.Cell(row, 1).Value = "Project Information";
        ws.Range(row, 1, row, 6).Merge().Style.Font.SetBold().Font.SetFontSize(12).Font.SetFontColor(Primary)
            .Border.SetBottomBorder(XLBorderStyleValues.Medium).Border.SetBottomBorderColor(Accent);
        // Skips one blank row between the section heading and the label/value pairs.
        row += 2;

        // Each SetLabelValue call uses the current row and then advances it, so these lines can be
        // reordered or removed without adjusting any row numbers.
        SetLabelValue(ws, row++, "Project", project?.ProjectShortName ?? "N/A");
        SetLabelValue(ws, row++, "Data Date", project?.DataDate?.ToString("yyyy-MM-dd") ?? "N/A");
        SetLabelValue(ws, row++, "File", xer.FileName);
        SetLabelValue(ws, row++, "File Size", xer.FileSizeFriendly);
        SetLabelValue(ws, row++, "Activities", health.TotalActivities.ToString());
        SetLabelValue(ws, row++, "Relationships", health.TotalRelationships.ToString());
        SetLabelValue(ws, row++, "Calendars", xer.Calendars.Count.ToString());
        SetLabelValue(ws, row++, "POBS Entries", xer.PobsEntries.Count.ToString());
        SetLabelValue(ws, row++, "Risk Types", xer.RiskTypes.Count.ToString());
        SetLabelValue(ws, row++, "Report Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        row += 2;

        ws.Cell(row, 1).Value = "Analysis Results";
        ws.Range(row, 1, row, 6).Merge().Style.Font.SetBold().Font.SetFontSize(12).Font.SetFontColor(Primary)
            .Border.SetBottomBorder(XLBorderStyleValues.Medium).Border.SetBottomBorderColor(Accent);
        row += 2;

        ws.Cell(row, 1).Value = "Health Score";
        ws.Cell(row, 1).Style.Font.SetBold();
        ws.Cell(row, 2).Value = health.OverallScore;
        ws.Cell(row, 2).Style.Font.SetBold().Font.SetFontSize(20)
            .Font.SetFontColor(health.OverallScore >= 75 ? SuccessGreen : health.OverallScore >= 50 ? XLColor.FromHtml("#FD7E14") : DangerRed);
        ws.Cell(row, 3).Value = $"/ 100  ({health.GradeLabel})";
        row++;

        ws.Cell(row, 1).Value = "DCMA Assessment";
        ws.Cell(row, 1).Style.Font.SetBold();
        ws.Cell(row, 2).Value = dcma.OverallPass ? "PASS" : "FAIL";
        ws.Cell(row, 2).Style.Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(dcma.OverallPass ? SuccessGreen : DangerRed);
        ws.Cell(row, 3).Value = $"{dcma.PassedCount}/{dcma.TotalMetrics} metrics passed";
        row++;

        ws.Cell(row, 1).Value = "Checks Passed";
        ws.Cell(row, 1).Style.Font.SetBold();
        ws.Cell(row, 2).Value = health.PassedCount;
        ws.Cell(row, 3).Value = $"of {health.TotalChecks}";
        row++;

        ws.Cell(row, 1).Value = "Issues Found";
        ws.Cell(row, 1).Style.Font.SetBold();
        ws.Cell(row, 2).Value = health.FailedCount;
        ws.Cell(row, 2).Style.Font.SetFontColor(health.FailedCount > 0 ? DangerRed : SuccessGreen);
        row++;

        ws.Cell(row, 1).Value = "Affected Activities";
        ws.Cell(row, 1).Style.Font.SetBold();
        ws.Cell(row, 2).Value = health.AffectedActivitiesCount;

        // Column widths are autofitted first, then columns 1 and 2 are overridden, so the override
        // must stay after AdjustToContents or it would be lost.
        ws.Columns().AdjustToContents();
        ws.Column(1).Width = 20;
        ws.Column(2).Width = 18;
    }

    private void CreateHealthSheet(IXLWorkbook wb, HealthReport health)
    {
        var ws = wb.AddWorksheet("Health Checks");

        // Headers
        var headers = new[] { "Status", "ID", "Check Name", "Category", "Severity", "Value", "Threshold", "Unit", "Affected", "Recommendation" };
        for (int c = 0; c < headers.Length; c++)
            ws.Cell(1, c + 1).Value = headers[c];
        StyleHeaderRow(ws, 1, headers.Length);

        var row = 2;
        // Writes one row per check, in the report's order, starting under the header in row 1.
        foreach (var result in health.Checks)
        {
            ws.Cell(row, 1).Value = result.Passed ? "PASS" : "FAIL";
            ws.Cell(row, 1).Style.Font.SetBold()
                .Font.SetFontColor(result.Passed ? SuccessGreen : DangerRed);

            ws.Cell(row, 2).Value = result.CheckId;
            ws.Cell(row, 3).Value = result.CheckName;
            ws.Cell(row, 4).Value = result.Category;
            ws.Cell(row, 5).Value = result.Severity.ToString();
            ws.Cell(row, 6).Value = result.Value;
            // The "0" format rounds the display of non-percent values, for example 3.6 shows as 4,
            // while the cell keeps the full value.
            ws.Cell(row, 6).Style.NumberFormat.Format = result.Unit == "%" ? "0.0%" : "0";
            // Excel percent formats multiply by 100 for display, so a value of 12.5 with unit "%"
            // is stored as 0.125 and shows as 12.5%. Only column 6 is scaled; the threshold in
            // column 7 is written as given.
            if (result.Unit == "%") ws.Cell(row, 6).Value = result.Value / 100;
            ws.Cell(row, 7).Value = result.Threshold;
            ws.Cell(row, 8).Value = result.Unit;
            ws.Cell(row, 9).Value = result.AffectedCount;
            ws.Cell(row, 10).Value = result.Recommendation;

            // Highlight failed rows
            if (!result.Passed)
            {
                // Only Critical failures get the red fill; a failure of any other severity is
                // filled yellow. Passing rows keep no fill.
                var bg = result.Severity == IssueSeverity.Critical ? DangerBg : WarningYellow;
                ws.Range(row, 1, row, 10).Style.Fill.SetBackgroundColor(bg);
            }
            row++;
        }

        ws.Columns().AdjustToContents();
        ws.Column(3).Width = 30;
        ws.Column(10).Width = 60;
        ws.SheetView.FreezeRows(1);
        // The filter spans from the header to the last written row; with no checks, row is still
        // 2, so it covers the header alone.
        ws.Range(1, 1, row - 1, headers.Length).SetAutoFilter();
    }

    private void CreateDcmaSheet(IXLWorkbook wb, DcmaReport dcma)
    {
        var ws = wb.AddWorksheet("DCMA 14-Point");

        var headers = new[] { "#", "Metric", "Result", "Measured", "Threshold", "Direction", "Affected", "Recommendation" };
        for (int c = 0; c < headers.Length; c++)
            ws.Cell(1, c + 1).Value = headers[c];
        StyleHeaderRow(ws, 1, headers.Length);

        int row = 2;
        foreach (var m in dcma.Metrics)
        {
            ws.Cell(row, 1).Value = m.Number;
            // Approximate metrics get a trailing " ≈" on both name and result, which ties them to
            // the footnote written below the table.
            ws.Cell(row, 2).Value = m.IsApproximate ? m.Name + " ≈" : m.Name;
            ws.Cell(row, 3).Value = m.IsApproximate ? m.Result + " ≈" : m.Result;
            ws.Cell(row, 3).Style.Font.SetBold()
                .Font.SetFontColor(m.Passed ? SuccessGreen : DangerRed);
            if (m.IsApproximate)
                ws.Cell(row, 3).Style.Font.SetItalic();
            ws.Cell(row, 4).Value = m.MeasuredValue;
            ws.Cell(row, 5).Value = m.Threshold;
            // Only the exact string "min" shows ">="; any other direction, including null, shows
            // "<=".
            ws.Cell(row, 6).Value = m.ThresholdDirection == "min" ? ">=" : "<=";
            ws.Cell(row, 7).Value = m.AffectedCount;
            ws.Cell(row, 8).Value = m.Recommendation;

            if (!m.Passed)
                ws.Range(row, 1, row, headers.Length).Style.Fill.SetBackgroundColor(DangerBg);
            row++;
        }

        // Overall row
        row += 2;
        ws.Cell(row, 1).Value = "OVERALL";
        ws.Cell(row, 1).Style.Font.SetBold().Font.SetFontSize(12);
        ws.Cell(row, 3).Value = dcma.OverallPass ? "PASS" : "FAIL";
        ws.Cell(row, 3).Style.Font.SetBold().Font.SetFontSize(14)
            .Font.SetFontColor(dcma.OverallPass ? SuccessGreen : DangerRed);
        // OverallScore is formatted with no decimals, for example 71.4 shows as 71%.
        ws.Cell(row, 4).Value = $"{dcma.PassedCount}/{dcma.TotalMetrics} metrics passed ({dcma.OverallScore:F0}%)";

        // Approximation note
        if (dcma.Metrics.Any(m => m.IsApproximate))
        {
            row += 2;
            ws.Cell(row, 1).Value = "≈ Marked metrics use estimated data. Results may differ from P6.";
            ws.Cell(row, 1).Style.Font.SetItalic().Font.SetFontColor(XLColor.Gray);
            ws.Range(row, 1, row, 4).Merge();
        }

        ws.Columns().AdjustToContents();
        ws.Column(2).Width = 35;
        ws.Column(8).Width = 60;
        ws.SheetView.FreezeRows(1);
    }

    private void CreateActivitiesSheet(IXLWorkbook wb, XerFile xer)
    {
        var ws = wb.AddWorksheet("Activities");

        var headers = new[]
        {
            "Activity ID", "Activity Name", "Type", "Status", "% Complete",
            "Early Start", "Early Finish", "Late Start", "Late Finish",
            "Actual Start", "Actual Finish", "Baseline Start", "Baseline Finish",
            "Original Dur (d)", "Remaining Dur (d)", "Total Float (d)", "Free Float (d)",
            "Constraint", "Budget Cost", "Actual Cost", "Remaining Cost"
        };
        for (int c = 0; c < headers.Length; c++)
            ws.Cell(1, c + 1).Value = headers[c];
        StyleHeaderRow(ws, 1, headers.Length);

        var row = 2;
        foreach (var act in xer.Activities)
        {
            ws.Cell(row, 1).Value = act.ActivityId;
            ws.Cell(row, 2).Value = act.ActivityName;
            ws.Cell(row, 3).Value = act.ActivityType;
            ws.Cell(row, 4).Value = act.Status;
            // The "0%" format multiplies by 100 when displayed, so the stored percentage is
            // divided by 100 here to show as the same number.
            ws.Cell(row, 5).Value = act.PercentComplete / 100;
            ws.Cell(row, 5).Style.NumberFormat.Format = "0%";

            // Null dates leave the cell empty instead of writing a placeholder, which keeps the
            // column sortable as dates.
            SetDateCell(ws, row, 6, act.EarlyStartDate);
            SetDateCell(ws, row, 7, act.EarlyFinishDate);
            SetDateCell(ws, row, 8, act.LateStartDate);
            SetDateCell(ws, row, 9, act.LateFinishDate);
            SetDateCell(ws, row, 10, act.ActualStartDate);
            SetDateCell(ws, row, 11, act.ActualFinishDate);
            SetDateCell(ws, row, 12, act.BaselineStartDate);
            SetDateCell(ws, row, 13, act.BaselineFinishDate);

            ws.Cell(row, 14).Value = act.OriginalDurationDays;
            ws.Cell(row, 15).Value = act.RemainingDurationDays;
            ws.Cell(row, 16).Value = act.TotalFloatDays;
            ws.Cell(row, 17).Value = act.FreeFloatDays;
            ws.Cell(row, 18).Value = act.PrimaryConstraintType;

            ws.Cell(row, 19).Value = act.BudgetCost;
            ws.Cell(row, 19).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 20).Value = act.ActualCost;
            ws.Cell(row, 20).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 21).Value = act.RemainingCost;
            ws.Cell(row, 21).Style.NumberFormat.Format = "#,##0";

            // Conditional: negative float = red, high float (>44 days) = yellow
            if (act.HasNegativeFloat && act.IsIncomplete)
                ws.Range(row, 1, row, headers.Length).Style.Fill.SetBackgroundColor(DangerBg);
            else if (act.TotalFloat > 44 * act.HoursPerDay && act.IsIncomplete)
                ws.Range(row, 1, row, headers.Length).Style.Fill.SetBackgroundColor(WarningYellow);

            row++;
        }

        ws.Columns().AdjustToContents();
        // Autofit can make the name column very wide, so its width is capped at 40 while narrower
        // autofit widths are kept.
        ws.Column(2).Width = Math.Min(ws.Column(2).Width, 40);
        ws.SheetView.FreezeRows(1);
        ws.Range(1, 1, row - 1, headers.Length).SetAutoFilter();
    }

    private void CreateCleaningSheet(IXLWorkbook wb, CleaningReport cleaning)
    {
        var ws = wb.AddWorksheet("Cleaning");

        var headers = new[] { "Table", "Action", "Description", "Rows Before", "Rows After", "Rows Removed" };
        for (int c = 0; c < headers.Length; c++)
            ws.Cell(1, c + 1).Value = headers[c];
        StyleHeaderRow(ws, 1, headers.Length);

        var row = 2;
        // The removed-rows count is always bold red, even when it is zero.
        foreach (var a in cleaning.Actions)
        {
            ws.Cell(row, 1).Value = a.TableName;
            ws.Cell(row, 2).Value = a.ActionType;
            ws.Cell(row, 3).Value = a.Description;
            ws.Cell(row, 4).Value = a.RowsBefore;
            ws.Cell(row, 5).Value = a.RowsAfter;
            ws.Cell(row, 6).Value = a.RowsRemoved;
            ws.Cell(row, 6).Style.Font.SetBold().Font.SetFontColor(DangerRed);
            row++;
        }

        // Size summary
        row += 2;
        ws.Cell(row, 1).Value = "Size Summary";
        ws.Cell(row, 1).Style.Font.SetBold().Font.SetFontSize(12);
        row++;

        // Sizes are written as formatted text, not numbers; N0 adds group separators by the
        // current culture, for example 1234567 becomes "1,234,567 bytes" in en-US.
        SetLabelValue(ws, row++, "Original Size", $"{cleaning.OriginalSizeBytes:N0} bytes");
        // A cleaned size of zero is treated as unknown, so both the cleaned size and the reduction
        // lines are left out and only the original size and rows removed appear.
        if (cleaning.CleanedSizeBytes > 0)
        {
            SetLabelValue(ws, row++, "Cleaned Size", $"{cleaning.CleanedSizeBytes:N0} bytes");
            SetLabelValue(ws, row++, "Reduction", $"{cleaning.SizeReductionPercent:F1}%");
        }
        SetLabelValue(ws, row++, "Total Rows Removed", cleaning.TotalRowsRemoved.ToString());

        ws.Columns().AdjustToContents();
        ws.Column(3).Width = 60;
    }

    private void CreateComparisonSheet(IXLWorkbook wb, ComparisonReport comp)
    {
        var ws = wb.AddWorksheet("Comparison");

        var row = 1;
        // The title is merged over six columns, so its long text does not drive the autofit of
        // column 1.
        ws.Cell(row, 1).Value = $"Schedule Comparison: {comp.FileA} vs {comp.FileB}";
        ws.Range(row, 1, row, 6).Merge().Style.Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(Primary);
        row += 2;

        SetLabelValue(ws, row++, "Added Activities", comp.AddedActivities.Count.ToString());
        SetLabelValue(ws, row++, "Removed Activities", comp.RemovedActivities.Count.ToString());
        SetLabelValue(ws, row++, "Modified Activities", comp.ModifiedActivities.Count.ToString());
        SetLabelValue(ws, row++, "Added Relationships", comp.AddedRelationships.Count.ToString());
        SetLabelValue(ws, row++, "Removed Relationships", comp.RemovedRelationships.Count.ToString());

        // The critical-path block is optional and takes three rows after one blank row when
        // present.
        if (comp.CriticalPath != null)
        {
            row++;
            SetLabelValue(ws, row++, "Critical Activities (File A)", comp.CriticalPath.CriticalActivitiesA.ToString());
            SetLabelValue(ws, row++, "Critical Activities (File B)", comp.CriticalPath.CriticalActivitiesB.ToString());
            SetLabelValue(ws, row++, "New on Critical Path", comp.CriticalPath.NewCriticalActivities.Count.ToString());
        }

        // Modified activities detail
        if (comp.ModifiedActivities.Count > 0)
        {
            row += 2;
            ws.Cell(row, 1).Value = "Modified Activities Detail";
            ws.Range(row, 1, row, 6).Merge().Style.Font.SetBold().Font.SetFontSize(12).Font.SetFontColor(Primary);
            row++;

            var headers = new[] { "Activity ID", "Activity Name", "Field", "Old Value", "New Value", "Delta" };
            for (int c = 0; c < headers.Length; c++)
                ws.Cell(row, c + 1).Value = headers[c];
            StyleHeaderRow(ws, row, headers.Length);
            row++;

            // Writes one row per changed field, repeating the activity ID and name on each row. An
            // activity with an empty FieldChanges list produces no rows.
            foreach (var mod in comp.ModifiedActivities)
            {
                foreach (var field in mod.FieldChanges)
                {
                    ws.Cell(row, 1).Value = mod.ActivityId;
                    ws.Cell(row, 2).Value = mod.ActivityName;
                    ws.Cell(row, 3).Value = field.FieldName;
                    ws.Cell(row, 4).Value = field.OldValue;
                    ws.Cell(row, 5).Value = field.NewValue;
                    // The Delta cell stays empty for non-numeric changes. A positive delta is red
                    // and zero or a negative delta is green, for example +3 red and -2 green.
                    if (field.NumericDelta != null)
                    {
                        ws.Cell(row, 6).Value = field.NumericDelta.Value;
                        ws.Cell(row, 6).Style.Font.SetFontColor(field.NumericDelta > 0 ? DangerRed : SuccessGreen);
                    }
                    row++;
                }
            }
        }

        ws.Columns().AdjustToContents();
    }

    private void CreateAutoFixSheet(IXLWorkbook wb, AutoFixReport autoFix)
    {
        var ws = wb.AddWorksheet("Schedule Cleanser");

        // Title
        ws.Cell("A1").Value = "SCHEDULE CLEANSER — Auto-Fix Report";
        ws.Range("A1:G1").Merge().Style
            .Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(XLColor.White)
            .Fill.SetBackgroundColor(Primary).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
        ws.Row(1).Height = 30;

        var row = 3;
        SetLabelValue(ws, row++, "Total Fixes Available", autoFix.TotalFixesAvailable.ToString());
        SetLabelValue(ws, row++, "Fixes Applied", autoFix.TotalFixesApplied.ToString());
        // The before/after block appears only with a pre-fix score; a missing post-fix score shows
        // "N/A". DCMA counts are shown out of a fixed 14.
        if (autoFix.PreFixHealthScore.HasValue)
        {
            SetLabelValue(ws, row++, "Health Score Before", autoFix.PreFixHealthScore.Value.ToString());
            SetLabelValue(ws, row++, "Health Score After", autoFix.PostFixHealthScore?.ToString() ?? "N/A");
            SetLabelValue(ws, row++, "DCMA Passed Before", $"{autoFix.PreFixDcmaPassed}/14");
            SetLabelValue(ws, row++, "DCMA Passed After", $"{autoFix.PostFixDcmaPassed}/14");
        }
        // Whole milliseconds, for example 1234.6 ms shows as "1235ms".
        SetLabelValue(ws, row++, "Duration", $"{autoFix.Duration.TotalMilliseconds:F0}ms");
        row += 2;

        // Fix Actions table
        ws.Cell(row, 1).Value = "Fix Actions";
        ws.Range(row, 1, row, 7).Merge().Style.Font.SetBold().Font.SetFontSize(12).Font.SetFontColor(Primary)
            .Border.SetBottomBorder(XLBorderStyleValues.Medium).Border.SetBottomBorderColor(Accent);
        row += 2;

        var headers = new[] { "Status", "Safety", "Category", "Fix Name", "Found", "Fixed", "Skipped" };
        for (int c = 0; c < headers.Length; c++)
            ws.Cell(row, c + 1).Value = headers[c];
        StyleHeaderRow(ws, row, headers.Length);
        row++;

        // Uses the same ItemsFound > 0 filter as Generate, so every listed action found at least
        // one item.
        foreach (var action in autoFix.Actions.Where(a => a.ItemsFound > 0))
        {
            ws.Cell(row, 1).Value = action.WasApplied ? "✅ Applied" : action.ItemsFound > 0 ? "⚠️ Available" : "—";
            ws.Cell(row, 1).Style.Fill.SetBackgroundColor(action.WasApplied ? SuccessBg : WarningYellow);

            ws.Cell(row, 2).Value = action.Safety.ToString();
            // Safety colours: Safe is green, Review uses Accent, Caution is orange, and any other
            // value is gray.
            ws.Cell(row, 2).Style.Font.SetBold().Font.SetFontColor(
                action.Safety == FixSafety.Safe ? SuccessGreen :
                action.Safety == FixSafety.Review ? Accent :
                action.Safety == FixSafety.Caution ? XLColor.FromHtml("#E67E22") : XLColor.FromHtml("#6C757D"));

            ws.Cell(row, 3).Value = action.Category.ToString();
            ws.Cell(row, 4).Value = action.Name;
            ws.Cell(row, 5).Value = action.ItemsFound;
            ws.Cell(row, 6).Value = action.ItemsFixed;
            ws.Cell(row, 6).Style.Font.SetBold().Font.SetFontColor(action.WasApplied ? SuccessGreen : XLColor.FromHtml("#6C757D"));
            ws.Cell(row, 7).Value = action.ItemsSkipped;

            // Banding fills the whole row after the status cell has been filled, so on even rows
            // LightBg replaces the status background set above.
            if (row % 2 == 0) ws.Range(row, 1, row, headers.Length).Style.Fill.SetBackgroundColor(LightBg);
            row++;
        }

        // Fix Details table (if any)
        if (autoFix.Details.Count > 0)
        {
            row += 2;
            ws.Cell(row, 1).Value = "Detailed Changes";
            ws.Range(row, 1, row, 7).Merge().Style.Font.SetBold().Font.SetFontSize(12).Font.SetFontColor(Primary)
                .Border.SetBottomBorder(XLBorderStyleValues.Medium).Border.SetBottomBorderColor(Accent);
            row += 2;

            var detailHeaders = new[] { "Category", "Table", "Record ID", "Field", "Old Value", "New Value", "Description" };
            for (int c = 0; c < detailHeaders.Length; c++)
                ws.Cell(row, c + 1).Value = detailHeaders[c];
            StyleHeaderRow(ws, row, detailHeaders.Length);
            row++;

            // Details past the first 500 are not written, and nothing on the sheet shows how many
            // were left out.
            foreach (var d in autoFix.Details.Take(500)) // Cap at 500 rows for Excel performance
            {
                ws.Cell(row, 1).Value = d.Category.ToString();
                ws.Cell(row, 2).Value = d.Table;
                ws.Cell(row, 3).Value = d.RecordId;
                ws.Cell(row, 4).Value = d.Field;
                ws.Cell(row, 5).Value = d.OldValue;
                ws.Cell(row, 5).Style.Font.SetFontColor(DangerRed);
                ws.Cell(row, 6).Value = d.NewValue;
                ws.Cell(row, 6).Style.Font.SetFontColor(SuccessGreen);
                ws.Cell(row, 7).Value = d.Description;
                if (row % 2 == 0) ws.Range(row, 1, row, detailHeaders.Length).Style.Fill.SetBackgroundColor(LightBg);
                row++;
            }
        }

        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Used both for row-1 headers and for tables that start lower on a sheet, so it styles only
    /// the given row and the first colCount columns.
    /// </summary>
    private void StyleHeaderRow(IXLWorksheet ws, int row, int colCount)
    {
        ws.Range(row, 1, row, colCount).Style
            .Font.SetBold().Font.SetFontColor(XLColor.White)
            .Fill.SetBackgroundColor(Primary)
            .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
        ws.Row(row).Height = 22;
    }

    /// <summary>
    /// The value is always written as text, so counts passed through here are stored as strings,
    /// not numbers.
    /// </summary>
    private void SetLabelValue(IXLWorksheet ws, int row, string label, string value)
    {
        ws.Cell(row, 1).Value = label;
        ws.Cell(row, 1).Style.Font.SetBold();
        ws.Cell(row, 2).Value = value;
    }

    /// <summary>
    /// When date is null the cell is neither written nor formatted, so it stays blank.
    /// </summary>
    private void SetDateCell(IXLWorksheet ws, int row, int col, DateTime? date)
    {
        if (date.HasValue)
        {
            ws.Cell(row, col).Value = date.Value;
            ws.Cell(row, col).Style.DateFormat.Format = "yyyy-MM-dd";
        }
    }

    // ── EVA Sheet ──
    private void CreateEvaSheet(IXLWorkbook wb, EvaReport eva)
    {
        // The sheet has no frozen header or autofilter because it holds three separate blocks:
        // source information, a summary table and an optional WBS table.
        var ws = wb.Worksheets.Add("EVA");
        int row = 1;

        // Title
        ws.Cell(row, 1).Value = "Earned Value Analysis (EVA)";
        ws.Cell(row, 1).Style.Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(Primary);
        ws.Range(row, 1, row, 4).Merge();
        row += 2;

        // Data source info
        ws.Cell(row, 1).Value = "Data Source:";
        ws.Cell(row, 1).Style.Font.SetBold();
        ws.Cell(row, 2).Value = eva.DataSourceLabel;
        row++;

        ws.Cell(row, 1).Value = "Confidence:";
        ws.Cell(row, 1).Style.Font.SetBold();
        ws.Cell(row, 2).Value = eva.Confidence.ToString();
        // High is green, Medium is orange, and any other confidence level is red.
        ws.Cell(row, 2).Style.Font.SetFontColor(
            eva.Confidence == EvaConfidence.High ? XLColor.Green : eva.Confidence == EvaConfidence.Medium ? XLColor.Orange : XLColor.Red);
        ws.Cell(row, 2).Style.Font.SetBold();
        row++;

        ws.Cell(row, 1).Value = "Method:";
        ws.Cell(row, 1).Style.Font.SetBold();
        ws.Cell(row, 2).Value = eva.Method.ToString();
        row += 2;

        // Summary table
        string[] cols = { "Metric", "Value", "Status" };
        for (int c = 0; c < cols.Length; c++)
        {
            ws.Cell(row, c + 1).Value = cols[c];
            ws.Cell(row, c + 1).Style.Fill.SetBackgroundColor(Primary)
                .Font.SetFontColor(XLColor.White).Font.SetBold();
        }
        row++;

        // Each tuple holds a label, a value, a format key and a status text; an empty status means
        // the row gets no verdict and no colour.
        var summaryRows = new (string Name, double Val, string Fmt, string Status)[]
        {
            ("Budget at Completion (BAC)", eva.Summary.BAC, "N0", ""),
            ("Planned Value (PV)", eva.Summary.PV, "N0", ""),
            ("Earned Value (EV)", eva.Summary.EV, "N0", ""),
            ("Actual Cost (AC)", eva.Summary.AC, "N0", ""),
            ("Schedule Variance (SV)", eva.Summary.SV, "N0", eva.Summary.SV >= 0 ? "Ahead" : "Behind"),
            ("Cost Variance (CV)", eva.Summary.CV, "N0", eva.Summary.CV >= 0 ? "Under Budget" : "Over Budget"),
            ("Schedule Performance Index (SPI)", eva.Summary.SPI, "F3", eva.Summary.SPI >= 1 ? "On Track" : "Behind Schedule"),
            ("Cost Performance Index (CPI)", eva.Summary.CPI, "F3", eva.Summary.CPI >= 1 ? "On Track" : "Over Budget"),
            ("Estimate at Completion (EAC)", eva.Summary.EAC_CPI, "N0", ""),
            ("Estimate to Complete (ETC)", eva.Summary.ETC, "N0", ""),
            ("Variance at Completion (VAC)", eva.Summary.VAC, "N0", eva.Summary.VAC >= 0 ? "Under Budget" : "Over Budget"),
            ("To-Complete Perf. Index (TCPI)", eva.Summary.TCPI, "F3", eva.Summary.TCPI <= 1 ? "Achievable" : "Challenging"),
        };

        // Rows alternate fills by sheet row parity: even rows are white and odd rows LightBg.
        foreach (var (name, val, fmt, status) in summaryRows)
        {
            var bg = row % 2 == 0 ? XLColor.White : LightBg;
            ws.Cell(row, 1).Value = name;
            ws.Cell(row, 2).Value = double.IsInfinity(val) ? val.ToString() : val; // TCPI once the budget is spent
            // "N0" maps to a thousands-separated integer format; every other key gives three
            // decimals.
            ws.Cell(row, 2).Style.NumberFormat.Format = fmt == "N0" ? "#,##0" : "0.000";
            ws.Cell(row, 3).Value = status;

            // Color coding for performance indices
            if (status.Contains("Behind") || status.Contains("Over"))
                ws.Cell(row, 3).Style.Font.SetFontColor(XLColor.Red);
            else if (status.Contains("On Track") || status.Contains("Under") || status.Contains("Ahead") || status.Contains("Achievable"))
                ws.Cell(row, 3).Style.Font.SetFontColor(XLColor.Green);

            for (int c = 1; c <= 3; c++)
                ws.Cell(row, c).Style.Fill.SetBackgroundColor(bg);
            row++;
        }

        // WBS Breakdown
        if (eva.WbsBreakdown.Count > 0)
        {
            row += 2;
            ws.Cell(row, 1).Value = "WBS Breakdown";
            ws.Cell(row, 1).Style.Font.SetBold().Font.SetFontSize(12).Font.SetFontColor(Primary);
            row++;

            string[] wbsCols = { "WBS", "Activities", "BAC", "EV", "AC", "SPI", "CPI", "SV", "CV" };
            for (int c = 0; c < wbsCols.Length; c++)
            {
                ws.Cell(row, c + 1).Value = wbsCols[c];
                ws.Cell(row, c + 1).Style.Fill.SetBackgroundColor(Accent)
                    .Font.SetFontColor(XLColor.White).Font.SetBold();
            }
            row++;

            // Sorted by the size of the cost variance regardless of sign, so a CV of -5000 is
            // listed before one of +3000.
            foreach (var w in eva.WbsBreakdown.OrderByDescending(x => Math.Abs(x.CV)))
            {
                ws.Cell(row, 1).Value = w.Name;
                ws.Cell(row, 2).Value = w.ActivityCount;
                ws.Cell(row, 3).Value = w.BAC; ws.Cell(row, 3).Style.NumberFormat.Format = "#,##0";
                ws.Cell(row, 4).Value = w.EV; ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
                ws.Cell(row, 5).Value = w.AC; ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0";
                ws.Cell(row, 6).Value = w.SPI; ws.Cell(row, 6).Style.NumberFormat.Format = "0.00";
                ws.Cell(row, 7).Value = w.CPI; ws.Cell(row, 7).Style.NumberFormat.Format = "0.00";
                ws.Cell(row, 8).Value = w.SV; ws.Cell(row, 8).Style.NumberFormat.Format = "#,##0";
                ws.Cell(row, 9).Value = w.CV; ws.Cell(row, 9).Style.NumberFormat.Format = "#,##0";
                // SPI and CPI of 1 or more are green and below 1 red, for example 0.98 shows in
                // red.
                ws.Cell(row, 6).Style.Font.SetFontColor(w.SPI >= 1 ? XLColor.Green : XLColor.Red);
                ws.Cell(row, 7).Style.Font.SetFontColor(w.CPI >= 1 ? XLColor.Green : XLColor.Red);
                row++;
            }
        }

        // Autofit runs after every block is written, so each column is sized to the widest cell
        // across all three blocks.
        ws.Columns().AdjustToContents();
    }
}
