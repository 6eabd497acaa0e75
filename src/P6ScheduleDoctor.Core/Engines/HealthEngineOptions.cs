/*
 * Thresholds for the health checks. The percentage limits are compared with each check's measured
 * share, the day counts set what counts as high float or long duration, and the row limits cap
 * POBS rows and risk types. HealthScoreEngine uses these defaults when it is given no options.
 */
namespace P6ScheduleDoctor.Core.Engines;

public class HealthEngineOptions
{
    public double MaxOpenStartsPercent { get; set; } = 5.0;
    public double MaxOpenEndsPercent { get; set; } = 5.0;
    public double MaxLagPercent { get; set; } = 5.0;
    public double MaxNonFSPercent { get; set; } = 10.0;
    public int HighFloatDays { get; set; } = 44;
    public double MaxHighFloatPercent { get; set; } = 5.0;
    public double MaxHardConstraintPercent { get; set; } = 5.0;
    public int HighDurationDays { get; set; } = 44;
    public double MaxHighDurationPercent { get; set; } = 5.0;
    public int MaxPobsRows { get; set; } = 50;
    public int MaxRiskTypes { get; set; } = 30;
    public double MaxNoBaselinePercent { get; set; } = 10.0;
    public double MaxNoResourcePercent { get; set; } = 50.0;
}
