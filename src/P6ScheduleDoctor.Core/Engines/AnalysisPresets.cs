/*
 * Maps a preset name or enum value to a freshly built bundle of health-engine and DCMA thresholds.
 * Text names go through ParseType, then Get(PresetType) dispatches to one builder per preset. Each
 * builder returns a new AnalysisPreset holding a HealthEngineOptions and a DcmaOptions. The All
 * list repeats each preset's type, name and description for listing without building the options.
 * Those strings are typed twice, so editing a builder's Name or Description means editing All to
 * match.
 */
namespace P6ScheduleDoctor.Core.Engines;

/// <summary>Pre-configured analysis profiles for different audit contexts</summary>
public static class AnalysisPresets
{
    /// <summary>
    /// Any enum value without its own arm, including Standard and undefined casts, falls to the
    /// discard and gets BuildStandard. Every call builds new option objects, so a caller can change
    /// the returned thresholds without affecting later calls.
    /// </summary>
    public static AnalysisPreset Get(PresetType type) => type switch
    {
        PresetType.DcmaStrict => BuildDcmaStrict(),
        PresetType.OwnerAudit => BuildOwnerAudit(),
        PresetType.ContractorWeekly => BuildContractorWeekly(),
        PresetType.GovernmentMil => BuildGovernmentMil(),
        PresetType.QuickCheck => BuildQuickCheck(),
        _ => BuildStandard()
    };

    /// <summary>
    /// Unknown text never fails here; it resolves to Standard through ParseType.
    /// </summary>
    public static AnalysisPreset Get(string name) => Get(ParseType(name));

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, so "DCMA-Strict" and "dcma-strict"
    /// both give DcmaStrict. Whitespace is not trimmed, so " quick" falls to Standard. "standard"
    /// has no arm and reaches Standard only through the discard. A null name throws on the
    /// ToLowerInvariant call before any match.
    /// </summary>
    public static PresetType ParseType(string name) => name.ToLowerInvariant() switch
    {
        "strict" or "dcma-strict" or "dcma_strict" => PresetType.DcmaStrict,
        "owner-audit" or "owner_audit" or "owner" => PresetType.OwnerAudit,
        "weekly" or "contractor" or "contractor-weekly" => PresetType.ContractorWeekly,
        "government" or "gov" or "mil" or "military" => PresetType.GovernmentMil,
        "quick-check" or "quick" or "fast" => PresetType.QuickCheck,
        _ => PresetType.Standard
    };

    /// <summary>
    /// Sets no thresholds, so both option objects keep whatever defaults their own parameterless
    /// constructors give.
    /// </summary>
    private static AnalysisPreset BuildStandard() => new()
    {
        Type = PresetType.Standard,
        Name = "Standard",
        Description = "DCMA defaults — balanced for general project use",
        Health = new HealthEngineOptions(),
        Dcma = new DcmaOptions()
    };

    /// <summary>
    /// Percent thresholds are whole numbers, so 2 means 2 percent, while CPLI and BEI minimums are
    /// ratios such as 0.95. The 5 percent non-FS ceiling on the health side matches the 95 percent
    /// FS floor on the DCMA side (100 − 5 = 95). Fields that both option types share, such as
    /// HighFloatDays = 20, hold the same value in both.
    /// </summary>
    private static AnalysisPreset BuildDcmaStrict() => new()
    {
        Type = PresetType.DcmaStrict,
        Name = "DCMA Strict",
        Description = "Zero-tolerance DCMA — for formal compliance audits",
        Health = new HealthEngineOptions
        {
            MaxOpenStartsPercent = 2,
            MaxOpenEndsPercent = 2,
            MaxLagPercent = 2,
            MaxNonFSPercent = 5,
            HighFloatDays = 20,
            MaxHighFloatPercent = 3,
            MaxHardConstraintPercent = 2,
            HighDurationDays = 20,
            MaxHighDurationPercent = 3,
            MaxPobsRows = 0,
            MaxRiskTypes = 10,
            MaxNoBaselinePercent = 5,
            MaxNoResourcePercent = 30,
        },
        Dcma = new DcmaOptions
        {
            MaxMissingLogicPercent = 2,
            MaxLagsPercent = 2,
            MinFsPercent = 95,
            MaxHardConstraintPercent = 2,
            HighFloatDays = 20,
            MaxHighFloatPercent = 3,
            MaxHighDurationPercent = 3,
            MaxNoResourcePercent = 30,
            MaxMissedTasksPercent = 2,
            MinCpliThreshold = 0.95,
            MinBeiThreshold = 0.95,
        }
    };

