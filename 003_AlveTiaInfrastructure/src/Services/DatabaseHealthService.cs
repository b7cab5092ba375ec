using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Checks the database file at start-up, moves a damaged one aside and copies what can still be
/// read into a new database. It runs before the program's host exists, so it needs nothing injected
/// and opens its own connections (unpooled, so no file stays open after a call).
/// </summary>
public class DatabaseHealthService : IDatabaseHealthService
{
    /// <summary>How many integrity_check messages the operator is shown.</summary>
    private const int ReportedProblemCount = 3;

    /// <summary>SQLite's primary result code for a damaged database file.</summary>
    private const int SqliteCorrupt = 11;

    public async Task<DatabaseHealthResult> CheckHealthAsync(string databasePath, CancellationToken cancellationToken = default)
    {
        var result = new DatabaseHealthResult { DatabasePath = databasePath };
        if (!File.Exists(databasePath))
        {
            result.Status = DatabaseHealthStatus.Healthy;
            result.Message = "There is no database file yet; a new database will be created.";
            return result;
        }

        try
        {
            await using var connection = new SqliteConnection(ConnectionString(databasePath, SqliteOpenMode.ReadOnly));
            await connection.OpenAsync(cancellationToken);
            var problems = await ReadIntegrityProblemsAsync(connection, cancellationToken);
            if (problems.Count > 0)
            {
                result.Status = DatabaseHealthStatus.Malformed;
                result.Message = $"The database failed its integrity check: {string.Join("; ", problems)}.";
                return result;
            }

            await using var context = CreateContext(databasePath);
            var (tables, columns) = await SqliteSchemaComparer.FindMissingAsync(
                connection, SqliteSchemaComparer.GetRelationalModel(context), cancellationToken);
            if (tables.Count > 0 || columns.Count > 0)
            {
                result.Status = DatabaseHealthStatus.NeedsCompatibilityUpgrade;
                result.Message = $"The database is intact but was made by an older version of AlveTia; it lacks {DescribeMissing(tables, columns)}. "
                    + "These will be added and the existing data kept.";
                return result;
            }

            result.Status = DatabaseHealthStatus.Healthy;
            result.Message = "The database passed its integrity check and matches the current schema.";
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == SqliteCorrupt)
        {
            // The check itself stopped on damage; what is still readable is for recovery to find.
            result.Status = DatabaseHealthStatus.Malformed;
            result.Message = $"The database is damaged and could not be checked to the end: {exception.Message}";
        }
        catch (SqliteException exception)
        {
            result.Status = DatabaseHealthStatus.Unrecoverable;
            result.Message = $"The file could not be opened as an SQLite database: {exception.Message}";
        }

        return result;
    }

    public Task<DatabaseQuarantineResult> QuarantineAsync(string databasePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(databasePath))
        {
            return Task.FromResult(new DatabaseQuarantineResult { Message = $"There is no database file at {databasePath} to move aside." });
        }

