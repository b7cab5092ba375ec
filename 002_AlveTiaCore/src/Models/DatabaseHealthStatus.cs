namespace AlveTia.Core.Models;

public enum DatabaseHealthStatus
{
    /// <summary>
    /// Only Unrecoverable rules out using the file at all.
    /// </summary>
    Healthy,
    NeedsCompatibilityUpgrade,
    Malformed,
    Unrecoverable
}

/// <summary>The outcome of an integrity check of one database file.</summary>
public class DatabaseHealthResult
{
    public DatabaseHealthStatus Status { get; set; }
    public string DatabasePath { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>Where a damaged database file was moved.</summary>
public class DatabaseQuarantineResult
{
    public bool Success { get; set; }
    public string QuarantinedPath { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>Rows copied from a damaged database into a new one, per table.</summary>
public class DatabaseRecoveryReport
{
    public Dictionary<string, int> RecoveredRowsByTable { get; set; } = [];
    public List<string> FailedTables { get; set; } = [];
    public int TotalRecoveredRows => RecoveredRowsByTable.Values.Sum();
}
