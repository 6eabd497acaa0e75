using System.Collections.Generic;

namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Maps to the PROJPCAT (or POBS) table in XER files.
    /// Project category / POBS rows, kept with all their raw fields.
    /// </summary>
    public class XerPobs
    {
        /// <summary>Category or POBS ID.</summary>
        public int PobsId { get; set; }

        /// <summary>Project ID this entry belongs to.</summary>
        public int ProjectId { get; set; }

        /// <summary>Category or POBS name.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>All fields of the row as read.</summary>
        public Dictionary<string, string> RawFields { get; set; } = new Dictionary<string, string>();
    }
}
