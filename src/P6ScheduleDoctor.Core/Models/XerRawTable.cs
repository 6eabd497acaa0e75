using System.Collections.Generic;

namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// One table of an XER file as read: its name, its field names (%F) and its rows (%R).
    /// </summary>
    public class XerRawTable
    {
        /// <summary>Table name (e.g., TASK, PROJWBS).</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Field names in file order.</summary>
        public List<string> Fields { get; set; } = new List<string>();

        /// <summary>Data rows keyed by field name.</summary>
        public List<Dictionary<string, string>> Rows { get; set; } = new List<Dictionary<string, string>>();
    }
}
