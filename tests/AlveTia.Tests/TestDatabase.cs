using AlveTia.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTia.Tests;

/// <summary>
/// A SQLite database file in a temp folder, created with EnsureCreated, behind a service provider
/// registered as the program registers it (scoped context plus context factory).
/// </summary>
public sealed class TestDatabase : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "alvetia-tests", Guid.NewGuid().ToString("N"));

    public TestDatabase(Action<IServiceCollection>? configure = null)
    {
        Directory.CreateDirectory(_folder);
        DatabasePath = Path.Combine(_folder, "alvetia.db");
        var services = new ServiceCollection();
        services.AddLogging();
        Action<DbContextOptionsBuilder> options = builder => builder.UseSqlite($"Data Source={DatabasePath};Pooling=False");
        services.AddDbContextFactory<TalraRaDbContext>(options, ServiceLifetime.Singleton);
        services.AddDbContext<TalraRaDbContext>(options, ServiceLifetime.Scoped);
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
        using var db = CreateContext();
        db.Database.EnsureCreated();
    }

    public string DatabasePath { get; }

    public ServiceProvider Services { get; }

    public TalraRaDbContext CreateContext() => Services.GetRequiredService<IDbContextFactory<TalraRaDbContext>>().CreateDbContext();

    /// <summary>Adds the rows and saves them in one fresh context.</summary>
    public void Seed(params object[] rows)
    {
        using var db = CreateContext();
        db.AddRange(rows);
        db.SaveChanges();
    }

    public T Get<T>() where T : notnull => ActivatorUtilities.GetServiceOrCreateInstance<T>(Services);

    public void Dispose()
    {
        Services.Dispose();
        try
        {
            Directory.Delete(_folder, recursive: true);
        }
        catch (IOException)
        {
            // A file still held open is left for the OS to clean.
        }
    }
}
