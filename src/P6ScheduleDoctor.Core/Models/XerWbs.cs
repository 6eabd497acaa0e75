namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Maps to the PROJWBS table in XER files.
    /// Represents a WBS node (folder) in the WBS hierarchy.
    /// </summary>
    public class XerWbs
    {
        /// <summary>Unique WBS node ID.</summary>
        public int WbsId { get; set; }

        /// <summary>Project ID this WBS belongs to.</summary>
        public int ProjectId { get; set; }

        /// <summary>Short name/code for this WBS.</summary>
        public string WbsShortName { get; set; } = string.Empty;

        /// <summary>Full name/description of this WBS.</summary>
        public string WbsName { get; set; } = string.Empty;

        /// <summary>Parent WBS ID (0 or null for root node).</summary>
        public int? ParentWbsId { get; set; }

        /// <summary>Sequence number for ordering within parent.</summary>
        public int SequenceNumber { get; set; }

        /// <summary>Status: WS_Active, WS_Suspended, WS_Completed.</summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>True if this is the project root node.</summary>
        public bool IsRoot => ParentWbsId == null || ParentWbsId == 0;
    }
}
