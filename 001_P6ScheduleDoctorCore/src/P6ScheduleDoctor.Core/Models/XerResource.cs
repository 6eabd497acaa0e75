using System;using System.Collections.Generic;namespace P6ScheduleDoctor.Core.Models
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
