namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Associates a UDF value with a specific activity.
    /// </summary>
    public class XerUdfValue
    {
        /// <summary>UDF type ID this value is for.</summary>
        public int UdfTypeId { get; set; }

        /// <summary>Foreign key ID of the related record (TASK.TASK_ID, etc.).</summary>
        public int ForeignKeyId { get; set; }

        /// <summary>Value stored in this UDF field.</summary>
        public string Value { get; set; } = string.Empty;
    }
}
