/*
 * Database upkeep: size metrics, a growth forecast for a retention period in days, pruning of
 * older data, compaction and backup.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IStorageService
{
    Task<StorageMetrics> GetDatabaseMetricsAsync();
    Task<StorageForecast> GetStorageForecastAsync(int retentionDays);
    Task<int> PruneDataAsync(DateTime olderThan);
    Task VacuumDatabaseAsync();
    Task BackupDatabaseAsync(string destinationPath);
}
