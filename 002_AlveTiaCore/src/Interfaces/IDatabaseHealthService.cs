/*
 * Checks a database file's health and quarantines it. It then recovers readable data from the
 * quarantined file into a separate destination path.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IDatabaseHealthService
{
    Task<DatabaseHealthResult> CheckHealthAsync(string databasePath, CancellationToken cancellationToken = default);

    Task<DatabaseQuarantineResult> QuarantineAsync(string databasePath, CancellationToken cancellationToken = default);

    Task<DatabaseRecoveryReport> RecoverReadableDataAsync(
        string quarantinedDatabasePath,
        string destinationDatabasePath,
        CancellationToken cancellationToken = default);
}
