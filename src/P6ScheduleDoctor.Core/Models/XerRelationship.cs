namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Maps to the TASKPRED table in XER files.
    /// Represents a predecessor/successor relationship between two activities.
    /// </summary>
    public class XerRelationship
    {
        /// <summary>Relationship ID.</summary>
        public int TaskPredId { get; set; }

        /// <summary>Task ID that is the successor (depends on predecessor).</summary>
        public int TaskId { get; set; }

        /// <summary>Task ID that is the predecessor.</summary>
        public int PredTaskId { get; set; }

        /// <summary>Project ID this relationship belongs to.</summary>
        public int ProjectId { get; set; }

        /// <summary>Relationship type: PR_FS, PR_SS, PR_FF, PR_SF.</summary>
        public string RelationType { get; set; } = string.Empty;

        /// <summary>Lag in hours (positive = lag delay, negative = lead).</summary>
        public double LagHours { get; set; }

        /// <summary>Lag in days (calculated using hours-per-day conversion from calendar).</summary>
        public double LagDays { get; set; }

        /// <summary>
        /// True if this is a Finish-to-Start relationship (most common).
        /// </summary>
        public bool IsFinishToStart => RelationType == "PR_FS";

        /// <summary>
        /// True if this is a Start-to-Start relationship.
        /// </summary>
        public bool IsStartToStart => RelationType == "PR_SS";

        /// <summary>
        /// True if this is a Finish-to-Finish relationship.
        /// </summary>
        public bool IsFinishToFinish => RelationType == "PR_FF";

        /// <summary>
        /// True if this is a Start-to-Finish relationship (rare).
        /// </summary>
        public bool IsStartToFinish => RelationType == "PR_SF";

        /// <summary>
        /// True if this relationship has a negative lag (lead).
        /// </summary>
        public bool HasNegativeLag => LagHours < 0;

        /// <summary>
        /// True if this relationship has positive lag (actual delay inserted).
        /// </summary>
        public bool HasPositiveLag => LagHours > 0;

        /// <summary>
        /// Human-readable relationship type label.
        /// </summary>
        public string RelationTypeDisplay
        {
            get
            {
                // Matches the P6 codes exactly and case-sensitively. Any other value, including an
                // empty one, is returned unchanged, so an unexpected code still shows as itself.
                switch (RelationType)
                {
                    case "PR_FS": return "Finish-to-Start";
                    case "PR_SS": return "Start-to-Start";
                    case "PR_FF": return "Finish-to-Finish";
                    case "PR_SF": return "Start-to-Finish";
                    // Unknown codes pass through as-is, so this can return an empty string.
                    default: return RelationType;
                }
            }
        }

        /// <summary>
        /// Short code (FS, SS, FF, SF).
        /// </summary>
        public string RelationTypeShort
        {
            get
            {
                // Uses the same four codes as RelationTypeDisplay and the Is... properties. When a
                // type is added, all of them need to be kept in step.
                switch (RelationType)
                {
                    case "PR_FS": return "FS";
                    case "PR_SS": return "SS";
                    case "PR_FF": return "FF";
                    case "PR_SF": return "SF";
                    // Falls back to the full raw code, not to a two-letter form.
                    default: return RelationType;
                }
            }
        }
    }
}
