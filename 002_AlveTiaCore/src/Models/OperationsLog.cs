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
    Settings
}

/// <summary>
/// Order matters: later members rank higher when sorting.
/// </summary>
public enum OperationsLogPriority
{
    Low,
    Normal,
    High,
    Critical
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
    Operations
}
