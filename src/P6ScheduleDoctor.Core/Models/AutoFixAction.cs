using System.Collections.Generic;

namespace P6ScheduleDoctor.Core.Models
{
    /// <summary>
    /// Describes one automatic fix and the outcome of applying it.
    /// </summary>
    public class AutoFixAction
    {
        /// <summary>Category of the fix.</summary>
        public FixCategory Category { get; set; }

        /// <summary>How safe the fix is to apply.</summary>
        public FixSafety Safety { get; set; }

        /// <summary>Number of items the fix applies to.</summary>
        public int ItemsFound { get; set; }

        /// <summary>Number of items that were fixed.</summary>
        public int ItemsFixed { get; set; }

        /// <summary>Number of items that were skipped.</summary>
        public int ItemsSkipped { get; set; }

        /// <summary>True if the fix was applied.</summary>
        public bool WasApplied { get; set; }

        /// <summary>
        /// Icon for display: applied, found but not applied, or nothing found.
        /// </summary>
        public string StatusIcon
        {
            get
            {
                // An applied fix shows the check mark even when items were also skipped.
                if (WasApplied) return "✅";
                // U+FE0F asks for the emoji form of the warning sign rather than the text glyph.
                return ItemsFound > 0 ? "⚠\uFE0F" : "—";
            }
        }

        /// <summary>Display name of the fix.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Description of the fix.</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>IDs of the items affected by the fix.</summary>
        public List<string> AffectedIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// Options selecting which automatic fixes to apply.
    /// </summary>
    public class AutoFixOptions
    {
        /// <summary>
        /// The first three fixes are opt-in (false by default). All the others default to true.
        /// </summary>
        public bool RemoveUnusedCalendars { get; set; }
        public bool FixOpenStarts { get; set; }
        public bool FixOpenEnds { get; set; }
        public bool FixNegativeLags { get; set; } = true;
        public bool RemovePobs { get; set; } = true;
        public bool RemoveOrphanedRisks { get; set; } = true;
        public bool RemoveDuplicateRelationships { get; set; } = true;
        public bool FixHardConstraints { get; set; } = true;
        public bool FixFutureActuals { get; set; } = true;
        /// <summary>
        /// These last three options shape the change log, the follow-up analysis and the backup,
        /// not which records change.
        /// </summary>
        public bool IncludeDetailedChangelog { get; set; } = true;
        public bool RunPostFixAnalysis { get; set; } = true;
        public bool CreateBackup { get; set; } = true;
    }
}
