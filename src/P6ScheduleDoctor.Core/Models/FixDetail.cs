namespace P6ScheduleDoctor.Core.Models;

/// <summary>
/// One field changed (or record removed) by an automatic fix, for the change log.
/// </summary>
public class FixDetail
{
    /// <summary>
    /// Values are kept as text, so a change to any field type fits one log row.
    /// </summary>
    public FixCategory Category { get; set; }
    public string Table { get; set; } = string.Empty;
    public string RecordId { get; set; } = string.Empty;
    public string Field { get; set; } = string.Empty;
    public string OldValue { get; set; } = string.Empty;
    public string NewValue { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
