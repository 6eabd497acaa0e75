using System.Diagnostics;
using System.Globalization;
using System.Text;
using P6ScheduleDoctor.Core.Models;

namespace P6ScheduleDoctor.Core.Parsers;

/// <summary>
/// Reads every %T/%F/%R table into RawTables first, then maps the known tables into typed lists on
/// the XerFile.
/// </summary>
public class XerParser
{
    /// <summary>
    /// These formats are used with the invariant culture, so month names in the MMM patterns must
    /// be English abbreviations.
    /// </summary>
    private static readonly string[] DateFormats = new[]
    {
        "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss",
        "MM/dd/yyyy HH:mm", "MM/dd/yyyy", "dd-MMM-yy HH:mm",
        "dd-MMM-yy", "dd-MMM-yyyy HH:mm", "dd-MMM-yyyy",
    };

    /// <summary>
    /// Throws FileNotFoundException before any reading when the path does not exist.
    /// </summary>
    public XerFile Parse(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException($"XER file not found: {filePath}");

        // The timing covers encoding detection, reading, mapping and calendar resolution, and
        // stops before logging.
        var sw = Stopwatch.StartNew();
        var fi = new FileInfo(filePath);
        var encoding = DetectEncoding(filePath);

        var xerFile = new XerFile
        {
            FilePath = filePath,
            FileSizeBytes = fi.Length,
            DetectedEncodingName = encoding.WebName,
        };

        // A BOM found by the reader overrides the passed encoding. Otherwise the detected encoding
        // is used for the whole file.
        using (var reader = new StreamReader(filePath, encoding, detectEncodingFromByteOrderMarks: true, bufferSize: 65536))
        {
            string? currentTable = null;
            List<string>? currentFields = null;
            string? line;

            while ((line = reader.ReadLine()) != null)
            {
                // Blank and whitespace-only lines are skipped. Any other line not starting with
                // ERMHDR, %T, %F or %R is ignored.
                if (string.IsNullOrWhiteSpace(line)) continue;

                // The header is read wherever it appears, and a second ERMHDR overwrites the
                // first.
                if (line.StartsWith("ERMHDR"))
                {
                    ParseHeader(line, xerFile);
                    continue;
                }

                // A new %T resets the field list, so %R lines before its %F are dropped. A table
                // name seen again keeps its existing rows and gains the new ones.
                if (line.StartsWith("%T\t"))
                {
                    currentTable = line.Substring(3).Trim();
                    currentFields = null;
                    if (!xerFile.RawTables.ContainsKey(currentTable))
                        xerFile.RawTables[currentTable] = new XerRawTable { Name = currentTable };
                    continue;
                }

                if (line.StartsWith("%F\t") && currentTable != null)
                {
                    currentFields = line.Substring(3).Split('\t').Select(f => f.Trim()).ToList();
                    // A later %F for the same table replaces the stored field names, while rows
                    // already read keep their own keys.
                    xerFile.RawTables[currentTable].Fields = currentFields;
                    continue;
                }

                // %R lines outside a table, or before a %F, are ignored.
                if (line.StartsWith("%R\t") && currentTable != null && currentFields != null)
                {
                    var values = line.Substring(3).Split('\t');
                    // Case-insensitive keys let the Map methods look up lower-case names whatever
                    // case the file uses. Short rows get empty strings for their missing fields,
                    // and values past the last field are dropped. A repeated field name keeps the
                    // later value.
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < currentFields.Count; i++)
                        row[currentFields[i]] = i < values.Length ? values[i].Trim() : string.Empty;
                    xerFile.RawTables[currentTable].Rows.Add(row);
                }
            }
        }

        // Each Map step reads only RawTables, so their order among themselves is free.
        // ResolveCalendarHours must come after projects, calendars, activities and relationships
        // are mapped, because it reads them and overwrites activity HoursPerDay and relationship
        // LagDays.
        MapProjects(xerFile);
        MapCalendars(xerFile);
        MapActivities(xerFile);
        MapRelationships(xerFile);
        MapWbs(xerFile);
        MapResources(xerFile);
        MapResourceAssignments(xerFile);
        MapActivityCodes(xerFile);
        MapActivityCodeValues(xerFile);
        MapActivityCodeAssignments(xerFile);
        MapUdfTypes(xerFile);
        MapUdfValues(xerFile);
        MapPobs(xerFile);
        MapRiskTypes(xerFile);
        MapRisks(xerFile);
        xerFile.ResolveCalendarHours();

