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