    /// <summary>
    /// Logic limits sit at 3 percent, near the strict presets. The no-resource ceiling rises to 80
    /// percent, matching the description's lenience on resources. The non-FS ceiling of 8 does not
    /// mirror the FS floor of 90 (100 − 8 = 92).
    /// </summary>
    private static AnalysisPreset BuildOwnerAudit() => new()
    {
        Type = PresetType.OwnerAudit,
        Name = "Owner Audit",
        Description = "Owner/PMC perspective — strict on logic, lenient on resources",
        Health = new HealthEngineOptions
        {
            MaxOpenStartsPercent = 3,
            MaxOpenEndsPercent = 3,
            MaxLagPercent = 3,
            MaxNonFSPercent = 8,
            HighFloatDays = 30,
            MaxHighFloatPercent = 5,
            MaxHardConstraintPercent = 3,
            HighDurationDays = 30,
            MaxHighDurationPercent = 5,
            MaxPobsRows = 0,
            MaxRiskTypes = 20,
            MaxNoBaselinePercent = 5,
            MaxNoResourcePercent = 80,
        },
        Dcma = new DcmaOptions
        {
            MaxMissingLogicPercent = 3,
            MaxLagsPercent = 3,
            MinFsPercent = 90,
            MaxHardConstraintPercent = 3,
            HighFloatDays = 30,
            MaxHighFloatPercent = 5,
            MaxHighDurationPercent = 5,
            MaxNoResourcePercent = 80,
            MaxMissedTasksPercent = 5,
            MinCpliThreshold = 0.90,
            MinBeiThreshold = 0.90,
        }
    };

    /// <summary>
    /// Limits open to 10 percent, and the high-float and high-duration cut-offs move to 44 days.
    /// MaxPobsRows is raised from 0 to 100 here.
    /// </summary>
    private static AnalysisPreset BuildContractorWeekly() => new()
    {
        Type = PresetType.ContractorWeekly,
        Name = "Contractor Weekly",
        Description = "Fast weekly health check — relaxed thresholds for progress tracking",
        Health = new HealthEngineOptions
        {
            MaxOpenStartsPercent = 10,
            MaxOpenEndsPercent = 10,
            MaxLagPercent = 10,
            MaxNonFSPercent = 15,
            HighFloatDays = 44,
            MaxHighFloatPercent = 10,
            MaxHardConstraintPercent = 10,
            HighDurationDays = 44,
            MaxHighDurationPercent = 10,
            MaxPobsRows = 100,
            MaxRiskTypes = 50,
            MaxNoBaselinePercent = 20,
            MaxNoResourcePercent = 80,
        },
        Dcma = new DcmaOptions
        {
            MaxMissingLogicPercent = 10,
            MaxLagsPercent = 10,
            MinFsPercent = 85,
            MaxHardConstraintPercent = 10,
            HighFloatDays = 44,
            MaxHighFloatPercent = 10,
            MaxHighDurationPercent = 10,
            MaxNoResourcePercent = 80,
            MaxMissedTasksPercent = 10,
            MinCpliThreshold = 0.85,
            MinBeiThreshold = 0.85,
        }
    };

