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

/// <summary>
/// Assigns the workers of one pool whose names fall in a range to a zone; the preset says how a
/// name is read.
/// </summary>
public class WorkerZoneAssignmentRule
{
    public int Id { get; set; }
    public int PoolId { get; set; }
    public int ZoneId { get; set; }
    public WorkerZoneParserPreset ParserPreset { get; set; }
    public string RangeStart { get; set; } = string.Empty;
    public string RangeEnd { get; set; } = string.Empty;
    public WorkerZoneConflictBehavior ConflictBehavior { get; set; }
}

/// <summary>What a rule matches and would change; Apply returns the same figures after saving.</summary>
public class WorkerZoneAssignmentPreview
{
    public int MatchedCount { get; set; }
    public int AssignedCount { get; set; }
    /// <summary>Matched workers left alone because they already had another zone.</summary>
    public int SkippedCount { get; set; }
    public List<string> MatchedWorkerNames { get; set; } = [];
}
