/*
 * Defines the entity model behind the program's stored data, with one set per entity type: site
 * configuration, zones, devices and containers, time-series samples and rollups, mining pools and
 * workers, alerts and the logbook, reports, and fan automation. OnModelCreating adds the
 * relationships and delete rules that naming conventions alone would not give, plus one unique
 * index.
 */
using Microsoft.EntityFrameworkCore;
using AlveTia.Core.Models;

namespace AlveTia.Infrastructure.Data;

/// <summary>
/// The program's SQLite database. The schema is made by Database.EnsureCreated from this model.
/// </summary>
public class TalraRaDbContext : DbContext
{
    /// <summary>
    /// The options come from whoever builds the context, normally the dependency-injection
    /// registration, and they carry the provider and the connection; nothing is configured in this
    /// class.
    /// </summary>
    public TalraRaDbContext(DbContextOptions<TalraRaDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set is an expression-bodied call to Set, so no field backs it, and every entity type
    /// listed here becomes part of the model.
    /// </summary>
    public DbSet<SiteSettings> SiteSettings => Set<SiteSettings>();
    public DbSet<ScanRange> ScanRanges => Set<ScanRange>();
    public DbSet<Zone> Zones => Set<Zone>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<Container> Containers => Set<Container>();
    public DbSet<PduOutletConfig> PduOutletConfigs => Set<PduOutletConfig>();

    public DbSet<Sample5s> Samples5s => Set<Sample5s>();
    public DbSet<Rollup1m> Rollups1m => Set<Rollup1m>();
    public DbSet<EffectivePowerSample> EffectivePowerSamples => Set<EffectivePowerSample>();
    public DbSet<EnergyRollup> EnergyRollups => Set<EnergyRollup>();
    public DbSet<EnvironmentalSample> EnvironmentalSamples => Set<EnvironmentalSample>();
    public DbSet<PriceSample> PriceSamples => Set<PriceSample>();
    public DbSet<BtcPriceSample> BtcPriceSamples => Set<BtcPriceSample>();
    public DbSet<WeatherSample> WeatherSamples => Set<WeatherSample>();
    public DbSet<NegativePriceEvent> NegativePriceEvents => Set<NegativePriceEvent>();

    public DbSet<MiningPool> MiningPools => Set<MiningPool>();
    public DbSet<PoolHistory> PoolHistories => Set<PoolHistory>();
    public DbSet<Worker> Workers => Set<Worker>();
    public DbSet<WorkerZoneAssignmentRule> WorkerZoneAssignmentRules => Set<WorkerZoneAssignmentRule>();

    public DbSet<AlertRule> AlertRules => Set<AlertRule>();
    public DbSet<AlertEvent> AlertEvents => Set<AlertEvent>();
    public DbSet<MaintenanceWindow> MaintenanceWindows => Set<MaintenanceWindow>();
    public DbSet<OperationsLogEntry> OperationsLogEntries => Set<OperationsLogEntry>();

    public DbSet<ScheduledReport> ScheduledReports => Set<ScheduledReport>();
    public DbSet<ReportRunRecord> ReportRuns => Set<ReportRunRecord>();

    public DbSet<GigaAirFanProfile> GigaAirFanProfiles => Set<GigaAirFanProfile>();
    public DbSet<GigaAirWeatherAutomationSettings> GigaAirWeatherAutomationSettings => Set<GigaAirWeatherAutomationSettings>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Settings own their scan ranges, and ScanRange has no navigation back to them; the
        // foreign key is left to convention. Deleting a settings row deletes its ranges too.
        modelBuilder.Entity<SiteSettings>()
            .HasMany(settings => settings.ScanRanges)
            .WithOne()
            .OnDelete(DeleteBehavior.Cascade);

        // Zones form a tree through ParentZoneId. With ClientSetNull, deleting a zone sets
        // ParentZoneId to null only on child zones the context has loaded, which turns them into
        // roots; the database is given no set-null rule.
        modelBuilder.Entity<Zone>()
            .HasMany(zone => zone.SubZones)
            .WithOne()
            .HasForeignKey(zone => zone.ParentZoneId)
            .OnDelete(DeleteBehavior.ClientSetNull);

        // Devices follow the same rule: deleting a zone clears ZoneId on loaded devices and keeps
        // the devices.
        modelBuilder.Entity<Device>()
            .HasOne(device => device.Zone)
            .WithMany(zone => zone.Devices)
            .HasForeignKey(device => device.ZoneId)
            .OnDelete(DeleteBehavior.ClientSetNull);

        // Only the container side has a navigation here. Deleting a container clears ContainerId
        // on loaded devices and does not delete them.
        modelBuilder.Entity<Container>()
            .HasMany(container => container.Devices)
            .WithOne()
            .HasForeignKey(device => device.ContainerId)
            .OnDelete(DeleteBehavior.ClientSetNull);

        // The aggregation service upserts rollups by these four columns and keys a dictionary on
        // them, so one row per scope and period is required.
        modelBuilder.Entity<EnergyRollup>()
            .HasIndex(rollup => new { rollup.Grain, rollup.ScopeKind, rollup.ScopeId, rollup.PeriodStartUtc })
            .IsUnique();
    }
}
