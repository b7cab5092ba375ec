namespace AlveTia.Core.Models;

public enum EnergyGrain
{
    Hour,
    Day
}

public enum EnergyScopeKind
{
    Site,
    Zone,
    Device
}

/// <summary>
/// Values are bit flags; combine with |, and never add a zero member that would read as All.
/// </summary>
[Flags]
public enum EnergyBackfillSources
{
    LocalHistory = 1,
    CloudArchive = 2,
    All = LocalHistory | CloudArchive
}
