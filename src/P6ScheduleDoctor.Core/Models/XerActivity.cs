using System;

namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Maps to the TASK table in XER files.
    /// Represents an activity (task) in the schedule.
    /// </summary>
    public class XerActivity
    {
        #region Identity

        /// <summary>
        /// TaskId, ProjectId and WbsId are numeric keys. ActivityId is the user-facing code.
        /// TrendEngine scopes activities by ProjectId.
        /// </summary>
        public int TaskId { get; set; }
        public int ProjectId { get; set; }
        public int WbsId { get; set; }

        /// <summary>Activity ID / code (e.g., "A1000", "MILE-01").</summary>
        public string ActivityId { get; set; } = string.Empty;

        /// <summary>Activity name/description.</summary>
        public string ActivityName { get; set; } = string.Empty;

        /// <summary>Activity type: TT_Task, TT_Mile, TT_LOE, TT_WBS, TT_Rsrc.</summary>
        public string ActivityType { get; set; } = string.Empty;

        #endregion

        #region Status

        /// <summary>Status: TK_NotStart, TK_Active, TK_Complete.</summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>Percent complete type: UOM_Pct, UOM_Dur, UOM_Cost.</summary>
        public string PercentCompleteType { get; set; } = string.Empty;

        /// <summary>Actual percent complete (0-100).</summary>
        public double PercentComplete { get; set; }

        #endregion

        #region Dates

        /// <summary>Early start date (forward pass result).</summary>
        public DateTime? EarlyStartDate { get; set; }

        /// <summary>Early finish date (forward pass result).</summary>
        public DateTime? EarlyFinishDate { get; set; }

        /// <summary>Late start date (backward pass result).</summary>
        public DateTime? LateStartDate { get; set; }

        /// <summary>Late finish date (backward pass result).</summary>
        public DateTime? LateFinishDate { get; set; }

        /// <summary>Actual start date.</summary>
        public DateTime? ActualStartDate { get; set; }

        /// <summary>Actual finish date.</summary>
        public DateTime? ActualFinishDate { get; set; }

        /// <summary>Baseline start date (from target schedule).</summary>
        public DateTime? BaselineStartDate { get; set; }

        /// <summary>Baseline finish date (from target schedule).</summary>
        public DateTime? BaselineFinishDate { get; set; }

        /// <summary>Target start date (from target schedule).</summary>
        public DateTime? TargetStartDate { get; set; }

        /// <summary>Target finish date (from target schedule).</summary>
        public DateTime? TargetFinishDate { get; set; }

        /// <summary>Suspend date (for suspended activities).</summary>
        public DateTime? SuspendDate { get; set; }

        /// <summary>Resume date (for suspended activities).</summary>
        public DateTime? ResumeDate { get; set; }

        #endregion

        #region Duration

        /// <summary>Original duration in hours.</summary>
        public double OriginalDuration { get; set; }

        /// <summary>Remaining duration in hours.</summary>
        public double RemainingDuration { get; set; }

        /// <summary>Actual duration in hours.</summary>
        public double ActualDuration { get; set; }

        /// <summary>Target duration in hours (baseline).</summary>
        public double TargetDuration { get; set; }

        #endregion

        #region Float

        /// <summary>Total float in hours. Negative = behind schedule.</summary>
        public double TotalFloat { get; set; }

        /// <summary>Free float in hours.</summary>
        public double FreeFloat { get; set; }

        /// <summary>Total float in working days (calculated using hours-per-day conversion).</summary>
        public double TotalFloatDays
        {
            // A HoursPerDay of zero or below falls back to 8. For example, 40 h of float is 4 days
            // at 10 h/day, and 5 days on the fallback.
            get { return HoursPerDay > 0 ? TotalFloat / HoursPerDay : TotalFloat / 8.0; }
        }

        /// <summary>Free float in working days.</summary>
        public double FreeFloatDays
        {
            // Uses the same conversion and 8-hour fallback as TotalFloatDays.
            get { return HoursPerDay > 0 ? FreeFloat / HoursPerDay : FreeFloat / 8.0; }
        }

        #endregion

        #region Constraints

        /// <summary>Calendar ID assigned to this activity.</summary>
        public int? CalendarId { get; set; }

        /// <summary>Primary constraint type (CS_MSO, CS_MFO, CS_ASAP, CS_ALAP, etc.).</summary>
        public string PrimaryConstraintType { get; set; } = string.Empty;

        /// <summary>Primary constraint date.</summary>
        public DateTime? PrimaryConstraintDate { get; set; }

        /// <summary>Secondary constraint type.</summary>
        public string SecondaryConstraintType { get; set; } = string.Empty;

        /// <summary>Secondary constraint date.</summary>
        public DateTime? SecondaryConstraintDate { get; set; }

        #endregion

        #region Cost / Budget

        /// <summary>At completion cost (budget).</summary>
        public double BudgetCost { get; set; }

        /// <summary>Actual cost to date.</summary>
        public double ActualCost { get; set; }

        /// <summary>Remaining cost.</summary>
        public double RemainingCost { get; set; }

        #endregion

        #region Computed Properties

        /// <summary>Hours per day from this activity's calendar. 
        /// Set during parsing from the project's calendar data.
        /// Default is 8.0 if calendar data is unavailable.</summary>
        public double HoursPerDay { get; set; } = 8.0;

        /// <summary>Remaining duration in working days (using activity's calendar).</summary>
        public double RemainingDurationDays
        {
            // Uses the same 8-hour fallback when HoursPerDay is zero or negative.
            get { return HoursPerDay > 0 ? RemainingDuration / HoursPerDay : RemainingDuration / 8.0; }
        }

        /// <summary>Original duration in working days (using activity's calendar).</summary>
        public double OriginalDurationDays
        {
            // Uses the same 8-hour fallback when HoursPerDay is zero or negative.
            get { return HoursPerDay > 0 ? OriginalDuration / HoursPerDay : OriginalDuration / 8.0; }
        }

        /// <summary>
        /// True if this activity is complete.
        /// </summary>
        public bool IsComplete => Status == "TK_Complete";

        /// <summary>
        /// True if this activity has not started.
        /// </summary>
        public bool IsNotStarted => Status == "TK_NotStart";

        /// <summary>
        /// True if this activity is in progress.
        /// </summary>
        public bool IsInProgress => Status == "TK_Active";

        /// <summary>
        /// True if this is a milestone (start or finish).
        /// </summary>
        public bool IsMilestone => ActivityType == "TT_Mile" || ActivityType == "TT_FinMile";

        /// <summary>
        /// True if this is a Level of Effort activity.
        /// </summary>
        public bool IsLOE => ActivityType == "TT_LOE";

        /// <summary>
        /// True if this is a regular task.
        /// </summary>
        public bool IsTask => ActivityType == "TT_Task";

        /// <summary>
        /// True if this is a WBS summary.
        /// </summary>
        public bool IsWbsSummary => ActivityType == "TT_WBS";

        /// <summary>
        /// True if this is a resource-dependent task.
        /// </summary>
        public bool IsResourceDependent => ActivityType == "TT_Rsrc";

        /// <summary>
        /// True if this activity is NOT complete.
        /// </summary>
        public bool IsIncomplete => !IsComplete;

        /// <summary>
        /// True if this activity is workable.
        /// Excludes: LOE, WBS summaries.
        /// </summary>
        public bool IsWorkable => !IsLOE && !IsWbsSummary;

        /// <summary>
        /// True if this activity has a hard primary constraint (MEO, MSO, MFNLT, MSNLT).
        /// </summary>
        public bool HasHardConstraint
        {
            get
            {
                // Comparisons are exact and case-sensitive. The default empty type counts as
                // neither hard nor soft.
                return PrimaryConstraintType == "CS_MEO" ||
                       PrimaryConstraintType == "CS_MSO" ||
                       PrimaryConstraintType == "CS_MFNLT" ||
                       PrimaryConstraintType == "CS_MSNLT";
            }
        }

        /// <summary>
        /// True if this activity has a soft constraint (MSOA, MEOA, ALAP, SNET, FNET).
        /// </summary>
        public bool HasSoftConstraint
        {
            get
            {
                // A type in neither list, such as CS_ASAP or an empty value, makes both properties
                // false.
                return PrimaryConstraintType == "CS_MSOA" ||
                       PrimaryConstraintType == "CS_MEOA" ||
                       PrimaryConstraintType == "CS_ALAP" ||
                       PrimaryConstraintType == "CS_SNET" ||
                       PrimaryConstraintType == "CS_FNET";
            }
        }

        /// <summary>
        /// True if this activity has a hard constraint as its primary or secondary constraint.
        /// </summary>
        public bool HasAnyHardConstraint
        {
            // The secondary constraint is tested against the same four hard codes. A soft
            // secondary constraint does not count here.
            get { return HasHardConstraint || SecondaryConstraintType == "CS_MEO" || 
                         SecondaryConstraintType == "CS_MSO" || SecondaryConstraintType == "CS_MFNLT" ||
                         SecondaryConstraintType == "CS_MSNLT"; }
        }

        /// <summary>
        /// True if this activity has negative total float (critical/behind schedule).
        /// </summary>
        public bool HasNegativeFloat => TotalFloat < 0;

        #endregion
    }
}
