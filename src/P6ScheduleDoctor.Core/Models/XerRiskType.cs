namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Maps to the RISKTYPE table in XER files.
    /// Defines qualitative or quantitative risk categories/types.
    /// </summary>
    public class XerRiskType
    {
        /// <summary>Risk type ID.</summary>
        public int RiskTypeId { get; set; }

        /// <summary>Project ID this risk type belongs to, or 0 for global.</summary>
        public int? ProjectId { get; set; }

        /// <summary>Risk type name (e.g., "Schedule Risk", "Cost Risk").</summary>
        public string RiskTypeName { get; set; } = string.Empty;

        /// <summary>True if this is a global risk type.</summary>
        public bool IsGlobal => ProjectId == null || ProjectId == 0;
    }
}
