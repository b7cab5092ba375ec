namespace AlveTia.Core.Models;

public class CloudHistoryArchiveStatus
{
    /// <summary>Local rows old enough to be archived.</summary>
    public int EligibleRows { get; set; }
    public DateTime? LastArchiveUtc { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public class CloudHistoryArchiveResult
{
    public bool Success { get; set; }
    public int ArchivedRows { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>History rows from local storage merged with the archived ones.</summary>
public class HistoryQueryResult<T>
{
    public IReadOnlyList<T> Items { get; set; } = [];
    /// <summary>True when some rows came from the cloud archive.</summary>
    public bool IncludesArchivedData { get; set; }
}
