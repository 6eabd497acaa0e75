namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Maps to the ACTVCODE table in XER files.
    /// One value of an activity code type (e.g., "CIV" under "Work Type").
    /// </summary>
    public class XerActivityCodeValue
    {
        /// <summary>Activity code value ID.</summary>
        public int ActivityCodeValueId { get; set; }

        /// <summary>Activity code type ID this value belongs to.</summary>
        public int ActivityCodeTypeId { get; set; }

        /// <summary>Parent value ID for hierarchical codes.</summary>
        public int? ParentValueId { get; set; }

        /// <summary>Short value code.</summary>
        public string ShortName { get; set; } = string.Empty;

        /// <summary>Value description.</summary>
        public string Description { get; set; } = string.Empty;
    }
}
