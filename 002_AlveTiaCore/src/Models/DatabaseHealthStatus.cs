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