        // Encoding warnings
        if (encoding.CodePage == 1256)
            xerFile.Warnings.Add("Arabic encoding (Windows-1256) detected. Recommend re-exporting from P6 as UTF-8 for maximum compatibility.");
        else if (encoding.CodePage == 1252)
            xerFile.Warnings.Add("Western encoding (Windows-1252) detected. If Arabic text appears corrupted, re-export from P6 as UTF-8.");

        sw.Stop();
        xerFile.ParseDuration = sw.Elapsed;
        // Replaces the ParsedAt set at construction, so it marks the end of parsing.
        xerFile.ParsedAt = DateTime.Now;
        AppLogger.FileOp("Parsed", filePath, new FileInfo(filePath).Length);
        AppLogger.Perf($"Parse {xerFile.Activities.Count} activities", sw.Elapsed);
        if (xerFile.Warnings.Count > 0)
            foreach (var w in xerFile.Warnings) AppLogger.Warn(w);
        return xerFile;
    }

    /// <summary>
    /// Parse XER from string content (for server/AI use without file path)
    /// </summary>
    public XerFile ParseContent(string content, string virtualPath = "memory.xer")
    {
        var tempPath = Path.GetTempFileName();
        try
        {
            // File.WriteAllText writes UTF-8 without a BOM, so detection sees UTF-8 or pure ASCII
            // content. The finally block deletes the temp file even when Parse throws.
            File.WriteAllText(tempPath, content);
            var result = Parse(tempPath);
            // Replaces the temp path so FilePath and FileName show the virtual name. FileSizeBytes
            // still counts the UTF-8 bytes that were written.
            result.FilePath = virtualPath;
            return result;
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    private void ParseHeader(string line, XerFile xerFile)
    {
        // The header is tab-separated, and parts[0] is the ERMHDR tag itself. Fields past the end
        // of a short header keep their defaults.
        var parts = line.Split('\t');
        if (parts.Length >= 2) xerFile.ExportVersion = parts[1].Trim();
        if (parts.Length >= 3) xerFile.ExportDate = TryParseDate(parts[2].Trim());
        if (parts.Length >= 5) xerFile.ExportUser = parts[4].Trim();
        // parts[5] is the user's full name, parts[7] the module
        if (parts.Length >= 7) xerFile.DatabaseVersion = parts[6].Trim();
        if (parts.Length >= 9) xerFile.CurrencyName = parts[8].Trim();
    }

    private void MapProjects(XerFile x)
    {
        if (!x.RawTables.TryGetValue("PROJECT", out var table)) return;
        // DataDate and LastRecalcDate both come from last_recalc_date. ProjectName falls back to
        // the short name when the long name is blank.
        foreach (var r in table.Rows)
            x.Projects.Add(new XerProject
            {
                ProjectId = GetInt(r, "proj_id"),
                ProjectShortName = GetStr(r, "proj_short_name"),
                ProjectName = GetStr(r, "proj_long_name", "proj_short_name"),
                PlannedStartDate = GetDate(r, "plan_start_date"),
                MustFinishByDate = GetDate(r, "plan_end_date"),
                DataDate = GetDate(r, "last_recalc_date"),
                FinishDate = GetDate(r, "scd_end_date"),
                LastRecalcDate = GetDate(r, "last_recalc_date"),
                Status = GetStr(r, "status_code"),
                ScheduleType = GetStr(r, "sched_type"),
                CriticalPathType = GetStr(r, "critical_path_type"),
                DefaultCompletePercentType = GetStr(r, "def_complete_pct_type"),
                LagCalendarBasis = GetStr(r, "sched_calendar_on_relationship_lag"),
                CriticalFloat = GetNullableDouble(r, "critical_float_val"),
                DefaultCalendarId = GetNullableInt(r, "clndr_id"),
            });
    }

    private void MapCalendars(XerFile x)
    {
        if (!x.RawTables.TryGetValue("CALENDAR", out var table)) return;
        foreach (var r in table.Rows)
            x.Calendars.Add(new XerCalendar
            {
                CalendarId = GetInt(r, "clndr_id"),
                CalendarName = GetStr(r, "clndr_name"),
                CalendarType = GetStr(r, "clndr_type"),
                ProjectId = GetNullableInt(r, "proj_id"),
                BaseCalendarId = GetNullableInt(r, "base_clndr_id"),
                HoursPerDay = GetNullableDouble(r, "day_hr_cnt"),
                HoursPerWeek = GetNullableDouble(r, "week_hr_cnt"),
                HoursPerMonth = GetNullableDouble(r, "month_hr_cnt"),
                HoursPerYear = GetNullableDouble(r, "year_hr_cnt"),
                CalendarData = GetStr(r, "clndr_data"),
            });
    }

    private void MapActivities(XerFile x)
    {
        if (!x.RawTables.TryGetValue("TASK", out var table)) return;
        // Durations and floats stay in hours, as stored. Baseline and Target dates read the same
        // fields, as do OriginalDuration and TargetDuration. ActualCost takes act_this_per_cost
        // when it is non-blank, otherwise act_cost. HoursPerDay is filled in later by
        // ResolveCalendarHours.
        foreach (var r in table.Rows)
            x.Activities.Add(new XerActivity
            {
                TaskId = GetInt(r, "task_id"),
                ProjectId = GetInt(r, "proj_id"),
                WbsId = GetInt(r, "wbs_id"),
                CalendarId = GetNullableInt(r, "clndr_id"),
                ActivityId = GetStr(r, "task_code"),
                ActivityName = GetStr(r, "task_name"),
                ActivityType = GetStr(r, "task_type"),
                Status = GetStr(r, "status_code"),
                PercentCompleteType = GetStr(r, "complete_pct_type"),
                PercentComplete = GetDouble(r, "phys_complete_pct"),
                EarlyStartDate = GetDate(r, "early_start_date"),
                EarlyFinishDate = GetDate(r, "early_end_date"),
                LateStartDate = GetDate(r, "late_start_date"),
                LateFinishDate = GetDate(r, "late_end_date"),
                ActualStartDate = GetDate(r, "act_start_date"),
                ActualFinishDate = GetDate(r, "act_end_date"),
                BaselineStartDate = GetDate(r, "target_start_date"),
                BaselineFinishDate = GetDate(r, "target_end_date"),
                TargetStartDate = GetDate(r, "target_start_date"),
                TargetFinishDate = GetDate(r, "target_end_date"),
                SuspendDate = GetDate(r, "suspend_date"),
                ResumeDate = GetDate(r, "resume_date"),
                OriginalDuration = GetDouble(r, "target_drtn_hr_cnt"),
                RemainingDuration = GetDouble(r, "remain_drtn_hr_cnt"),
                ActualDuration = GetDouble(r, "act_drtn_hr_cnt"),
                TargetDuration = GetDouble(r, "target_drtn_hr_cnt"),
                TotalFloat = GetDouble(r, "total_float_hr_cnt"),
                FreeFloat = GetDouble(r, "free_float_hr_cnt"),
                PrimaryConstraintType = GetStr(r, "cstr_type"),
                PrimaryConstraintDate = GetDate(r, "cstr_date"),
                SecondaryConstraintType = GetStr(r, "cstr_type2"),
                SecondaryConstraintDate = GetDate(r, "cstr_date2"),
                BudgetCost = GetDouble(r, "target_cost"),
                ActualCost = GetDouble(r, "act_this_per_cost", "act_cost"),
                RemainingCost = GetDouble(r, "remain_cost"),
            });
    }

    private void MapRelationships(XerFile x)
    {
        if (!x.RawTables.TryGetValue("TASKPRED", out var table)) return;
        foreach (var r in table.Rows)
        {
            // XER stores TASK_PRED.lag_hr_cnt in HOURS. To present a day
            // count we divide by a fixed 8 hours per day, so a 3-day
            // predecessor lag isn't shown as "24" (hours). The original hour
            // count stays on .LagHours.
            var rawLagHours = GetDouble(r, "lag_hr_cnt");
            // LagDays here is provisional. ResolveCalendarHours later recomputes it from the
            // successor's calendar hours.
            x.Relationships.Add(new XerRelationship
            {
                TaskPredId = GetInt(r, "task_pred_id"),
                TaskId = GetInt(r, "task_id"),
                PredTaskId = GetInt(r, "pred_task_id"),
                ProjectId = GetInt(r, "proj_id"),
                RelationType = GetStr(r, "pred_type"),
                LagHours = rawLagHours,
                LagDays = rawLagHours / 8.0,
            });
        }
    }

    private void MapWbs(XerFile x)
    {
        if (!x.RawTables.TryGetValue("PROJWBS", out var table)) return;
        foreach (var r in table.Rows)
            x.WbsNodes.Add(new XerWbs
            {
                WbsId = GetInt(r, "wbs_id"),
                ProjectId = GetInt(r, "proj_id"),
                ParentWbsId = GetNullableInt(r, "parent_wbs_id"),
                WbsShortName = GetStr(r, "wbs_short_name"),
                WbsName = GetStr(r, "wbs_name"),
                SequenceNumber = GetInt(r, "seq_num"),
                Status = GetStr(r, "status_code"),
            });
    }

    private void MapResources(XerFile x)
    {
        if (!x.RawTables.TryGetValue("RSRC", out var table)) return;
        foreach (var r in table.Rows)
            x.Resources.Add(new XerResource
            {
                ResourceId = GetInt(r, "rsrc_id"),
                ResourceShortName = GetStr(r, "rsrc_short_name"),
                ResourceName = GetStr(r, "rsrc_name"),
                ResourceType = GetStr(r, "rsrc_type"),
                CalendarId = GetNullableInt(r, "clndr_id"),
                MaxQuantityPerHour = GetNullableDouble(r, "max_qty_per_hr"),
                CostQuantityLinkFlag = GetStr(r, "cost_qty_link_flag"),
            });
    }

    private void MapResourceAssignments(XerFile x)
    {
        if (!x.RawTables.TryGetValue("TASKRSRC", out var table)) return;
        foreach (var r in table.Rows)
            x.ResourceAssignments.Add(new XerResourceAssignment
            {
                TaskResourceId = GetInt(r, "taskrsrc_id"),
                TaskId = GetInt(r, "task_id"),
                ResourceId = GetInt(r, "rsrc_id"),
                ProjectId = GetInt(r, "proj_id"),
                TargetQuantity = GetDouble(r, "target_qty"),
                ActualQuantity = GetDouble(r, "act_reg_qty"),
                RemainingQuantity = GetDouble(r, "remain_qty"),
                TargetCost = GetDouble(r, "target_cost"),
                ActualCost = GetDouble(r, "act_reg_cost"),
                RemainingCost = GetDouble(r, "remain_cost"),
            });
    }

    private void MapActivityCodes(XerFile x)
    {
        if (!x.RawTables.TryGetValue("ACTVTYPE", out var table)) return;
        foreach (var r in table.Rows)
            x.ActivityCodes.Add(new XerActivityCode
            {
                ActivityCodeTypeId = GetInt(r, "actv_code_type_id"),
                ProjectId = GetNullableInt(r, "proj_id"),
                CodeTypeName = GetStr(r, "actv_code_type"),
                Scope = GetStr(r, "actv_code_type_scope"),
            });
    }

    private void MapActivityCodeValues(XerFile x)
    {
        if (!x.RawTables.TryGetValue("ACTVCODE", out var table)) return;
        foreach (var r in table.Rows)
            x.ActivityCodeValues.Add(new XerActivityCodeValue
            {
                ActivityCodeValueId = GetInt(r, "actv_code_id"),
                ActivityCodeTypeId = GetInt(r, "actv_code_type_id"),
                ParentValueId = GetNullableInt(r, "parent_actv_code_id"),
                ShortName = GetStr(r, "short_name"),
                Description = GetStr(r, "actv_code_name"),
            });
    }

    private void MapActivityCodeAssignments(XerFile x)
    {
        if (!x.RawTables.TryGetValue("TASKACTV", out var table)) return;
        foreach (var r in table.Rows)
            x.ActivityCodeAssignments.Add(new XerActivityCodeAssignment
            {
                TaskId = GetInt(r, "task_id"),
                ActivityCodeValueId = GetInt(r, "actv_code_id"),
                ActivityCodeTypeId = GetInt(r, "actv_code_type_id"),
                ProjectId = GetInt(r, "proj_id"),
            });
    }

    private void MapUdfTypes(XerFile x)
    {
        if (!x.RawTables.TryGetValue("UDFTYPE", out var table)) return;
        foreach (var r in table.Rows)
            x.UdfTypes.Add(new XerUdfType
            {
                UdfTypeId = GetInt(r, "udf_type_id"),
                TableName = GetStr(r, "table_name"),
                UdfTypeName = GetStr(r, "udf_type_name"),
                UdfTypeLabel = GetStr(r, "udf_type_label"),
                DataType = GetStr(r, "logical_data_type"),
            });
    }

    private void MapUdfValues(XerFile x)
    {
        if (!x.RawTables.TryGetValue("UDFVALUE", out var table)) return;
        // Value is the first non-blank of text, number, date and code ID, kept as the raw string.
        foreach (var r in table.Rows)
            x.UdfValues.Add(new XerUdfValue
            {
                UdfTypeId = GetInt(r, "udf_type_id"),
                ForeignKeyId = GetInt(r, "fk_id"),
                Value = GetStr(r, "udf_text", "udf_number", "udf_date", "udf_code_id"),
            });
    }

    private void MapPobs(XerFile x)
    {
        // PROJPCAT is used when present. POBS is read only when PROJPCAT is absent, never both.
        if (!x.RawTables.TryGetValue("PROJPCAT", out var table) &&
            !x.RawTables.TryGetValue("POBS", out table))
            return;
        // The RawFields copy takes the row's entries but uses the default case-sensitive comparer,
        // not the row's case-insensitive one.
        foreach (var r in table.Rows)
            x.PobsEntries.Add(new XerPobs
            {
                PobsId = GetInt(r, "proj_catg_id", "pobs_id"),
                ProjectId = GetInt(r, "proj_id"),
                Name = GetStr(r, "proj_catg_name", "pobs_name"),
                RawFields = new Dictionary<string, string>(r),
            });
    }

    private void MapRiskTypes(XerFile x)
    {
        if (!x.RawTables.TryGetValue("RISKTYPE", out var table)) return;
        foreach (var r in table.Rows)
            x.RiskTypes.Add(new XerRiskType
            {
                RiskTypeId = GetInt(r, "risk_type_id"),
                RiskTypeName = GetStr(r, "risk_type"),
                ProjectId = GetNullableInt(r, "proj_id"),
            });
    }

    private void MapRisks(XerFile x)
    {
        if (!x.RawTables.TryGetValue("RISK", out var table)) return;
        foreach (var r in table.Rows)
            x.Risks.Add(new XerRisk
            {
                RiskId = GetInt(r, "risk_id"),
                ProjectId = GetInt(r, "proj_id"),
                RiskTypeId = GetNullableInt(r, "risk_type_id"),
                RiskName = GetStr(r, "risk_name"),
                Status = GetStr(r, "status_code"),
                Priority = GetStr(r, "risk_priority"),
            });
    }

    // ---- Helpers ----

    private static string GetStr(Dictionary<string, string> r, params string[] keys)
    {
        // Keys are tried in order, and a blank or whitespace-only value counts as missing. The
        // result is never null; it is "" when nothing matches.
        foreach (var k in keys)
            if (r.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v)) return v;
        return "";
    }

    private static int GetInt(Dictionary<string, string> r, params string[] keys)
    {
        var val = GetStr(r, keys);
        // Missing text and unparsable text both give 0, so a 0 cannot be told apart from an absent
        // ID.
        return int.TryParse(val, out var v) ? v : 0;
    }

    private static int? GetNullableInt(Dictionary<string, string> r, params string[] keys)
    {
        var val = GetStr(r, keys);
        // Blank text and unparsable text both give null.
        if (val == "") return null;
        return int.TryParse(val, out var v) ? v : null;
    }

    private static double GetDouble(Dictionary<string, string> r, params string[] keys)
    {
        var val = GetStr(r, keys);
        // NumberStyles.Any with the invariant culture accepts signs and thousands separators, so
        // "1,234.5" reads as 1234.5. Missing or unparsable text gives 0.
        return double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    private static double? GetNullableDouble(Dictionary<string, string> r, params string[] keys)
    {
        var val = GetStr(r, keys);
        // Unlike GetDouble, this keeps an absent value distinct from zero.
        if (val == "") return null;
        return double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    private static DateTime? GetDate(Dictionary<string, string> r, params string[] keys)
    {
        return TryParseDate(GetStr(r, keys));
    }

    private static DateTime? TryParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        // Exact formats are tried first, in DateFormats order, and then a general
        // invariant-culture parse. Results have DateTimeKind.Unspecified. Unreadable text gives
        // null rather than throwing.
        if (DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var exact))
            return exact;

        if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var general))
            return general;

        return null;
    }

    // ---- Encoding Detection ----

    /// <summary>
    /// Auto-detect XER file encoding. P6 exports can be Windows-1252 (Western),
    /// Windows-1256 (Arabic), or UTF-8. Detection order:
    /// 1. BOM check (definitive)
    /// 2. UTF-8 validity check
    /// 3. Heuristic: look for high-bit bytes in 0xC0-0xDB range (Cyrillic/Arabic)
    /// 4. Fallback: Windows-1252
    /// </summary>
    internal static Encoding DetectEncoding(string filePath)
    {
        // In a file shorter than four bytes, the unread positions stay zero, which matches no BOM.
        var headerBytes = new byte[4];
        using (var fs = File.OpenRead(filePath))
        {
            fs.Read(headerBytes, 0, 4);
        }

        // Check BOM
        if (headerBytes[0] == 0xFF && headerBytes[1] == 0xFE) return Encoding.Unicode;    // UTF-16 LE
        if (headerBytes[0] == 0xFE && headerBytes[1] == 0xFF) return Encoding.BigEndianUnicode; // UTF-16 BE
        if (headerBytes[0] == 0xEF && headerBytes[1] == 0xBB && headerBytes[2] == 0xBF) return Encoding.UTF8;

        // Register code page encodings (safe to call multiple times)
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Read a sample of the file to analyze byte patterns
        try
        {
            // The sample is at most 8192 bytes, bounded by the file length, so small files do not
            // allocate the full buffer.
            var sampleBytes = new byte[Math.Min(8192, new FileInfo(filePath).Length)];
            using (var fs = File.OpenRead(filePath))
            {
                // Sample from the first non-ASCII byte: an ASCII lead (header, early tables) reads alike in UTF-8, 1252 and 1256
                int b;
                // Skips the leading ASCII run. b ends as the first byte above 0x7F, or as -1 at
                // end of file.
                while ((b = fs.ReadByte()) >= 0 && b <= 0x7F) { }
                // Steps back one byte so the sample starts at the first non-ASCII byte. An
                // all-ASCII file is sampled from the start instead, and it then passes as UTF-8.
                fs.Position = b < 0 ? 0 : fs.Position - 1;
                // Read can return fewer bytes than requested near the end of the file. The array
                // is shrunk to the count actually read, so the checks below never see padding
                // zeros.
                Array.Resize(ref sampleBytes, fs.Read(sampleBytes, 0, sampleBytes.Length));
            }

            // Check if valid UTF-8 (P6 might export as UTF-8)
            if (IsValidUtf8(sampleBytes))
                return new UTF8Encoding(false); // no BOM

            // Check for Arabic characters in Windows-1256 encoding
            // In 1256, Arabic letters are in range 0xC0-0xFF
            int arabicHits = 0;
            for (int i = 0; i < sampleBytes.Length; i++)
            {
                // Counts bytes in 0xC0–0xDB. Windows-1256 is chosen only when they make up more
                // than 2% of the sample: a full 8192-byte sample needs more than 163.84 hits, so
                // at least 164. Any other non-UTF-8 sample ends as Windows-1252.
                if (sampleBytes[i] >= 0xC0 && sampleBytes[i] <= 0xDB) arabicHits++;
            }

            // If significant bytes in Arabic range, use 1256
            if (arabicHits > sampleBytes.Length * 0.02)
                return Encoding.GetEncoding(1256); // Arabic

            // Default: Western European
            return Encoding.GetEncoding(1252);
        }
        catch
        {
            // Any I/O or encoding lookup failure during sampling lands here.
            return Encoding.UTF8; // last resort
        }
    }

    /// <summary>Check if byte sequence is valid UTF-8 with multi-byte sequences</summary>
    private static bool IsValidUtf8(byte[] data)
    {
        int i = 0;
        while (i < data.Length)
        {
            if (data[i] <= 0x7F) { i++; continue; } // ASCII

            int extraBytes;
            // Lead-byte patterns: 110xxxxx starts a 2-byte character, 1110xxxx a 3-byte one and
            // 11110xxx a 4-byte one. A stray continuation byte (10xxxxxx) or a byte of 0xF8 or
            // above fails the whole sample.
            if ((data[i] & 0xE0) == 0xC0) extraBytes = 1;
            else if ((data[i] & 0xF0) == 0xE0) extraBytes = 2;
            else if ((data[i] & 0xF8) == 0xF0) extraBytes = 3;
            else return false; // invalid start byte

            // A multi-byte sequence cut off by the end of the sample counts as valid, because the
            // sample can end in the middle of a character. The test is >= because the last
            // continuation byte is at i + extraBytes. For example, with 10 bytes and a 3-byte lead
            // at i = 8, the check would need data[10].
            if (i + extraBytes >= data.Length) return true; // truncated, but probably OK

            for (int j = 1; j <= extraBytes; j++)
            {
                if ((data[i + j] & 0xC0) != 0x80) return false; // invalid continuation
            }
            i += extraBytes + 1;
        }
        return true;
    }
}
