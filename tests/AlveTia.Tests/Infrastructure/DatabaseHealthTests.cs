/*
 * Exercises the database health service on real SQLite files: a healthy one, one with a zeroed
 * page, one with a dropped table and column, a missing path and a text file. The damaged case runs
 * the service's full sequence. It checks the file, quarantines it, then recovers readable rows
 * from the quarantined copy into a fresh file at the original path. The schema case checks that
 * the compatibility service repairs what the health check reports.
 */
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;
using AlveTia.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace AlveTia.Tests.Infrastructure;

public class DatabaseHealthTests : IDisposable
{
    /// <summary>
    /// A fresh database for each test instance, disposed with the test class; the health service
    /// takes no dependencies.
    /// </summary>
    private readonly TestDatabase _database = new();
    private readonly DatabaseHealthService _health = new();

    public void Dispose() => _database.Dispose();

    /// <summary>
    /// The directory of the test database, used to place extra files beside it.
    /// </summary>
    private string Folder => Path.GetDirectoryName(_database.DatabasePath)!;

    [Fact]
    public async Task CurrentDatabase_IsHealthy()
    {
        _database.Seed(new Zone { Name = "Hall A" });

        var result = await _health.CheckHealthAsync(_database.DatabasePath);

        Assert.Equal(DatabaseHealthStatus.Healthy, result.Status);
    }

    [Fact]
    public async Task DamagedDatabase_IsDetected_Quarantined_AndItsReadableRowsRecovered()
    {
        _database.Seed(new Zone { Name = "Hall A" }, new Zone { Name = "Hall B" });
        // Two thousand log rows of more than 200 characters each spread the log table across many
        // pages after the zone rows.
        _database.Seed(Enumerable.Range(0, 2000)
            .Select(i => (object)new OperationsLogEntry { Author = "ops", Message = $"entry {i} " + new string('x', 200) })
            .ToArray());
        // The zones sit in the first pages; zero one page in the middle, inside the log table.
        var bytes = File.ReadAllBytes(_database.DatabasePath);
        // Half the file length rounded down to a 4096-byte page boundary; for a file of 1,000,000
        // bytes that is 244 pages halved to 122, at offset 499,712.
        var page = bytes.Length / 4096 / 2 * 4096;
        Array.Clear(bytes, page, 4096);
        File.WriteAllBytes(_database.DatabasePath, bytes);
        // An empty WAL beside the file lets the test check that quarantine moves the WAL together
        // with the database.
        File.WriteAllBytes(_database.DatabasePath + "-wal", []);

        var health = await _health.CheckHealthAsync(_database.DatabasePath);
        var quarantine = await _health.QuarantineAsync(_database.DatabasePath);
        var report = await _health.RecoverReadableDataAsync(quarantine.QuarantinedPath, _database.DatabasePath);

        Assert.Equal(DatabaseHealthStatus.Malformed, health.Status);
        Assert.True(quarantine.Success);
        Assert.Matches(@"alvetia\.corrupt-\d{8}T\d{6}Z\.db$", quarantine.QuarantinedPath);
        Assert.True(File.Exists(quarantine.QuarantinedPath + "-wal"));
        Assert.False(File.Exists(_database.DatabasePath + "-wal"));
        // Both zones come back, while the log table is listed as failed and only part of its rows
        // are recovered, at least one and fewer than all.
        Assert.Equal(2, report.RecoveredRowsByTable["Zones"]);
        Assert.Equal(["OperationsLogEntries"], report.FailedTables);
        Assert.InRange(report.RecoveredRowsByTable["OperationsLogEntries"], 1, 1999);
        using var recovered = _database.CreateContext();
        Assert.Equal(report.RecoveredRowsByTable["OperationsLogEntries"], recovered.OperationsLogEntries.Count());
    }

    [Fact]
    public async Task OldSchema_IsReportedAndBroughtUpToDate_KeepingItsRows()
    {
        _database.Seed(new Zone { Name = "Hall A", BreakerAmps = 400 });
        // Removes a whole table and one column, so the health check has both kinds of gap to
        // report.
        Execute(_database.DatabasePath, "DROP TABLE \"AlertEvents\"; ALTER TABLE \"Zones\" DROP COLUMN \"Name\";");

        var before = await _health.CheckHealthAsync(_database.DatabasePath);
        using (var db = _database.CreateContext())
        {
            await new LegacyDatabaseCompatibilityService().EnsureCompatibleAsync(db);
        }

        var after = await _health.CheckHealthAsync(_database.DatabasePath);

        Assert.Equal(DatabaseHealthStatus.NeedsCompatibilityUpgrade, before.Status);
        Assert.Contains("AlertEvents", before.Message);
        Assert.Contains("Zones.Name", before.Message);
        Assert.Equal(DatabaseHealthStatus.Healthy, after.Status);
        using var upgraded = _database.CreateContext();
        var zone = Assert.Single(upgraded.Zones);
        // The zone keeps its breaker rating, and the restored Name column reads as an empty
        // string.
        Assert.Equal((400.0, ""), (zone.BreakerAmps, zone.Name));
        // Inserting an alert shows that the dropped table exists again.
        upgraded.AlertEvents.Add(new AlertEvent { Message = "breaker trip" });
        upgraded.SaveChanges();
    }

    [Fact]
    public async Task MissingFile_IsHealthy_AndIsCreatedByEnsureCompatible()
    {
        var path = Path.Combine(Folder, "new.db");

        var result = await _health.CheckHealthAsync(path);
        // Pooling is off so that the connection lets go of the file when it is disposed.
        using (var db = new TalraRaDbContext(new DbContextOptionsBuilder<TalraRaDbContext>().UseSqlite($"Data Source={path};Pooling=False").Options))
        {
            await new LegacyDatabaseCompatibilityService().EnsureCompatibleAsync(db);
        }

        // A path with no file counts as healthy, and it still passes the check after
        // EnsureCompatibleAsync has created it.
        Assert.Equal(DatabaseHealthStatus.Healthy, result.Status);
        Assert.Equal(DatabaseHealthStatus.Healthy, (await _health.CheckHealthAsync(path)).Status);
    }

    [Fact]
    public async Task FileThatIsNotADatabase_IsUnrecoverable()
    {
        var path = Path.Combine(Folder, "notes.db");
        // 5000 bytes of plain text with no SQLite header.
        File.WriteAllText(path, new string('n', 5000));

        var result = await _health.CheckHealthAsync(path);

        Assert.Equal(DatabaseHealthStatus.Unrecoverable, result.Status);
        Assert.NotEmpty(result.Message);
    }

    private static void Execute(string path, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
