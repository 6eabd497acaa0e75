namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Maps to the ACTVTYPE table in XER files.
    /// Defines activity code categories (e.g., "Responsible Contractor", "Work Type", "Area").
    /// </summary>
    public class XerActivityCode
    {
        /// <summary>Activity code type ID.</summary>
        public int ActivityCodeTypeId { get; set; }

        /// <summary>Project ID this code belongs to, or 0 for global codes.</summary>
        public int? ProjectId { get; set; }

        /// <summary>Code type name (e.g., "Responsible Contractor").</summary>
        public string CodeTypeName { get; set; } = string.Empty;

        /// <summary>Scope: Global or Project.</summary>
        public string Scope { get; set; } = string.Empty;
    }
}
