namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Represents a resource assigned to an activity (TASKRSRC table).
    /// </summary>
    public class XerResourceAssignment
    {
        /// <summary>Assignment ID.</summary>
        public int TaskResourceId { get; set; }

        /// <summary>Task (activity) ID this assignment belongs to.</summary>
        public int TaskId { get; set; }

        /// <summary>Resource (RSRC) ID being assigned.</summary>
        public int ResourceId { get; set; }

        /// <summary>Project ID this assignment belongs to.</summary>
        public int ProjectId { get; set; }

        /// <summary>Target quantity (budgeted units).</summary>
        public double TargetQuantity { get; set; }

        /// <summary>Actual quantity to date.</summary>
        public double ActualQuantity { get; set; }

        /// <summary>Remaining quantity.</summary>
        public double RemainingQuantity { get; set; }

        /// <summary>Target cost (budget).</summary>
        public double TargetCost { get; set; }

        /// <summary>Actual cost to date.</summary>
        public double ActualCost { get; set; }

        /// <summary>Remaining cost.</summary>
        public double RemainingCost { get; set; }
    }
}

namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Maps to the RSRC table in XER files: a labor, equipment or material resource.
    /// </summary>
    public class XerResource
    {
        /// <summary>Resource ID.</summary>
        public int ResourceId { get; set; }

        /// <summary>Resource short name/code.</summary>
        public string ResourceShortName { get; set; } = string.Empty;

        /// <summary>Resource name.</summary>
        public string ResourceName { get; set; } = string.Empty;

        /// <summary>Resource type: RT_Labor, RT_Equip, RT_Mat.</summary>
        public string ResourceType { get; set; } = string.Empty;

        /// <summary>Calendar this resource works to, if any.</summary>
        public int? CalendarId { get; set; }

        /// <summary>Maximum units per hour.</summary>
        public double? MaxQuantityPerHour { get; set; }

        /// <summary>Cost and quantity link flag (Y/N).</summary>
        public string CostQuantityLinkFlag { get; set; } = string.Empty;
    }
}
