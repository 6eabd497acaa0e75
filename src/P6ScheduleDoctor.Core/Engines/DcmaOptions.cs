/*
 * Holds tunable limits with defaults and no logic of its own. Those named Percent default to
 * values such as 5.0 and 90.0, while the two Min…Threshold limits default to 0.95.
 */
namespace P6ScheduleDoctor.Core.Engines;

public class DcmaOptions
{
    public double MaxMissingLogicPercent { get; set; } = 5.0;
    public double MaxLagsPercent { get; set; } = 5.0;
    public double MinFsPercent { get; set; } = 90.0;
    public double MaxHardConstraintPercent { get; set; } = 5.0;
    /// <summary>
    /// The only whole-number limit, counted in days.
    /// </summary>
    public int HighFloatDays { get; set; } = 44;
    public double MaxHighFloatPercent { get; set; } = 5.0;
    public double MaxHighDurationPercent { get; set; } = 5.0;
    public double MaxNoResourcePercent { get; set; } = 50.0;
    public double MaxMissedTasksPercent { get; set; } = 5.0;
    public double MinCpliThreshold { get; set; } = 0.95;
    public double MinBeiThreshold { get; set; } = 0.95;
}