    /// <summary>
    /// Holds the tightest values of the six presets: 1 percent logic, lag and constraint limits, a
    /// 0 percent no-baseline limit, and CPLI and BEI floors of 0.97.
    /// </summary>
    private static AnalysisPreset BuildGovernmentMil() => new()
    {
        Type = PresetType.GovernmentMil,
        Name = "Government / Military",
        Description = "Maximum strictness — zero tolerance on all fixable issues",
        Health = new HealthEngineOptions
        {
            MaxOpenStartsPercent = 1,
            MaxOpenEndsPercent = 1,
            MaxLagPercent = 1,
            MaxNonFSPercent = 5,
            HighFloatDays = 20,
            MaxHighFloatPercent = 2,
            MaxHardConstraintPercent = 1,
            HighDurationDays = 20,
            MaxHighDurationPercent = 2,
            MaxPobsRows = 0,
            MaxRiskTypes = 5,
            MaxNoBaselinePercent = 0,
            MaxNoResourcePercent = 20,
        },
        Dcma = new DcmaOptions
        {
            MaxMissingLogicPercent = 1,
            MaxLagsPercent = 1,
            MinFsPercent = 95,
            MaxHardConstraintPercent = 1,
            HighFloatDays = 20,
            MaxHighFloatPercent = 2,
            MaxHighDurationPercent = 2,
            MaxNoResourcePercent = 20,
            MaxMissedTasksPercent = 2,
            MinCpliThreshold = 0.97,
            MinBeiThreshold = 0.97,
        }
    };

    /// <summary>
    /// Holds the widest values: 15 percent limits and 60-day float and duration cut-offs. A
    /// no-resource ceiling of 100 percent means that check can only fail above the whole schedule.
    /// </summary>
    private static AnalysisPreset BuildQuickCheck() => new()
    {
        Type = PresetType.QuickCheck,
        Name = "Quick Check",
        Description = "Rapid screening — wider thresholds to catch only critical issues",
        Health = new HealthEngineOptions
        {
            MaxOpenStartsPercent = 15,
            MaxOpenEndsPercent = 15,
            MaxLagPercent = 15,
            MaxNonFSPercent = 20,
            HighFloatDays = 60,
            MaxHighFloatPercent = 15,
            MaxHardConstraintPercent = 15,
            HighDurationDays = 60,
            MaxHighDurationPercent = 15,
            MaxPobsRows = 200,
            MaxRiskTypes = 100,
            MaxNoBaselinePercent = 30,
            MaxNoResourcePercent = 100,
        },
        Dcma = new DcmaOptions
        {
            MaxMissingLogicPercent = 15,
            MaxLagsPercent = 15,
            MinFsPercent = 80,
            MaxHardConstraintPercent = 15,
            HighFloatDays = 60,
            MaxHighFloatPercent = 15,
            MaxHighDurationPercent = 15,
            MaxNoResourcePercent = 100,
            MaxMissedTasksPercent = 15,
            MinCpliThreshold = 0.80,
            MinBeiThreshold = 0.80,
        }
    };

    /// <summary>
    /// Order here is the listing order, with Standard first. The strings must match the builders'
    /// Name and Description, since nothing links them.
    /// </summary>
    public static readonly PresetInfo[] All =
    [
        new(PresetType.Standard, "Standard", "DCMA defaults — balanced for general project use"),
        new(PresetType.DcmaStrict, "DCMA Strict", "Zero-tolerance DCMA — for formal compliance audits"),
        new(PresetType.OwnerAudit, "Owner Audit", "Owner/PMC perspective — strict on logic, lenient on resources"),
        new(PresetType.ContractorWeekly, "Contractor Weekly", "Fast weekly health check — relaxed thresholds for progress tracking"),
        new(PresetType.GovernmentMil, "Government / Military", "Maximum strictness — zero tolerance on all fixable issues"),
        new(PresetType.QuickCheck, "Quick Check", "Rapid screening — wider thresholds to catch only critical issues"),
    ];
}

/// <summary>
/// Mutable holder returned by AnalysisPresets.Get, combining a preset's identity with the two
/// option sets.
/// </summary>
public class AnalysisPreset
{
    public PresetType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// The property initializers give non-null default option objects even when a preset is built
    /// without the builders.
    /// </summary>
    public HealthEngineOptions Health { get; set; } = new();
    public DcmaOptions Dcma { get; set; } = new();
}

/// <summary>
/// Metadata-only view of a preset, used by AnalysisPresets.All so callers can list choices without
/// building options.
/// </summary>
public record PresetInfo(PresetType Type, string Name, string Description);
