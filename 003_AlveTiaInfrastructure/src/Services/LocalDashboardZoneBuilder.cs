using AlveTia.Core.Models;
using AlveTia.Core.Models.Obnefen;

namespace AlveTia.Infrastructure.Services;

/// <summary>How good or bad a dashboard figure is; picks its CSS tone and accent.</summary>
public enum DashboardTone
{
    Ok,
    Positive,
    Info,
    Warning,
    Danger
}

/// <summary>One device line of the local dashboard's device table.</summary>
public sealed class DashboardDeviceRow
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ZoneName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public bool IsOnline { get; set; }
    public bool IsStale { get; set; }
    public DateTime? LastUpdate { get; set; }
    public double TotalWatts { get; set; }
    public double WattsA { get; set; }
    public double WattsB { get; set; }
    public double WattsC { get; set; }
    public double? Temperature { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public bool PhaseImbalance { get; set; }
}

/// <summary>A zone with the latest readings of its own devices, its online pool workers and its sub-zones.</summary>
public sealed record ZoneStats(Zone Zone, IReadOnlyList<ObnefenReading> Readings, int OnlineWorkers, IReadOnlyList<ZoneStats> SubZones);

/// <summary>What the zone rows are measured against: the time, freshness limits, aisle sensors, effective power and miners.</summary>
public sealed class LocalDashboardZoneOptions
{
    public DateTime NowUtc { get; set; }
    public TimeSpan StaleThreshold { get; set; }
    public string? HotAisleDeviceName { get; set; }
    public string? ColdAisleDeviceName { get; set; }
    public bool EnvironmentMonitoringEnabled { get; set; }
    public IReadOnlyDictionary<int, EffectiveZonePower> EffectiveZones { get; set; } = new Dictionary<int, EffectiveZonePower>();
    public IReadOnlyList<AsicFleetMinerState> ScanMiners { get; set; } = [];
    public TimeSpan ScanMinerFreshness { get; set; }
}

/// <summary>A zone as the dashboard shows it, with its sub-zones.</summary>
public sealed class LocalDashboardZoneRow
{
    public required Zone Zone { get; init; }
    public double Watts { get; init; }
    public PowerSourceKind SourceKind { get; init; }
    public double AmpsA { get; init; }
    public double AmpsB { get; init; }
    public double AmpsC { get; init; }
    /// <summary>The busiest phase's current as a share of the breaker; null without a breaker rating.</summary>
    public double? LoadPercent { get; init; }
    public int DeviceCount { get; init; }
    public int OnlineDevices { get; init; }
    public int StaleDevices { get; init; }
    public double? HotAisleTemperature { get; init; }
    public double? ColdAisleTemperature { get; init; }
    public int OnlineWorkers { get; init; }
    public int TotalWorkers { get; init; }
    public int OnlineMiners { get; init; }
    public double MinerHashrateThs { get; init; }
    public IReadOnlyList<LocalDashboardZoneRow> SubZones { get; init; } = [];
}

/// <summary>
/// Turns zone stats into dashboard rows. A zone with its own meters shows what they read (their
/// meters cover the whole subtree, as in EnergyScopeMap); a zone without sums its sub-zones; an
/// effective-power figure for the zone takes precedence over both.
/// </summary>
public static class LocalDashboardZoneBuilder
{
    public static List<LocalDashboardZoneRow> Build(
        List<ZoneStats> zoneStats,
        Dictionary<int, ObnefenReading> readingsByDeviceId,
        List<Worker> workers,
        LocalDashboardZoneOptions options)
        => zoneStats.Select(stats => BuildRow(stats, readingsByDeviceId, workers, options)).ToList();

