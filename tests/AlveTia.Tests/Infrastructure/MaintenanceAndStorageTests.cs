/*
 * Covers three services. MaintenanceService windows start, are found while active and can be ended
 * only once. StorageService forecasting, pruning, backup and vacuum run on rows in a TestDatabase.
 * DeviceStateService merges power and temperature readings per device in memory. Storage rows are
 * timed back from DateTime.UtcNow so their age against the retention cutoff is known.
 */
using AlveTia.Core.Models;
using AlveTia.Core.Models.Obnefen;
using AlveTia.Infrastructure.Services;
using Microsoft.Data.Sqlite;

namespace AlveTia.Tests.Infrastructure;

public class MaintenanceAndStorageTests : IDisposable
{
    private readonly TestDatabase _database = new();

    public void Dispose() => _database.Dispose();

    [Fact]
    public async Task AMaintenanceWindowIsFoundWhileActiveAndNotAfterItsEnd()
    {
        var maintenance = _database.Get<MaintenanceService>();

        // The pool 7 window runs for an hour, while the zone window gets a negative duration, so
        // it is over as soon as it starts and is never active.
        var window = await maintenance.StartMaintenanceAsync(MaintenanceScope.MiningPool, 7, "Pool 7", TimeSpan.FromHours(1), "Firmware");
        await maintenance.StartMaintenanceAsync(MaintenanceScope.Zone, 7, "Hall", TimeSpan.FromMinutes(-1), "Already over");

        // A lookup with MaintenanceScope.Pool finds the window started under MiningPool for the
        // same id.
        Assert.Equal(window.Id, (await maintenance.FindActiveWindowAsync(MaintenanceScope.Pool, 7))!.Id);
        // The expired zone window is not returned, and id 8 has no window at all.
        Assert.Null(await maintenance.FindActiveWindowAsync(MaintenanceScope.Zone, 7));
        Assert.Null(await maintenance.FindActiveWindowAsync(MaintenanceScope.MiningPool, 8));
        Assert.Single(await maintenance.GetActiveWindowsAsync());

        // Ending succeeds once; a second end of the same window reports false.
        Assert.True(await maintenance.EndMaintenanceAsync(window.Id, "ops"));
        Assert.False(await maintenance.EndMaintenanceAsync(window.Id, "ops"));
        Assert.Null(await maintenance.FindActiveWindowAsync(MaintenanceScope.MiningPool, 7));
        // The recent list still holds both windows, the ended one and the expired one.
        Assert.Equal(2, (await maintenance.GetRecentWindowsAsync()).Count);
    }

    [Fact]
    public async Task Storage_ForecastsFromTheHistoryAndPrunesWhatIsOlderThanTheRetention()
    {
        var now = DateTime.UtcNow;
        // One sample per day, each 12 hours past a whole day back, so day 6 is 6.5 days old and
        // day 7 is 7.5 days old, clear of the 7-day cutoff either way.
        _database.Seed(Enumerable.Range(0, 30).Select(day => (object)new Sample5s { DeviceId = 1, Timestamp = now.AddDays(-day).AddHours(-12) }).ToArray());
        // A 40-day-old price sample is the oldest row, which gives the 40 observed history days
        // asserted below.
        _database.Seed(new PriceSample { Zone = "LZ_NORTH", TimestampUtc = now.AddDays(-40) });
        var storage = _database.Get<StorageService>();

        var forecast = await storage.GetStorageForecastAsync(retentionDays: 7);

        var samples = forecast.TopContributors.Single(table => table.Name == "Samples5s");
        // Days 7 to 29 are older than the retention: 23 of the 30 rows.
        Assert.Equal((30, 23), (samples.RecordCount, samples.PruneEligibleRows));
        Assert.Equal(40, forecast.ObservedHistoryDays, 0);
        Assert.Equal(7, forecast.RetentionDays);
        Assert.True((await storage.GetDatabaseMetricsAsync()).LogicalSizeBytes > 0);

        // The first prune removes the 23 old samples plus the old price sample, 24 rows; the
        // second finds nothing, leaving the seven newest samples.
        Assert.Equal(24, await storage.PruneDataAsync(now.AddDays(-7)));
        Assert.Equal(0, await storage.PruneDataAsync(now.AddDays(-7)));
        using var db = _database.CreateContext();
        Assert.Equal(7, db.Samples5s.Count());
    }

    [Fact]
    public async Task Storage_BacksUpAReadableCopyAndVacuums()
    {
        _database.Seed(new Device { Name = "Meter A" });
        var storage = _database.Get<StorageService>();
        // The backup goes to a subfolder beside the database file.
        var backup = Path.Combine(Path.GetDirectoryName(_database.DatabasePath)!, "backup", "copy.db");

        await storage.BackupDatabaseAsync(backup);
        await storage.VacuumDatabaseAsync();

        // Pooling is off so that disposing the connection closes the backup file.
        await using var connection = new SqliteConnection($"Data Source={backup};Pooling=False");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Name FROM Devices";
        // The copy, opened on its own, must still hold the seeded device after the source has been
        // vacuumed.
        Assert.Equal("Meter A", await command.ExecuteScalarAsync());
    }

    [Fact]
    public void DeviceState_KeepsTheLatestReadingAndAddsTemperatureOnlyReadings()
    {
        var state = new DeviceStateService();
        var updates = new List<int>();
        state.ReadingUpdated += reading => updates.Add(reading.DeviceId);

        state.UpdateReading(3, new ObnefenReading { WattsTotal = 900 });
        state.UpdateReading(3, new ObnefenReading { WattsTotal = 1200 });
        // The temperature merges into device 3's existing reading; device 9 has no reading yet, so
        // one is created for it.
        state.UpdateTemperature(3, 31.5);
        state.UpdateTemperature(9, 22);

        Assert.Equal(1200, state.GetReading(3)!.WattsTotal);
        Assert.Equal(31.5, state.GetReading(3)!.Temperature);
        Assert.Equal(22, state.GetReading(9)!.Temperature);
        Assert.Equal(2, state.GetAllReadings().Count());
        // Every update, power or temperature, raises the event: four events, three of them for
        // device 3.
        Assert.Equal(new[] { 3, 3, 3, 9 }, updates);
        Assert.Null(state.GetReading(4));
    }
}
