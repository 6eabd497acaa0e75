using System;

namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Maps to the PROJECT table in XER files.
    /// </summary>
    public class XerProject
    {
        /// <summary>Unique project ID.</summary>
        public int ProjectId { get; set; }

        /// <summary>Project short name/code.</summary>
        public string ProjectShortName { get; set; } = string.Empty;

        /// <summary>Project full name/title.</summary>
        public string ProjectName { get; set; } = string.Empty;

        /// <summary>Project status (TPS_Active, TPS_Inactive, etc.).</summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>Schedule type (SAT_Finish, SAT_Start, SAT_Plan).</summary>
        public string ScheduleType { get; set; } = string.Empty;

        /// <summary>Critical path type.</summary>
        public string CriticalPathType { get; set; } = string.Empty;

        /// <summary>Planned start date.</summary>
        public DateTime? PlannedStartDate { get; set; }

        /// <summary>Must finish by date (owner contractual finish date).</summary>
        public DateTime? MustFinishByDate { get; set; }

        /// <summary>Data date (status date of the schedule).</summary>
        public DateTime? DataDate { get; set; }

        /// <summary>Finish date (calculated finish of the schedule).</summary>
        public DateTime? FinishDate { get; set; }

        /// <summary>Last schedule recalculation date.</summary>
        public DateTime? LastRecalcDate { get; set; }

        /// <summary>Critical float threshold (in hours).</summary>
        public double? CriticalFloat { get; set; }

        /// <summary>Default calendar for the project.</summary>
        public int? DefaultCalendarId { get; set; }

        /// <summary>Percent complete type used by the project.</summary>
        public string DefaultCompletePercentType { get; set; } = string.Empty;

        /// <summary>Lag calendar basis.</summary>
        public string LagCalendarBasis { get; set; } = string.Empty;
    }
}
