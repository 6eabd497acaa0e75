using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Root container for parsed XER file data. Contains all parsed tables
    /// with strongly-typed collections for known tables plus a raw dictionary
    /// for unknown/extended fields.
    /// </summary>
    public class XerFile
    {
        #region File Metadata

        /// <summary>Full path to the XER file on disk.</summary>
        public string FilePath { get; set; } = string.Empty;

        /// <summary>Just the filename without path.</summary>
        public string FileName
        {
            // For results of ParseContent this is the virtual name rather than a temp file name.
            get { return Path.GetFileName(FilePath); }
        }

        /// <summary>File size in bytes.</summary>
        public long FileSizeBytes { get; set; }

        /// <summary>File size formatted for display (e.g., "4.2 MB").</summary>
        public string FileSizeFriendly
        {
            get
            {
                // Sizes are 1024-based: 1536 bytes shows "1.5 KB" and 5242880 shows "5.0 MB". F1
                // formatting uses the current culture's decimal separator.
                if (FileSizeBytes < 1024) return FileSizeBytes + " B";
                if (FileSizeBytes < 1048576) return (FileSizeBytes / 1024.0).ToString("F1") + " KB";
                return (FileSizeBytes / 1048576.0).ToString("F1") + " MB";
            }
        }

        /// <summary>When this XER was parsed by the tool.</summary>
        public DateTime ParsedAt { get; set; } = DateTime.Now;

        /// <summary>Time it took to parse the file.</summary>
        public TimeSpan ParseDuration { get; set; }

        /// <summary>Encoding detected or used to read the file (e.g., "utf-8", "cp1252").</summary>
        public string DetectedEncodingName { get; set; } = "utf-8";

        /// <summary>Export version string from ERMHDR record (e.g., "23.1.0").</summary>
        public string ExportVersion { get; set; } = string.Empty;

        /// <summary>Date the XER was exported from Primavera P6.</summary>
        public DateTime? ExportDate { get; set; }

        /// <summary>Username who exported the XER from P6.</summary>
        public string ExportUser { get; set; } = string.Empty;

        /// <summary>Database the XER was exported from, as named in the ERMHDR record (e.g., "dbxDatabaseNoName").</summary>
        public string DatabaseVersion { get; set; } = string.Empty;

        /// <summary>Currency name for cost fields.</summary>
        public string CurrencyName { get; set; } = string.Empty;

        /// <summary>Total number of tables found in the file.</summary>
        public int TotalTableCount => RawTables.Count;

        /// <summary>Total number of data rows across all tables.</summary>
        public int TotalRowCount => RawTables.Values.Sum(t => t.Rows.Count);

        #endregion

        #region Parsed Data Collections

        /// <summary>All projects in the XER file.</summary>
        public List<XerProject> Projects { get; set; } = new List<XerProject>();

        /// <summary>All activities (tasks) across all projects.</summary>
        public List<XerActivity> Activities { get; set; } = new List<XerActivity>();

        /// <summary>All relationships (predecessor/successor links).</summary>
        public List<XerRelationship> Relationships { get; set; } = new List<XerRelationship>();

        /// <summary>All calendars defined in the file.</summary>
        public List<XerCalendar> Calendars { get; set; } = new List<XerCalendar>();

        /// <summary>All WBS (Work Breakdown Structure) nodes.</summary>
        public List<XerWbs> WbsNodes { get; set; } = new List<XerWbs>();

        /// <summary>All resources (labor, equipment, materials).</summary>
        public List<XerResource> Resources { get; set; } = new List<XerResource>();

        /// <summary>All resource assignments linking resources to activities.</summary>
        public List<XerResourceAssignment> ResourceAssignments { get; set; } = new List<XerResourceAssignment>();

        /// <summary>Activity code types (e.g., Responsible Contractor, Work Type).</summary>
        public List<XerActivityCode> ActivityCodes { get; set; } = new List<XerActivityCode>();

        /// <summary>Individual activity code values.</summary>
        public List<XerActivityCodeValue> ActivityCodeValues { get; set; } = new List<XerActivityCodeValue>();

        /// <summary>Activity-to-code-value assignments.</summary>
        public List<XerActivityCodeAssignment> ActivityCodeAssignments { get; set; } = new List<XerActivityCodeAssignment>();

        /// <summary>User-defined field type definitions.</summary>
        public List<XerUdfType> UdfTypes { get; set; } = new List<XerUdfType>();

        /// <summary>User-defined field values assigned to activities.</summary>
        public List<XerUdfValue> UdfValues { get; set; } = new List<XerUdfValue>();

        /// <summary>Project category (PROJPCAT) or POBS rows.</summary>
        public List<XerPobs> PobsEntries { get; set; } = new List<XerPobs>();

        /// <summary>Risk type definitions for qualitative and quantitative risk.</summary>
        public List<XerRiskType> RiskTypes { get; set; } = new List<XerRiskType>();

        /// <summary>Individual risk items (qualitative and quantitative).</summary>
        public List<XerRisk> Risks { get; set; } = new List<XerRisk>();

        #endregion

        #region Raw Tables (for analysis by any table)

        /// <summary>
        /// Dictionary of ALL parsed tables keyed by table name.
        /// Includes known tables (also parsed into typed collections above)
        /// and any unknown/unrecognized tables.
        /// Enables analyzers to access any XER data without needing
        /// additional strongly-typed parsing for every table.
        /// </summary>
        public Dictionary<string, XerRawTable> RawTables { get; set; } = new Dictionary<string, XerRawTable>();

        #endregion

        #region Computed Helpers

        /// <summary>
        /// Default hours per day fallback if calendar data is missing.
        /// Should be resolved during XER parsing.
        /// </summary>
        public double DefaultHoursPerDay { get; set; } = 8.0;

        /// <summary>
        /// Null means the cache is not built yet. It is keyed by calendar ID and holds only
        /// positive hours per day.
        /// </summary>
        private Dictionary<int, double> _calendarHoursCache;

        /// <summary>
        /// Gets hours per day for a given calendar ID.
        /// </summary>
        public double GetHoursPerDay(int? calendarId, int? projectId = null)
        {
            // The cache is built once, on first use, from the Calendars list as it stands then.
            // Later changes to Calendars are not seen until InvalidateCalendarCache is called.
            if (_calendarHoursCache == null)
            {
                _calendarHoursCache = BuildCalendarHoursCache();
            }

            // Fallback order is the given calendar, then the given project's default calendar,
            // then the first project's default calendar, then DefaultHoursPerDay. A calendar ID
            // that is unknown, or has no usable hours, falls through the same way as a missing
            // one.
            if (calendarId.HasValue && _calendarHoursCache.TryGetValue(calendarId.Value, out double hp))
            {
                return hp;
            }
            
            // If activity has no calendar, try the project's default calendar
            if (projectId.HasValue)
            {
                XerProject proj = Projects.FirstOrDefault(p => p.ProjectId == projectId.Value);
                if (proj?.DefaultCalendarId != null && 
                    _calendarHoursCache.TryGetValue(proj.DefaultCalendarId.Value, out double projHp))
                {
                    return projHp;
                }
            }
            
            // Hard fallback: first project's default calendar, or 8.0
            XerProject anyProj = Projects.FirstOrDefault();
            // This step applies even when projectId names a different project.
            if (anyProj?.DefaultCalendarId != null && 
                _calendarHoursCache.TryGetValue(anyProj.DefaultCalendarId.Value, out double anyHp))
            {
                return anyHp;
            }
            
            // This is the only result here not backed by a calendar. It is whatever the caller
            // set, which can include zero.
            return DefaultHoursPerDay;
        }

        /// <summary>
        /// Hours per day of the first project's default calendar.
        /// </summary>
        public double ProjectHoursPerDay
        {
            get
            {
                // Get the first project's default calendar hours
                XerProject project = Projects.FirstOrDefault();
                if (project == null)
                {
                    // A file with no PROJECT rows uses DefaultHoursPerDay directly.
                    return DefaultHoursPerDay;
                }
                
                // Goes through GetHoursPerDay, so an unusable default calendar on the first
                // project ends at DefaultHoursPerDay through the same chain.
                return GetHoursPerDay(project.DefaultCalendarId, project.ProjectId);
            }
        }

        private Dictionary<int, double> BuildCalendarHoursCache()
        {
            var cache = new Dictionary<int, double>();
            foreach (XerCalendar cal in Calendars)
            {
                // HoursPerDay wins whenever it is present, even when it is zero. Otherwise weekly
                // hours are spread over five days, so 40 h/week gives 8 h/day. Results of zero or
                // less are left out of the cache, so lookups for those calendars fall through to
                // the project default.
                double hp = cal.HoursPerDay ?? (cal.HoursPerWeek.HasValue ? cal.HoursPerWeek.Value / 5.0 : 0);
                if (hp > 0)
                {
                    cache[cal.CalendarId] = hp;
                }
            }
            return cache;
        }

        /// <summary>
        /// Invalidates the calendar cache. Call this if calendars are added/modified after initial build.
        /// </summary>
        public void InvalidateCalendarCache()
        {
            // The next GetHoursPerDay call rebuilds the cache. Activity HoursPerDay and
            // relationship LagDays already computed are not refreshed until ResolveCalendarHours
            // runs again.
            _calendarHoursCache = null;
        }

        /// <summary>
        /// True if the P6 export version is older than 6.7.
        /// Older versions had limited CALENDAR data.
        /// </summary>
        public bool IsLegacyP6Version
        {
            get
            {
                if (string.IsNullOrEmpty(ExportVersion)) return false;
                string[] parts = ExportVersion.Split('.');
                // Only the first two dot-separated parts count. "6.5" and "5.2" are legacy, while
                // "6.10" (minor 10) and "23.1.0" are not. An empty or non-numeric version is
                // treated as current.
                if (parts.Length >= 1 && double.TryParse(parts[0], out double major))
                {
                    if (major < 6) return true;
                    if (major == 6 && parts.Length >= 2 && double.TryParse(parts[1], out double minor))
                        return minor < 7; // 6.7 first had CALENDAR-per-activity
                }
                return false;
            }
        }

        /// <summary>
        /// True if no calendar in the file has hours-per-day or hours-per-week data populated,
        /// including when the file has no calendars at all.
        /// </summary>
        public bool HasNoCalendarHours
        {
            // A calendar with either value present counts as having data, even when that value is
            // zero.
            get { return Calendars.Count == 0 || Calendars.All(c => !c.HoursPerDay.HasValue && !c.HoursPerWeek.HasValue); }
        }

        /// <summary>
        /// Resolves hours-per-day for all activities based on their calendar.
        /// Critical for accurate float/duration calculation in multi-project files.
        /// </summary>
        public void ResolveCalendarHours()
        {
            try
            {
                if (IsLegacyP6Version)
                {
                    Warnings.Add("P6 version " + ExportVersion + " detected (pre-6.7). " +
                        "Calendar-per-activity not supported — using 8.0 h/day for all activities.");
                }
                // Skipped for legacy versions, so a pre-6.7 file gets only the warning above.
                if (HasNoCalendarHours && !IsLegacyP6Version)
                {
                    Warnings.Add("No calendar hours/day data found in XER. " +
                        "All activities default to 8.0 h/day. Float and duration calculations may be approximate.");
                }

                // Cache per-task hours
                foreach (var activity in Activities)
                {
                    // This must run before the lag loop below, which reads these per-activity
                    // values. It overwrites any HoursPerDay set earlier.
                    activity.HoursPerDay = GetHoursPerDay(activity.CalendarId, activity.ProjectId);
                }

                // Build lookup for successor calendar resolution
                var taskCalendarHours = new Dictionary<int, double>();
                foreach (var act in Activities)
                {
                    // When two activities share a TaskId, the first one's hours are kept for lag
                    // conversion.
                    if (!taskCalendarHours.ContainsKey(act.TaskId))
                        taskCalendarHours[act.TaskId] = act.HoursPerDay;
                }
                
                // Fallback chain for successors with no calendar
                double projHours = ProjectHoursPerDay;

                foreach (var rel in Relationships)
                {
                    // rel.TaskId is the successor, so the lag is converted with the successor's
                    // hours. A successor missing from Activities uses the first project's hours
                    // instead.
                    double hp = taskCalendarHours.TryGetValue(rel.TaskId, out var th) ? th : projHours;
                    // Example: 24 lag hours on a 10 h/day calendar gives 2.4 days. The hp > 0 test
                    // covers a DefaultHoursPerDay set to zero or below.
                    rel.LagDays = hp > 0 ? rel.LagHours / hp : rel.LagHours / 8.0;
                }
            }
            catch
            {
                // Worst case: activities without valid hours get 8.0
                foreach (var a in Activities)
                {
                    // Reached only if something above throws. Activities already resolved keep
                    // their value and the rest get 8.0. Relationships keep whatever LagDays they
                    // had at that point.
                    if (a.HoursPerDay <= 0) a.HoursPerDay = 8.0;
                }
            }
        }

        /// <summary>
        /// Any parsing warnings or issues encountered.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();

        #endregion
    }
}
