namespace AlveTia.Core.Models;

/// <summary>
/// Presets pick how a worker name is read to find its zone.
/// </summary>
public enum WorkerZoneParserPreset
{
    RawNameRange,
    CompactIpWithX
}

public enum WorkerZoneConflictBehavior
{
    AssignUnassignedOnly,
    OverwriteExisting
}
