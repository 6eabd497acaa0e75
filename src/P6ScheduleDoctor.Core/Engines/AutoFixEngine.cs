/*
 * Finds and repairs common defects in a Primavera P6 XER schedule export. Preview works on an
 * already parsed XerFile and returns a report with one action per fix category, giving counts and
 * affected ids, without changing anything. Apply calls Preview for that action list. It then
 * streams the raw file line by line, dropping whole tables or single rows and rewriting fields.
 * The fixed text is written to a new path in the source encoding. Both methods repeat the same
 * selection rules, so the report's counts match what Apply rewrites only while the two copies
 * agree.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using P6ScheduleDoctor.Core.Models;
using P6ScheduleDoctor.Core.Parsers;

namespace P6ScheduleDoctor.Core.Engines;

/// <summary>
/// Holds no state, so a single instance can run any number of previews and repairs.
/// </summary>
public class AutoFixEngine
{
  /// <summary>
  /// Builds the report with WasApplied false on every action. Each enabled category adds one
  /// action. POBS, orphaned risks, unused calendars, SF links and duplicates are skipped when
  /// nothing is found. Open starts and open ends are always added, even with zero items.
  /// </summary>
  public AutoFixReport Preview(XerFile xer, AutoFixOptions? options = null)
  {
    options ??= new AutoFixOptions();
    var report = new AutoFixReport {
      OriginalFilePath = xer.FilePath, OriginalSizeBytes = xer.FileSizeBytes
    };

    var project = xer.Projects.FirstOrDefault();
    // If there is no project, or the first project has no data date, the current clock time is
    // used as the cutoff for future actuals.
    var dataDate = project?.DataDate ?? DateTime.Now;
    var hoursPerDay = xer.ProjectHoursPerDay;

    // Build predecessor/successor sets
    var taskIds = new HashSet<int>(xer.Activities.Select(a => a.TaskId));
    // withPred holds every known activity that appears as the successor side of a link. withSucc,
    // on the next line, holds every known activity that appears as the predecessor side.
    var withPred = new HashSet<int>(xer.Relationships.Where(r => taskIds.Contains(r.TaskId)).Select(r => r.TaskId));
    var withSucc = new HashSet<int>(xer.Relationships.Where(r => taskIds.Contains(r.PredTaskId)).Select(r => r.PredTaskId));

    // Incomplete workable tasks
    var incomplete = xer.Activities.Where(a => a.IsIncomplete && a.IsWorkable).ToList();

    // 1. Negative Lags
    if (options.FixNegativeLags)
    {
      // Unlike the constraint check, this looks at every relationship, including links between
      // completed activities.
      var negLags = xer.Relationships.Where(r => r.HasNegativeLag).ToList();
      report.Actions.Add(new AutoFixAction {
        Category = FixCategory.NegativeLags, Name = "Remove Negative Lags (Leads)",
        Description = "Sets negative lag values to 0 hours. DCMA requires zero leads.",
        Safety = FixSafety.Safe, ItemsFound = negLags.Count, ItemsFixed = negLags.Count,
        WasApplied = false, AffectedIds = negLags.Select(r => $"Rel#{r.TaskPredId}").ToList()
      });
    }

    // 2. Hard Constraints
    if (options.FixHardConstraints)
    {
      // Only incomplete, workable activities are counted, so constraints on finished work stay as
      // they are.
      var hardCsts = incomplete.Where(a => a.HasAnyHardConstraint).ToList();
      report.Actions.Add(new AutoFixAction {
        Category = FixCategory.HardConstraints, Name = "Convert Hard Constraints to ASAP",
        Description = "Removes hard constraints (MEO/MSO/MFNLT/MSNLT) and sets to As Soon As Possible.",
        Safety = FixSafety.Recommended, ItemsFound = hardCsts.Count, ItemsFixed = hardCsts.Count,
        WasApplied = false, AffectedIds = hardCsts.Select(a => a.ActivityId).ToList()
      });
    }

    // 3. Future Actuals
    if (options.FixFutureActuals)
    {
      // A null actual start compares false with the data date, so activities that have not started
      // are never selected.
      var futureAct = xer.Activities.Where(a => a.ActualStartDate > dataDate).ToList();
      report.Actions.Add(new AutoFixAction {
        Category = FixCategory.FutureActuals, Name = "Clear Future Actual Dates",
        Description = $"Clears actual start dates that fall after Data Date ({dataDate:yyyy-MM-dd}).",
        Safety = FixSafety.Recommended, ItemsFound = futureAct.Count, ItemsFixed = futureAct.Count,
        WasApplied = false, AffectedIds = futureAct.Select(a => a.ActivityId).ToList()
      });
    }

    // 4. POBS — count all related rows in one action
    if (options.RemovePobs)
    {
      string[] pobsTables = { "PROJPCAT", "POBS", "PCATTYPE", "PCATVAL" };
      // Adds up row counts from whichever of the four raw tables exist. For example, 40 POBS rows
      // plus 3 PCATTYPE rows gives 43, and the affected ids read "POBS: 40 rows" and "PCATTYPE: 3
      // rows".
      var pobsCount = pobsTables.Where(t => xer.RawTables.ContainsKey(t)).Sum(t => xer.RawTables[t].Rows.Count);
      if (pobsCount > 0)
      {
        report.Actions.Add(new AutoFixAction {
          Category = FixCategory.PobsPollution, Name = "Remove POBS / Global Category Data",
          Description = "Removes POBS, PROJPCAT, PCATTYPE, PCATVAL tables — primary cause of XER bloat.",
          Safety = FixSafety.Safe, ItemsFound = pobsCount, ItemsFixed = pobsCount,
          WasApplied = false,
          AffectedIds = pobsTables.Where(t => xer.RawTables.ContainsKey(t)).Select(t => $"{t}: {xer.RawTables[t].Rows.Count} rows").ToList()
        });
      }
    }

    // 5. Orphaned Risk Types
    if (options.RemoveOrphanedRisks)
    {
      // A risk type counts as orphaned when no risk entry points to its id. Only the first 20
      // names are listed, but ItemsFound holds the full count.
      var usedRiskIds = new HashSet<int>(xer.Risks.Where(r => r.RiskTypeId.HasValue).Select(r => r.RiskTypeId!.Value));
      var orphanedRisks = xer.RiskTypes.Where(rt => !usedRiskIds.Contains(rt.RiskTypeId)).ToList();
      if (orphanedRisks.Count > 0)
      {
        report.Actions.Add(new AutoFixAction {
          Category = FixCategory.OrphanedRisks, Name = "Remove Orphaned Risk Types",
          Description = $"Removes {orphanedRisks.Count} risk types not referenced by any risk entry.",
          Safety = FixSafety.Safe, ItemsFound = orphanedRisks.Count, ItemsFixed = orphanedRisks.Count,
          WasApplied = false, AffectedIds = orphanedRisks.Take(20).Select(r => r.RiskTypeName).ToList()
        });
      }
    }

    // 6. Unused Calendars
    if (options.RemoveUnusedCalendars)
    {
      // A calendar counts as used if an activity, a project default or a resource points to it, or
      // if it is the base of any other calendar. The base of an unused calendar therefore also
      // survives.
      var usedCalIds = new HashSet<int>(xer.Activities.Where(a => a.CalendarId.HasValue).Select(a => a.CalendarId!.Value));
      foreach (var p in xer.Projects)
        if (p.DefaultCalendarId.HasValue) usedCalIds.Add(p.DefaultCalendarId.Value);
      // Resource calendars and the base calendars of others are in use too
      usedCalIds.UnionWith(xer.Resources.Where(r => r.CalendarId.HasValue).Select(r => r.CalendarId!.Value));
      usedCalIds.UnionWith(xer.Calendars.Where(c => c.BaseCalendarId.HasValue).Select(c => c.BaseCalendarId!.Value));
      var unusedCals = xer.Calendars.Where(c => !usedCalIds.Contains(c.CalendarId)).ToList();
      if (unusedCals.Count > 0)
      {
        report.Actions.Add(new AutoFixAction {
          Category = FixCategory.UnusedCalendars, Name = "Remove Unused Calendars",
          Description = $"Removes {unusedCals.Count} calendars not assigned to any activity or project.",
          Safety = FixSafety.Safe, ItemsFound = unusedCals.Count, ItemsFixed = unusedCals.Count,
          WasApplied = false, AffectedIds = unusedCals.Select(c => c.CalendarName).ToList()
        });
      }
    }

    // 7. Missing Predecessors
    {
      // Milestones are excluded. ItemsFixed stays 0 because no link is ever created. The option
      // only moves the safety level from ManualOnly to Review.
      var missingPred = incomplete.Where(a => !withPred.Contains(a.TaskId) && !a.IsMilestone).ToList();
      report.Actions.Add(new AutoFixAction {
        Category = FixCategory.OpenStarts, Name = "Missing Predecessors (Open Starts)",
        Description = "Activities without predecessors — flagged for manual review.",
        Safety = options.FixOpenStarts ? FixSafety.Review : FixSafety.ManualOnly,
        ItemsFound = missingPred.Count, ItemsFixed = 0, WasApplied = false,
        AffectedIds = missingPred.Select(a => a.ActivityId).ToList()
      });
    }

    // 8. Missing Successors
    {
      // Mirrors the open-start check, using withSucc for activities that never appear as a
      // predecessor.
      var missingSucc = incomplete.Where(a => !withSucc.Contains(a.TaskId) && !a.IsMilestone).ToList();
      report.Actions.Add(new AutoFixAction {
        Category = FixCategory.OpenEnds, Name = "Missing Successors (Open Ends)",
        Description = "Activities without successors — flagged for manual review.",
        Safety = options.FixOpenEnds ? FixSafety.Review : FixSafety.ManualOnly,
        ItemsFound = missingSucc.Count, ItemsFixed = 0, WasApplied = false,
        AffectedIds = missingSucc.Select(a => a.ActivityId).ToList()
      });
    }

    // 9. Start-to-Finish Relationships (ManualOnly)
    {
      // Listed whenever any exist, with no option to control it. Apply never changes these links.
      var sfRels = xer.Relationships.Where(r => r.IsStartToFinish).ToList();
      if (sfRels.Count > 0)
      {
        report.Actions.Add(new AutoFixAction {
          Category = FixCategory.SfRelationships, Name = "Start-to-Finish Relationships",
          Description = "SF relationships are rarely valid — flagged for manual conversion to FS.",
          Safety = FixSafety.ManualOnly, ItemsFound = sfRels.Count, ItemsFixed = 0,
          WasApplied = false, AffectedIds = sfRels.Select(r => $"Rel#{r.TaskPredId}").ToList()
        });
      }
    }

    // 10. Duplicate Relationships
    if (options.RemoveDuplicateRelationships)
    {
      // The key is predecessor id, successor id and type. HashSet.Add returns false on a repeat,
      // so the first occurrence is kept and each later copy is marked. For example, three 10→20 FS
      // links give two dupes.
      var seen = new HashSet<string>();
      var dupes = new List<XerRelationship>();
      foreach (var r in xer.Relationships)
      {
        var key = $"{r.PredTaskId}|{r.TaskId}|{r.RelationType}";
        if (!seen.Add(key)) dupes.Add(r);
      }
      if (dupes.Count > 0)
      {
        report.Actions.Add(new AutoFixAction {
          Category = FixCategory.DuplicateRelationships, Name = "Remove Duplicate Relationships",
          Description = $"Removes {dupes.Count} duplicate Pred→Succ→Type relationships (keeps first occurrence).",
          Safety = FixSafety.Safe, ItemsFound = dupes.Count, ItemsFixed = dupes.Count,
          WasApplied = false, AffectedIds = dupes.Take(20).Select(r => $"Rel#{r.TaskPredId}").ToList()
        });
      }
    }

    // Affected id lists come from the in-memory model, so they describe what Apply will target
    // only if Apply is given the same parsed file.
    return report;
  }

  /// <summary>
  /// parsedXer, when supplied, must describe the file at inputPath. Its ids are matched against the
  /// raw text lines, not re-derived from them.
  /// </summary>
  public AutoFixReport Apply(
    string inputPath,
    string outputPath,
    AutoFixOptions? options = null,
    XerFile? parsedXer = null)
  {
    // Times the whole repair, including the backup, hashing, parsing and post-fix analysis.
    var sw = Stopwatch.StartNew();
    options ??= new AutoFixOptions();

    // Create backup + compute input hash
    if (options.CreateBackup)
    {
      // An existing .backup file is never overwritten, so the first backup taken is the one kept.
      var backupPath = inputPath + ".backup";
      if (!File.Exists(backupPath))
        File.Copy(inputPath, backupPath, overwrite: false);
    }
    // The hash is taken from the input before anything is written and goes into the report and log
    // as a lowercase hex string without dashes.
    string inputHash;
    using (var sha = SHA256.Create())
    using (var hashStream = File.OpenRead(inputPath))
      inputHash = BitConverter.ToString(sha.ComputeHash(hashStream)).Replace("-", "").ToLowerInvariant();

    // Detect source encoding for round-trip preservation
    var encoding = XerParser.DetectEncoding(inputPath);

    // Use pre-parsed XER or parse now (avoids double-parse when caller provides it)
    parsedXer ??= new XerParser().Parse(inputPath);
    // Preview supplies the action list and counts that are later marked applied. The file path it
    // sets is then replaced with the actual input path.
    var report = Preview(parsedXer, options);
    report.OriginalFilePath = inputPath;
    report.RepairedFilePath = outputPath;
    report.OriginalFileHash = inputHash;

    // The same fallback as in Preview, so both pick the same future-actual activities when the
    // data date is missing.
    var project = parsedXer.Projects.FirstOrDefault();
    var dataDate = project?.DataDate ?? DateTime.Now;

    // Whole tables dropped when the option is on. The lookup ignores case, so a header such as
    // "pobs" also matches.
    var tablesToRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    if (options.RemovePobs)
    {
      tablesToRemove.Add("PROJPCAT");
      tablesToRemove.Add("POBS");
      tablesToRemove.Add("PCATTYPE");
      tablesToRemove.Add("PCATVAL");
    }

    // Orphaned risk types tracking for post-parse line filter
    var tableToRemoveRecordIds = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
    // Paired with the id sets above: for each table that has rows to drop, this gives the
    // primary-key column used to read each row's id.
    var tableToPkField = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // table -> PK field name
    if (options.RemoveOrphanedRisks)
    {
      // Ids are stored as strings because they are compared against raw, trimmed field text from
      // %R lines.
      var usedRiskIds = new HashSet<int>(parsedXer.Risks.Where(r => r.RiskTypeId.HasValue).Select(r => r.RiskTypeId!.Value));
      var orphanedRiskIds = parsedXer.RiskTypes.Where(rt => !usedRiskIds.Contains(rt.RiskTypeId))
        .Select(rt => rt.RiskTypeId.ToString())
        .ToHashSet();
      if (orphanedRiskIds.Count > 0)
      {
        tableToRemoveRecordIds["RISKTYPE"] = orphanedRiskIds;
        tableToPkField["RISKTYPE"] = "risk_type_id";
      }
    }

    if (options.RemoveUnusedCalendars)
    {
      var usedCalIds = new HashSet<int>(parsedXer.Activities.Where(a => a.CalendarId.HasValue).Select(a => a.CalendarId!.Value));
      foreach (var p in parsedXer.Projects)
        if (p.DefaultCalendarId.HasValue) usedCalIds.Add(p.DefaultCalendarId.Value);
      // Resource calendars and the base calendars of others are in use too
      usedCalIds.UnionWith(parsedXer.Resources.Where(r => r.CalendarId.HasValue).Select(r => r.CalendarId!.Value));
      usedCalIds.UnionWith(parsedXer.Calendars.Where(c => c.BaseCalendarId.HasValue).Select(c => c.BaseCalendarId!.Value));
      // Same usage rules as in Preview. The matching CALENDAR rows are dropped by clndr_id.
      var unusedCalIds = parsedXer.Calendars.Where(c => !usedCalIds.Contains(c.CalendarId))
        .Select(c => c.CalendarId.ToString())
        .ToHashSet();
      if (unusedCalIds.Count > 0)
      {
        tableToRemoveRecordIds["CALENDAR"] = unusedCalIds;
        tableToPkField["CALENDAR"] = "clndr_id";
      }
    }

    // Task-level tracking
    var negLagPredIds = options.FixNegativeLags
      ? new HashSet<string>(parsedXer.Relationships.Where(r => r.HasNegativeLag).Select(r => r.TaskPredId.ToString()))
      : new HashSet<string>();
    // Task ids, as strings, of incomplete workable activities with any hard constraint. The row
    // pass below clears only the four codes IsHardConstraint accepts.
    var hardCstTaskIds = options.FixHardConstraints
      ? new HashSet<string>(parsedXer.Activities.Where(a => a.IsIncomplete && a.IsWorkable && a.HasAnyHardConstraint).Select(a => a.TaskId.ToString()))
      : new HashSet<string>();
    // An empty set when the option is off, so the Contains checks in the row pass never match.
    var futActTaskIds = options.FixFutureActuals
      ? new HashSet<string>(parsedXer.Activities.Where(a => a.ActualStartDate > dataDate).Select(a => a.TaskId.ToString()))
      : new HashSet<string>();
    // Identified by each duplicate's task_pred_id, so the row pass can drop exactly the later
    // copies and keep the first.
    var dupRelIds = new HashSet<string>();
    if (options.RemoveDuplicateRelationships)
    {
      var seen = new HashSet<string>();
      foreach (var r in parsedXer.Relationships)
      {
        var key = $"{r.PredTaskId}|{r.TaskId}|{r.RelationType}";
        if (!seen.Add(key)) dupRelIds.Add(r.TaskPredId.ToString());
      }
    }

    // Line-based filtering to skip POBS, orphaned risks, unused calendars
    var sb = new StringBuilder();
    // Per-table parsing state. It is reset at each %T header, so indices from one table never
    // apply to the next.
    string? currentTable = null;
    List<string>? currentFields = null;
    var skipCurrent = false;
    var recordIdIndex = -1;
    HashSet<string>? currentRemoveIds = null;
    // Specific field indices for per-record fixes
    int taskIdIdx = -1, taskPredIdIdx = -1, lagIdx = -1;
    // Each index stays -1 when the column is absent. Every use checks it is at least 0 and within
    // the row before reading or writing.
    int cstrTypeIdx = -1, cstrDateIdx = -1, cstr2TypeIdx = -1, cstr2DateIdx = -1;
    int actStartIdx = -1, actEndIdx = -1, statusIdx = -1;

    using var reader = new StreamReader(inputPath, encoding);
    string? line;
    // Reads the input again as raw text in its detected encoding, rather than using the parsed
    // model, so that untouched rows are copied as they were.
    while ((line = reader.ReadLine()) != null)
    {
      if (line.StartsWith("%T\t"))
      {
        // A %T line starts a new table. When that table is being removed, its header and every
        // line up to the next %T are left out.
        currentTable = line[3..].Trim();
        currentFields = null;
        skipCurrent = tablesToRemove.Contains(currentTable);
        recordIdIndex = -1;
        currentRemoveIds = null;
        taskIdIdx = taskPredIdIdx = lagIdx = -1;
        cstrTypeIdx = cstrDateIdx = cstr2TypeIdx = cstr2DateIdx = -1;
        actStartIdx = actEndIdx = statusIdx = -1;
        if (!skipCurrent)
        {
          tableToRemoveRecordIds.TryGetValue(currentTable, out currentRemoveIds);
          sb.AppendLine(line);
        }
        continue;
      }
      if (line.StartsWith("%F\t"))
      {
        if (!skipCurrent)
        {
          // Field names are trimmed so that column lookups are not thrown off by stray spaces.
          currentFields = line[3..].Split('\t').Select(f => f.Trim()).ToList();
          if (currentTable == "TASKPRED") {
            taskPredIdIdx = FindFieldIndex(currentFields, "task_pred_id");
            lagIdx = FindFieldIndex(currentFields, "lag_hr_cnt");
          }
          if (currentTable == "TASK") {
            taskIdIdx = FindFieldIndex(currentFields, "task_id");
            cstrTypeIdx = FindFieldIndex(currentFields, "cstr_type");
            cstrDateIdx = FindFieldIndex(currentFields, "cstr_date");
            cstr2TypeIdx = FindFieldIndex(currentFields, "cstr_type2");
            cstr2DateIdx = FindFieldIndex(currentFields, "cstr_date2");
            actStartIdx = FindFieldIndex(currentFields, "act_start_date");
            actEndIdx = FindFieldIndex(currentFields, "act_end_date");
            statusIdx = FindFieldIndex(currentFields, "status_code");
          }
          // recordIdIndex is set only for tables with ids to drop. If the key column is missing it
          // stays -1 and no rows are removed.
          if (currentRemoveIds != null && currentTable != null &&
              tableToPkField.TryGetValue(currentTable, out var pkField))
            recordIdIndex = FindFieldIndex(currentFields, pkField);
          sb.AppendLine(line);
        }
        continue;
      }
      if (line.StartsWith("%R\t"))
      {
        if (!skipCurrent)
        {
          // Values are split but not trimmed, so fields that are not changed keep their exact text
          // when a row is rebuilt.
          var vals = line[3..].Split('\t');
          var fix = false;

          // Skip orphaned risk type / unused calendar records
          if (currentRemoveIds != null && recordIdIndex >= 0)
          {
            // A row too short to have the key column gets an empty id.
            var id = recordIdIndex < vals.Length ? vals[recordIdIndex].Trim() : "";
            if (currentRemoveIds.Contains(id))
            {
              continue;
            }
          }

          if (currentTable == "TASKPRED")
          {
            // The duplicate check runs before the lag fix, so a removed copy never produces a lag
            // change entry.
            var predId = taskPredIdIdx >= 0 && taskPredIdIdx < vals.Length ? vals[taskPredIdIdx].Trim() : "";
            if (options.RemoveDuplicateRelationships && dupRelIds.Contains(predId))
            {
              if (options.IncludeDetailedChangelog)
                report.Details.Add(new FixDetail { Category = FixCategory.DuplicateRelationships, Table = "TASKPRED", RecordId = predId, Field = "task_pred_id", OldValue = predId, NewValue = "(removed)", Description = "Duplicate relationship removed" });
              continue;
            }
            if (options.FixNegativeLags && negLagPredIds.Contains(predId) && lagIdx >= 0 && lagIdx < vals.Length)
            {
              var oldLag = vals[lagIdx].Trim();
              // The lag is parsed with invariant culture and changed only if it really is
              // negative. For example, "-16" becomes "0" and is logged as "Negative lag (-16h) set
              // to 0".
              if (double.TryParse(oldLag, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var lagVal) && lagVal < 0)
              {
                if (options.IncludeDetailedChangelog)
                  report.Details.Add(new FixDetail { Category = FixCategory.NegativeLags, Table = "TASKPRED", RecordId = predId, Field = "lag_hr_cnt", OldValue = oldLag, NewValue = "0", Description = $"Negative lag ({lagVal}h) set to 0" });
                vals[lagIdx] = "0"; fix = true;
              }
            }
          }

          if (currentTable == "TASK")
          {
            // TASK rows are matched on task_id, since the id sets above hold TaskId values and not
            // activity codes.
            var taskId = taskIdIdx >= 0 && taskIdIdx < vals.Length ? vals[taskIdIdx].Trim() : "";
            if (options.FixHardConstraints && hardCstTaskIds.Contains(taskId))
            {
              if (cstrTypeIdx >= 0 && cstrTypeIdx < vals.Length)
              {
                var oldCstr = vals[cstrTypeIdx].Trim();
                if (IsHardConstraint(oldCstr))
                {
                  if (options.IncludeDetailedChangelog)
                    report.Details.Add(new FixDetail { Category = FixCategory.HardConstraints, Table = "TASK", RecordId = taskId, Field = "cstr_type", OldValue = oldCstr, NewValue = "", Description = $"Hard constraint {oldCstr} removed" });
                  // Clears both the primary constraint type and its date. A code IsHardConstraint
                  // does not accept is left as it is, even for a selected task.
                  vals[cstrTypeIdx] = ""; if (cstrDateIdx >= 0 && cstrDateIdx < vals.Length) vals[cstrDateIdx] = ""; fix = true;
                }
              }
              // The secondary constraint pair is cleared the same way, but it adds no changelog
              // entry.
              if (cstr2TypeIdx >= 0 && cstr2TypeIdx < vals.Length && IsHardConstraint(vals[cstr2TypeIdx].Trim()))
              {
                vals[cstr2TypeIdx] = ""; if (cstr2DateIdx >= 0 && cstr2DateIdx < vals.Length) vals[cstr2DateIdx] = ""; fix = true;
              }
            }
            // Only rows that still have an actual start text are changed, so a row already blank
            // is not reset.
            if (options.FixFutureActuals && futActTaskIds.Contains(taskId) && actStartIdx >= 0 && actStartIdx < vals.Length)
            {
              var actDate = vals[actStartIdx].Trim();
              if (!string.IsNullOrEmpty(actDate))
              {
                if (options.IncludeDetailedChangelog)
                  report.Details.Add(new FixDetail { Category = FixCategory.FutureActuals, Table = "TASK", RecordId = taskId, Field = "act_start_date", OldValue = actDate, NewValue = "", Description = $"Future actual start {actDate} cleared" });
                // Clearing the start also clears the actual finish and sets the status to
                // TK_NotStart, so the row does not read as started or finished.
                vals[actStartIdx] = ""; if (actEndIdx >= 0 && actEndIdx < vals.Length) vals[actEndIdx] = "";
                if (statusIdx >= 0 && statusIdx < vals.Length) vals[statusIdx] = "TK_NotStart"; fix = true;
              }
            }
          }
          // A row is rebuilt from its values only when a field changed. Otherwise the original
          // line is written unchanged.
          if (fix) sb.AppendLine("%R\t" + string.Join("\t", vals));
          else sb.AppendLine(line);
        }
        continue;
      }
      // Lines that are not %T, %F or %R are copied through unless they fall inside a removed
      // table.
      if (!skipCurrent) sb.AppendLine(line);
    }

    // All output is held in memory and written in one call, using the encoding detected from the
    // source.
    File.WriteAllText(outputPath, sb.ToString(), encoding);
    report.RepairedSizeBytes = new FileInfo(outputPath).Length;
    // Replaces the size Preview took from the parsed model with the size of the file on disk.
    report.OriginalSizeBytes = new FileInfo(inputPath).Length;

    // Mark actions that were applied
    foreach (var action in report.Actions)
    {
      // Safe and recommended fixes are applied in the line-by-line pass above
      if (action.Safety is FixSafety.Safe or FixSafety.Recommended)
        action.WasApplied = action.ItemsFound > 0;
    }

    // Post-fix health score comparison
    if (options.RunPostFixAnalysis && File.Exists(outputPath))
    {
      // Parses the repaired file and scores both versions with the health and DCMA engines, so the
      // report can show before and after figures.
      try
      {
        var repairedXer = new XerParser().Parse(outputPath);
        var postHealth = new HealthScoreEngine().Analyze(repairedXer);
        var postDcma = new DcmaEngine().Analyze(repairedXer);
        var preHealth = new HealthScoreEngine().Analyze(parsedXer);
        var preDcma = new DcmaEngine().Analyze(parsedXer);
        report.PreFixHealthScore = preHealth.OverallScore;
        report.PostFixHealthScore = postHealth.OverallScore;
        report.PreFixDcmaPassed = preDcma.PassedCount;
        report.PostFixDcmaPassed = postDcma.PassedCount;
      }
      catch (Exception ex)
      {
        // A failure here only logs a warning. The repaired file and the rest of the report are
        // still returned.
        AppLogger.Warn("Post-fix analysis failed (non-fatal): " + ex.Message);
      }
    }

    sw.Stop();
    report.Duration = sw.Elapsed;
    AppLogger.FileOp("Repaired", outputPath, report.RepairedSizeBytes);
    AppLogger.Perf($"AutoFix {report.TotalFixesApplied} fixes", sw.Elapsed);
    // The hash is logged only when one was stored, after the timing and file-operation entries.
    if (!string.IsNullOrEmpty(report.OriginalFileHash))
      AppLogger.Info($"Original SHA256: {report.OriginalFileHash}");
    return report;
  }

  /// <summary>
  /// A linear search that ignores case and returns the first column whose name matches, or -1 when
  /// there is none.
  /// </summary>
  private static int FindFieldIndex(List<string> fields, string name)
  {
    for (int i = 0; i < fields.Count; i++)
      if (fields[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return i;
    return -1;
  }

  /// <summary>
  /// The match is exact and case-sensitive, so callers trim the value first. Only these four codes
  /// count as hard here.
  /// </summary>
  private static bool IsHardConstraint(string cstrType) =>
    cstrType is "CS_MEO" or "CS_MSO" or "CS_MFNLT" or "CS_MSNLT";
}
