using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Database size, growth forecast and upkeep: pruning the archived history tables, VACUUM and
/// backup copies.
/// </summary>
public sealed class StorageService : IStorageService
{
    private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;
    private readonly ICloudHistoryArchiveService? _archive;

    public StorageService(IDbContextFactory<TalraRaDbContext> contextFactory, ICloudHistoryArchiveService? archive = null)
    {
        _contextFactory = contextFactory;
        _archive = archive;
    }

    /// <summary>
    /// The history tables that the cloud archive keeps, so pruning them locally loses nothing: each
    /// with the timestamps of its rows and a delete of the rows older than a cutoff.
    /// </summary>
    private static readonly HistoryTable[] s_historyTables =
    [
        new("Samples5s", db => db.Samples5s.Select(s => s.Timestamp), (db, before) => db.Samples5s.Where(s => s.Timestamp < before).ExecuteDeleteAsync()),
        new("Rollups1m", db => db.Rollups1m.Select(r => r.Timestamp), (db, before) => db.Rollups1m.Where(r => r.Timestamp < before).ExecuteDeleteAsync()),
        new("EffectivePowerSamples", db => db.EffectivePowerSamples.Select(s => s.TimestampUtc), (db, before) => db.EffectivePowerSamples.Where(s => s.TimestampUtc < before).ExecuteDeleteAsync()),
        new("WeatherSamples", db => db.WeatherSamples.Select(s => s.TimestampUtc), (db, before) => db.WeatherSamples.Where(s => s.TimestampUtc < before).ExecuteDeleteAsync()),
        new("PriceSamples", db => db.PriceSamples.Select(s => s.TimestampUtc), (db, before) => db.PriceSamples.Where(s => s.TimestampUtc < before).ExecuteDeleteAsync()),
        new("BtcPriceSamples", db => db.BtcPriceSamples.Select(s => s.TimestampUtc), (db, before) => db.BtcPriceSamples.Where(s => s.TimestampUtc < before).ExecuteDeleteAsync()),
    ];

    /// <summary>
    /// File sizes of the database and its write-ahead log; logical size and reclaimable bytes come
    /// from the page counts (free pages are what VACUUM gives back).
    /// </summary>
    public async Task<StorageMetrics> GetDatabaseMetricsAsync()
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var path = DatabasePath(db);
        var pageSize = await PragmaAsync(db, "page_size");
        var pageCount = await PragmaAsync(db, "page_count");
        var freePages = await PragmaAsync(db, "freelist_count");
        return new StorageMetrics
        {
            DatabaseSizeBytes = File.Exists(path) ? new FileInfo(path).Length : 0,
            WalSizeBytes = File.Exists(path + "-wal") ? new FileInfo(path + "-wal").Length : 0,
            LogicalSizeBytes = (pageCount - freePages) * pageSize,
            ReclaimableBytes = freePages * pageSize
        };
    }

    /// <summary>
    /// Counts the history rows and those older than the retention, measures how many days of
    /// history are stored, and lets StorageForecastAdvisor project the growth.
    /// </summary>
    public async Task<StorageForecast> GetStorageForecastAsync(int retentionDays)
    {
        var metrics = await GetDatabaseMetricsAsync();
        var nowUtc = DateTime.UtcNow;
        var cutoff = nowUtc.AddDays(-Math.Max(retentionDays, 1));
        var counts = new Dictionary<string, int>();
        var eligible = new Dictionary<string, int>();
        DateTime? oldest = null;

        await using (var db = await _contextFactory.CreateDbContextAsync())
        {
            foreach (var table in s_historyTables)
            {
                var times = table.Times(db);
                counts[table.Name] = await times.CountAsync();
                eligible[table.Name] = await times.CountAsync(time => time < cutoff);
                var tableOldest = await times.MinAsync(time => (DateTime?)time);
                if (tableOldest < oldest || oldest is null)
                {
                    oldest = tableOldest;
                }
            }
        }

        var archiveStatus = _archive is null ? null : await _archive.GetStatusAsync();
        var observedDays = oldest.HasValue ? (nowUtc - oldest.Value).TotalDays : 0;
        return StorageForecastAdvisor.Build(metrics, counts, eligible, observedDays, retentionDays, archiveStatus);
    }

    public async Task<int> PruneDataAsync(DateTime olderThan)
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var removed = 0;
        foreach (var table in s_historyTables)
        {
            removed += await table.DeleteOlderThan(db, olderThan);
        }

        return removed;
    }

    public async Task VacuumDatabaseAsync()
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        await db.Database.ExecuteSqlRawAsync("VACUUM");
    }

    /// <summary>
    /// Copies the database through SQLite's online backup, so a consistent copy is made while the
    /// program keeps writing.
    /// </summary>
    public async Task BackupDatabaseAsync(string destinationPath)
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var source = (SqliteConnection)db.Database.GetDbConnection();
        await source.OpenAsync();
        await using var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destinationPath, Pooling = false }.ToString());
        await destination.OpenAsync();
        source.BackupDatabase(destination);
    }

    private static string DatabasePath(TalraRaDbContext db)
        => new SqliteConnectionStringBuilder(db.Database.GetConnectionString()).DataSource;

    private static async Task<long> PragmaAsync(TalraRaDbContext db, string name)
    {
        var connection = db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync();
        }

        await using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA {name}";
        return Convert.ToInt64(await command.ExecuteScalarAsync());
    }

    private sealed record HistoryTable(
        string Name,
        Func<TalraRaDbContext, IQueryable<DateTime>> Times,
        Func<TalraRaDbContext, DateTime, Task<int>> DeleteOlderThan);
}
