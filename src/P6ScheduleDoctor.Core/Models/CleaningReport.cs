/*
 * Holds the result of cleaning a file: its paths, its sizes before and after, and one
 * CleaningAction per table step. Size reduction and total rows removed are derived from these
 * whenever they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace P6ScheduleDoctor.Core.Models;

public class CleaningReport
{
    public string OriginalFilePath { get; set; } = string.Empty;
    public string CleanedFilePath { get; set; } = string.Empty;
    public List<CleaningAction> Actions { get; set; } = new();
    public long OriginalSizeBytes { get; set; }
    public long CleanedSizeBytes { get; set; }
    /// <summary>
    /// Example: 1,000 bytes cleaned to 750 gives (1 − 0.75) × 100 = 25. A zero original size
    /// returns 0 rather than dividing by zero.
    /// </summary>
    public double SizeReductionPercent => OriginalSizeBytes > 0
        ? (1.0 - (double)CleanedSizeBytes / OriginalSizeBytes) * 100
        : 0;
    public int TotalRowsRemoved => Actions.Sum(a => a.RowsRemoved);
    public DateTime GeneratedAt { get; set; } = DateTime.Now;
}

public class CleaningAction
{
    public string TableName { get; set; } = string.Empty;
    public string ActionType { get; set; } = string.Empty;
    public int RowsRemoved { get; set; }
    public int RowsBefore { get; set; }
    public int RowsAfter { get; set; }
    public string Description { get; set; } = string.Empty;
}
