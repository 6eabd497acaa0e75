namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Maps to the CALENDAR table in XER files.
    /// </summary>
    public class XerCalendar
    {
        /// <summary>Calendar ID.</summary>
        public int CalendarId { get; set; }

        /// <summary>Project ID this calendar belongs to, or 0 for global calendars.</summary>
        public int? ProjectId { get; set; }

        /// <summary>Base calendar this calendar is derived from, if any.</summary>
        public int? BaseCalendarId { get; set; }

        /// <summary>Calendar name.</summary>
        public string CalendarName { get; set; } = string.Empty;

        /// <summary>Calendar type: CA_Base (global), CA_Project, CA_Rsrc (resource).</summary>
        public string CalendarType { get; set; } = string.Empty;

        /// <summary>Hours per day for this calendar.</summary>
        public double? HoursPerDay { get; set; }

        /// <summary>Hours per week for this calendar.</summary>
        public double? HoursPerWeek { get; set; }

        /// <summary>Hours per month for this calendar.</summary>
        public double? HoursPerMonth { get; set; }

        /// <summary>Hours per year for this calendar.</summary>
        public double? HoursPerYear { get; set; }

        /// <summary>Serialized calendar definition text (exceptions, work week, etc.).</summary>
        public string CalendarData { get; set; } = string.Empty;

        /// <summary>
        /// True if this is a global (CA_Base type) calendar.
        /// </summary>
        public bool IsGlobal => CalendarType == "CA_Base";

        /// <summary>
        /// True if this is a project-specific calendar.
        /// </summary>
        public bool IsProjectCalendar => CalendarType == "CA_Project";

        /// <summary>
        /// True if this is a resource calendar.
        /// </summary>
        public bool IsResourceCalendar => CalendarType == "CA_Rsrc";
    }
}