        // Pooled connections elsewhere in the program keep the file open, and Windows will not move an open file.
        SqliteConnection.ClearAllPools();
        var quarantinedPath = QuarantinePath(databasePath);
        var moved = new List<string>();
        try
        {
            // The -wal file holds committed pages not yet in the main file, so it must travel with it
            // under the matching name; a -wal left behind would be replayed into the next database.
            foreach (var suffix in new[] { string.Empty, "-wal", "-shm" })
            {
                if (File.Exists(databasePath + suffix))
                {
                    File.Move(databasePath + suffix, quarantinedPath + suffix);
                    moved.Add(suffix);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Put back what was moved, so a failed quarantine leaves the files as they were.
            foreach (var suffix in moved)
            {
                File.Move(quarantinedPath + suffix, databasePath + suffix);
            }

            return Task.FromResult(new DatabaseQuarantineResult { Message = $"The database could not be moved aside: {exception.Message}" });
        }

        return Task.FromResult(new DatabaseQuarantineResult
        {
            Success = true,
            QuarantinedPath = quarantinedPath,
            Message = $"The database files were moved to {quarantinedPath}.",
        });
    }

    public async Task<DatabaseRecoveryReport> RecoverReadableDataAsync(
        string quarantinedDatabasePath,
        string destinationDatabasePath,
        CancellationToken cancellationToken = default)
    {
        // Writing into an existing database could mix recovered rows with other data.
        if (File.Exists(destinationDatabasePath))
        {
            throw new IOException($"Recovery writes only into a new database, and {destinationDatabasePath} already exists.");
        }

        IRelationalModel model;
        await using (var context = CreateContext(destinationDatabasePath))
        {
            await context.Database.EnsureCreatedAsync(cancellationToken);
            model = SqliteSchemaComparer.GetRelationalModel(context);
        }

        var report = new DatabaseRecoveryReport();
        await using var source = new SqliteConnection(ConnectionString(quarantinedDatabasePath, SqliteOpenMode.ReadOnly));
        await using var destination = new SqliteConnection(ConnectionString(destinationDatabasePath, SqliteOpenMode.ReadWrite));
        await destination.OpenAsync(cancellationToken);
        HashSet<string> sourceTables;
        try
        {
            await source.OpenAsync(cancellationToken);
            sourceTables = await SqliteSchemaComparer.ReadTableNamesAsync(source, cancellationToken);
        }
        catch (SqliteException)
        {
            // Without its list of tables nothing in the file can be found.
            report.FailedTables.AddRange(model.Tables.Select(table => table.Name));
            return report;
        }

        foreach (var table in model.Tables.Where(table => sourceTables.Contains(table.Name)))
        {
            var (copied, failed) = await CopyTableAsync(source, destination, table, cancellationToken);
            report.RecoveredRowsByTable[table.Name] = copied;
            if (failed)
            {
                report.FailedTables.Add(table.Name);
            }
        }

        return report;
    }

    /// <summary>
    /// Copies a table's rows in file order, for the columns both files have, until the end or the
    /// first error. Rows copied before an error are kept.
    /// </summary>
    private static async Task<(int Copied, bool Failed)> CopyTableAsync(
        SqliteConnection source,
        SqliteConnection destination,
        ITable table,
        CancellationToken cancellationToken)
    {
        var copied = 0;
        await using var transaction = (SqliteTransaction)await destination.BeginTransactionAsync(cancellationToken);
        try
        {
            var sourceColumns = await SqliteSchemaComparer.ReadColumnNamesAsync(source, table.Name, cancellationToken);
            var shared = table.Columns.Where(column => sourceColumns.Contains(column.Name)).ToList();
            // A NOT NULL column the damaged file lacks (it predates the column) gets the value an upgrade would give it.
            var defaulted = table.Columns.Where(column => !column.IsNullable && !sourceColumns.Contains(column.Name)).ToList();

            await using var read = source.CreateCommand();
            read.CommandText = $"SELECT {string.Join(", ", shared.Select(column => SqliteSchemaComparer.Quote(column.Name)))} "
                + $"FROM {SqliteSchemaComparer.Quote(table.Name)}";
            await using var insert = destination.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = $"INSERT INTO {SqliteSchemaComparer.Quote(table.Name)} "
                + $"({string.Join(", ", shared.Concat(defaulted).Select(column => SqliteSchemaComparer.Quote(column.Name)))}) "
                + $"VALUES ({string.Join(", ", shared.Select((_, i) => $"$p{i}").Concat(defaulted.Select(SqliteSchemaComparer.DefaultLiteral)))})";
            var parameters = shared.Select((_, i) => insert.Parameters.Add(new SqliteParameter($"$p{i}", DBNull.Value))).ToList();

            await using var reader = await read.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                for (var i = 0; i < parameters.Count; i++)
                {
                    parameters[i].Value = reader.GetValue(i);
                }

                await insert.ExecuteNonQueryAsync(cancellationToken);
                copied++;
            }

            await transaction.CommitAsync(cancellationToken);
            return (copied, false);
        }
        catch (SqliteException)
        {
            await transaction.CommitAsync(cancellationToken);
            return (copied, true);
        }
    }

    private static string DescribeMissing(IReadOnlyList<ITable> tables, IReadOnlyList<IColumn> columns)
    {
        var parts = new List<string>();
        if (tables.Count > 0)
        {
            parts.Add($"the table(s) {string.Join(", ", tables.Select(table => table.Name))}");
        }

        if (columns.Count > 0)
        {
            parts.Add($"the column(s) {string.Join(", ", columns.Select(column => $"{column.Table.Name}.{column.Name}"))}");
        }

        return string.Join(" and ", parts);
    }

    /// <summary>
    /// Next to the file, named after it with a UTC timestamp (alvetia.corrupt-20261213T150000Z.db),
    /// numbered when two quarantines fall in the same second.
    /// </summary>
    private static string QuarantinePath(string databasePath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(databasePath))!;
        var stem = $"{Path.GetFileNameWithoutExtension(databasePath)}.corrupt-"
            + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var extension = Path.GetExtension(databasePath);
        var path = Path.Combine(folder, stem + extension);
        for (var number = 2; File.Exists(path); number++)
        {
            path = Path.Combine(folder, $"{stem}-{number}{extension}");
        }

        return path;
    }

    /// <summary>
    /// Unpooled, so the file can be moved once a call returns. Foreign keys stay off so recovered
    /// rows are copied whatever the table order and even when the rows they point to were lost.
    /// </summary>
    private static string ConnectionString(string databasePath, SqliteOpenMode mode) =>
        new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = mode, Pooling = false, ForeignKeys = false }.ToString();

    private static TalraRaDbContext CreateContext(string databasePath) =>
        new(new DbContextOptionsBuilder<TalraRaDbContext>()
            .UseSqlite(ConnectionString(databasePath, SqliteOpenMode.ReadWriteCreate))
            .Options);

    /// <summary>The first messages of PRAGMA integrity_check, or none when it answers "ok".</summary>
    private static async Task<List<string>> ReadIntegrityProblemsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        var messages = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (messages.Count < ReportedProblemCount && await reader.ReadAsync(cancellationToken))
        {
            messages.Add(reader.GetString(0));
        }

        return messages is ["ok"] ? [] : messages;
    }
}
