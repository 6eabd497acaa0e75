namespace P6ScheduleDoctor.Core.Engines;

/// <summary>Analysis profiles offered by <see cref="AnalysisPresets"/>.</summary>
public enum PresetType
{
    /// <summary>
    /// Members take their numbers from declaration order, so inserting one renumbers every member
    /// after it.
    /// </summary>
    Standard,
    DcmaStrict,
    OwnerAudit,
    ContractorWeekly,
    GovernmentMil,
    QuickCheck
}