    private static LocalDashboardZoneRow BuildRow(
        ZoneStats stats,
        Dictionary<int, ObnefenReading> readingsByDeviceId,
        List<Worker> workers,
        LocalDashboardZoneOptions options)
    {
        var subRows = stats.SubZones.Select(sub => BuildRow(sub, readingsByDeviceId, workers, options)).ToList();
        var fresh = stats.Readings.Where(reading => IsFresh(reading.Timestamp, options.NowUtc, options.StaleThreshold)).ToList();
        var online = fresh.Where(reading => reading.IsOnline).ToList();
        var ownMetered = stats.Readings.Count > 0;

        var watts = ownMetered ? online.Sum(r => r.WattsTotal) : subRows.Sum(r => r.Watts);
        var (ampsA, ampsB, ampsC) = ownMetered
            ? (online.Sum(r => r.AmpsA), online.Sum(r => r.AmpsB), online.Sum(r => r.AmpsC))
            : (subRows.Sum(r => r.AmpsA), subRows.Sum(r => r.AmpsB), subRows.Sum(r => r.AmpsC));
        var sourceKind = ownMetered || subRows.Any(r => r.SourceKind != PowerSourceKind.Unavailable)
            ? PowerSourceKind.Measured
            : PowerSourceKind.Unavailable;
        if (options.EffectiveZones.TryGetValue(stats.Zone.Id, out var effective) && effective.HasValue)
        {
            (watts, ampsA, ampsB, ampsC, sourceKind) = (effective.Watts, effective.AmpsA, effective.AmpsB, effective.AmpsC, effective.SourceKind);
        }

        var zoneMiners = options.ScanMiners
            .Where(miner => miner.ZoneId == stats.Zone.Id
                && miner.ConnectionState == AsicMinerConnectionState.Online
                && IsFresh(miner.LastSuccessfulSeenUtc, options.NowUtc, options.ScanMinerFreshness))
            .ToList();

        return new LocalDashboardZoneRow
        {
            Zone = stats.Zone,
            Watts = watts,
            SourceKind = sourceKind,
            AmpsA = ampsA,
            AmpsB = ampsB,
            AmpsC = ampsC,
            LoadPercent = stats.Zone.BreakerAmps > 0 ? Math.Max(ampsA, Math.Max(ampsB, ampsC)) / stats.Zone.BreakerAmps * 100 : null,
            DeviceCount = stats.Zone.Devices.Count(device => device.Enabled) + subRows.Sum(r => r.DeviceCount),
            OnlineDevices = online.Count + subRows.Sum(r => r.OnlineDevices),
            StaleDevices = stats.Readings.Count - fresh.Count + subRows.Sum(r => r.StaleDevices),
            HotAisleTemperature = AisleTemperature(stats, options.HotAisleDeviceName, readingsByDeviceId, options),
            ColdAisleTemperature = AisleTemperature(stats, options.ColdAisleDeviceName, readingsByDeviceId, options),
            OnlineWorkers = stats.OnlineWorkers + subRows.Sum(r => r.OnlineWorkers),
            TotalWorkers = workers.Count(worker => worker.ZoneId == stats.Zone.Id) + subRows.Sum(r => r.TotalWorkers),
            OnlineMiners = zoneMiners.Count + subRows.Sum(r => r.OnlineMiners),
            MinerHashrateThs = zoneMiners.Sum(miner => miner.HashrateThs ?? 0) + subRows.Sum(r => r.MinerHashrateThs),
            SubZones = subRows
        };
    }

    /// <summary>The fresh temperature of the zone's device with the aisle sensor's name, when environment monitoring is on.</summary>
    private static double? AisleTemperature(
        ZoneStats stats,
        string? deviceName,
        Dictionary<int, ObnefenReading> readingsByDeviceId,
        LocalDashboardZoneOptions options)
    {
        if (!options.EnvironmentMonitoringEnabled || string.IsNullOrWhiteSpace(deviceName))
        {
            return null;
        }

        var device = stats.Zone.Devices.FirstOrDefault(d => string.Equals(d.Name, deviceName, StringComparison.OrdinalIgnoreCase));
        return device is not null
            && readingsByDeviceId.TryGetValue(device.Id, out var reading)
            && IsFresh(reading.Timestamp, options.NowUtc, options.StaleThreshold)
                ? reading.Temperature
                : null;
    }

    private static bool IsFresh(DateTime timestamp, DateTime nowUtc, TimeSpan threshold)
        => timestamp != default && ApiService.GetAge(nowUtc, timestamp) <= threshold;
}
