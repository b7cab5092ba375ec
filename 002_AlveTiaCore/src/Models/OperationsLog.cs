namespace AlveTia.Core.Models;

public enum OperationsLogCategory
{
    General,
    Handoff,
    Incident,
    Maintenance,
    Alert,
    Device,
    Mining,
    Restore,
    Settings,
    Alerts = Alert,
    MiningPool = Mining
}

/// <summary>
/// Order matters: later members rank higher when sorting.
/// </summary>
public enum OperationsLogPriority
{
    Low,
    Normal,
    High,
    Critical,
    Info = Normal,
    Warning = High
}

/// <summary>
/// Scope names what the entry points at, independent of its category.
/// </summary>
public enum OperationsLogScope
{
    General,
    Site,
    Zone,
    Device,
    Alert,
    MaintenanceWindow,
    MiningPool,
    Operations,
    /// <summary>Several targets at once, such as a selection of devices.</summary>
    Multiple
}

/// <summary>A logbook entry written by an operator, optionally tied to an alert or a maintenance window.</summary>
public class OperationsLogEntry
{
    public int Id { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime? ResolvedAtUtc { get; set; }
    public string Author { get; set; } = string.Empty;
    public OperationsLogCategory Category { get; set; }
    public OperationsLogPriority Priority { get; set; }
    public OperationsLogScope Scope { get; set; }
    public int? TargetId { get; set; }
    public string TargetName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool IsPinned { get; set; }
    public int? RelatedAlertEventId { get; set; }
    public int? RelatedMaintenanceWindowId { get; set; }
}
