namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Maps to the RISK table in XER files.
    /// An individual risk item, optionally linked to a risk type.
    /// </summary>
    public class XerRisk
    {
        /// <summary>Risk ID.</summary>
        public int RiskId { get; set; }

        /// <summary>Project ID this risk belongs to.</summary>
        public int ProjectId { get; set; }

        /// <summary>Risk type ID (RISKTYPE), if any.</summary>
        public int? RiskTypeId { get; set; }

        /// <summary>Risk name.</summary>
        public string RiskName { get; set; } = string.Empty;

        /// <summary>Risk status code.</summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>Risk priority.</summary>
        public string Priority { get; set; } = string.Empty;
    }
}
