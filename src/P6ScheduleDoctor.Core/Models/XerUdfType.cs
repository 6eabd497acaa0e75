namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Represents a User Defined Field type definition.
    /// </summary>
    public class XerUdfType
    {
        /// <summary>UDF type ID.</summary>
        public int UdfTypeId { get; set; }

        /// <summary>Table this UDF applies to (TASK, PROJECT, WBS, etc.).</summary>
        public string TableName { get; set; } = string.Empty;

        /// <summary>UDF field name.</summary>
        public string UdfTypeName { get; set; } = string.Empty;

        /// <summary>UDF display label.</summary>
        public string UdfTypeLabel { get; set; } = string.Empty;

        /// <summary>Data type: UT_Text, UT_Int, UT_Float, UT_Date, UT_Cost.</summary>
        public string DataType { get; set; } = string.Empty;
    }
}
