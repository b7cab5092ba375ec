using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Brings a database made by an older AlveTia up to the current model in place, keeping every row:
/// missing tables are created as EnsureCreated would make them and missing columns are added.
/// EnsureCreated alone leaves a database that already has tables untouched, and there are no
/// migrations, hence this service.
/// </summary>
public class LegacyDatabaseCompatibilityService : IDatabaseCompatibilityService
{
    public async Task EnsureCompatibleAsync(TalraRaDbContext dbContext, CancellationToken cancellationToken = default)
    {
        // A database that does not exist yet (or has no tables) gets the whole schema at once.
        if (await dbContext.Database.EnsureCreatedAsync(cancellationToken))
        {
            return;
        }

        await dbContext.Database.OpenConnectionAsync(cancellationToken);
        try
        {
            var connection = dbContext.Database.GetDbConnection();
            var (tables, columns) = await SqliteSchemaComparer.FindMissingAsync(
                connection, SqliteSchemaComparer.GetRelationalModel(dbContext), cancellationToken);
            if (tables.Count == 0 && columns.Count == 0)
            {
                return;
            }

            var statements = CreateTableStatements(dbContext, tables).Concat(columns.Select(AddColumnStatement)).ToList();

            // One transaction, so an upgrade that fails part way leaves the old schema as it was.
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
            foreach (var statement in statements)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = statement;
                await command.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            await dbContext.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// The CREATE TABLE and CREATE INDEX statements EnsureCreated would run, for the given tables
    /// only. They come from the same model differ and SQL generator EnsureCreated uses, so a table
    /// added here is the table a new database would have.
    /// </summary>
    private static IEnumerable<string> CreateTableStatements(TalraRaDbContext dbContext, IReadOnlyList<ITable> tables)
    {
        if (tables.Count == 0)
        {
            return [];
        }

        var names = tables.Select(table => table.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var model = dbContext.GetService<IDesignTimeModel>().Model;
        var operations = dbContext.GetService<IMigrationsModelDiffer>()
            .GetDifferences(null, model.GetRelationalModel())
            .Where(operation => operation is CreateTableOperation create && names.Contains(create.Name)
                || operation is CreateIndexOperation index && names.Contains(index.Table))
            .ToList();
        return dbContext.GetService<IMigrationsSqlGenerator>()
            .Generate(operations, model)
            .Select(command => command.CommandText);
    }

    /// <summary>
    /// SQLite refuses to add a NOT NULL column without a default, since existing rows need a value;
    /// they get the default of the column's type.
    /// </summary>
    private static string AddColumnStatement(IColumn column)
    {
        var constraint = column.IsNullable ? string.Empty : $" NOT NULL DEFAULT {SqliteSchemaComparer.DefaultLiteral(column)}";
        return $"ALTER TABLE {SqliteSchemaComparer.Quote(column.Table.Name)} ADD COLUMN "
            + $"{SqliteSchemaComparer.Quote(column.Name)} {column.StoreType}{constraint}";
    }
}
