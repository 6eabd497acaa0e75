/*
 * Records the outcome of an auto-fix pass over a schedule file. It holds source and output paths
 * and sizes, timing, per-category AutoFixAction tallies, a separate FixDetail list, and optional
 * before and after health and DCMA figures. Every summary property is computed from Actions each
 * time it is read, so it reflects the list's current contents without a refresh step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace P6ScheduleDoctor.Core.Models;

public class AutoFixReport
{
    public string OriginalFilePath { get; set; } = string.Empty;
    public string RepairedFilePath { get; set; } = string.Empty;
    public string OriginalFileHash { get; set; } = string.Empty;
    public long OriginalSizeBytes { get; set; }
    public long RepairedSizeBytes { get; set; }
    public DateTime GeneratedAt { get; set; } = DateTime.Now;
    public TimeSpan Duration { get; set; }

    public List<AutoFixAction> Actions { get; set; } = new();
    public List<FixDetail> Details { get; set; } = new();

    // Summary
    public int TotalFixesApplied => Actions.Sum(a => a.ItemsFixed);
    /// <summary>
    /// Sums ItemsFound over all actions. Against TotalFixesApplied it shows how many found items
    /// were left unfixed: 12 found and 9 fixed leaves 3.
    /// </summary>
    public int TotalFixesAvailable => Actions.Sum(a => a.ItemsFound);
    public int DuplicateRelationshipsRemoved => GetCount(FixCategory.DuplicateRelationships);
    public int NegativeLagsFixed => GetCount(FixCategory.NegativeLags);
    public int HardConstraintsFixed => GetCount(FixCategory.HardConstraints);
    public int FutureActualsFixed => GetCount(FixCategory.FutureActuals);
    public int PobsRowsRemoved => GetCount(FixCategory.PobsPollution);
    public int OrphanedRisksRemoved => GetCount(FixCategory.OrphanedRisks);
    public int UnusedCalendarsRemoved => GetCount(FixCategory.UnusedCalendars);
    public int OpenStartsFixed => GetCount(FixCategory.OpenStarts);
    public int OpenEndsFixed => GetCount(FixCategory.OpenEnds);
    public int HighLagsConverted => GetCount(FixCategory.HighLags);

    // Before/After health
    public int? PreFixHealthScore { get; set; }
    public int? PostFixHealthScore { get; set; }
    public int? PreFixDcmaPassed { get; set; }
    public int? PostFixDcmaPassed { get; set; }

    /// <summary>
    /// Takes the ItemsFixed of the first action with the given category. A category with no action
    /// yields 0.
    /// </summary>
    private int GetCount(FixCategory cat) =>
        Actions.FirstOrDefault(a => a.Category == cat)?.ItemsFixed ?? 0;
}
