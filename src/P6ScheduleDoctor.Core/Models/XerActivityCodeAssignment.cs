namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Associates an activity code value with an activity.
    /// </summary>
    public class XerActivityCodeAssignment
    {
        /// <summary>Task (activity) ID.</summary>
        public int TaskId { get; set; }

        /// <summary>Activity code value ID.</summary>
        public int ActivityCodeValueId { get; set; }

        /// <summary>Activity code type ID (denormalized for quick lookups).</summary>
        public int ActivityCodeTypeId { get; set; }

        /// <summary>Project ID.</summary>
        public int ProjectId { get; set; }
    }
}
