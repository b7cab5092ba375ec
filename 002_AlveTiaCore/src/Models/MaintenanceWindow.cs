namespace AlveTia.Core.Models;

/// <summary>
/// A period when a scope or target is under work; alerts on it are suppressed. A window is active
/// until EndedAtUtc is set or EndsAtUtc passes.
/// </summary>
public class MaintenanceWindow
{
    public int Id { get; set; }
    public MaintenanceScope Scope { get; set; }
    public int? TargetId { get; set; }
    public string? TargetName { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime StartedAtUtc { get; set; }
    /// <summary>Planned end; null leaves the window open until it is ended.</summary>
    public DateTime? EndsAtUtc { get; set; }
    public DateTime? EndedAtUtc { get; set; }
    public string? EndedBy { get; set; }
}
