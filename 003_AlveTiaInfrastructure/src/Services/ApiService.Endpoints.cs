/*
 * Serves the integration REST routes that MapIntegrationEndpoints binds to private handlers. Each
 * handler first checks its query or body input and returns 400 before any service is touched. It
 * then opens a scope, resolves the database context or a repository or service, returns 404 for an
 * unknown id, and projects entities into anonymous or DTO shapes. The handlers share a few pieces:
 * ReadRange and Points for time-range queries, ReadSiteSettingsAsync for configuration,
 * ParseEnumName for enum query values, and fixed result helpers so that errors keep the same
 * wording. The zone endpoints also build a dashboard snapshot from live readings, workers and
 * effective power.
 */
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Api;
using AlveTia.Core.Models.Obnefen;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// The integration endpoints of the REST API (the catalog on the App's API page). Each handler is
/// a thin read or write over the Infrastructure services, one scope per request. Time ranges are
/// ISO date-times taken as UTC, the last 24 hours by default; timestamps go out as UTC.
/// </summary>
public partial class ApiService
{
    /// <summary>
    /// ReadRange uses this only when start is absent: start becomes end minus 24 hours, so a
    /// request with neither bound covers the 24 hours up to now.
    /// </summary>
    private static readonly TimeSpan s_defaultRange = TimeSpan.FromHours(24);

    /// <summary>
    /// The {id:int} constraint keeps non-numeric ids from matching any of these routes. Query
    /// values such as start, end and metric bind by parameter name, and a value that does not parse
    /// as its type is rejected during binding, before the handler runs.
    /// </summary>
    private void MapIntegrationEndpoints(IEndpointRouteBuilder app)
    {
        app.MapGet("/api/settings", GetSettingsAsync);

        app.MapGet("/api/site/energy", GetSiteEnergyAsync);
        app.MapGet("/api/site/history", GetSiteHistoryAsync);

        app.MapGet("/api/devices", GetDevicesAsync);
        app.MapGet("/api/devices/health", GetDevicesHealthAsync);
        // The literal route /api/devices/health is registered above this one, and "health" never
        // satisfies the int constraint, so the two routes cannot collide.
        app.MapGet("/api/devices/{id:int}", GetDeviceAsync);
        app.MapGet("/api/devices/{id:int}/health", GetDeviceHealthAsync);
        app.MapGet("/api/devices/{id:int}/history", GetDeviceHistoryAsync);
        app.MapGet("/api/devices/{id:int}/outlets", GetDeviceOutletsAsync);

        app.MapGet("/api/zones", GetZonesAsync);
        app.MapGet("/api/zones/{id:int}", GetZoneAsync);

        app.MapGet("/api/mining/pools", GetPoolsAsync);
        app.MapGet("/api/mining/workers", GetWorkersAsync);
        app.MapGet("/api/mining/pools/{id:int}/workers", GetPoolWorkersAsync);
        app.MapGet("/api/mining/pools/{id:int}/history", GetPoolHistoryAsync);
        app.MapGet("/api/mining/hashprice/history", GetHashPriceHistoryAsync);
        app.MapGet("/api/miners", GetMinersAsync);

        app.MapGet("/api/price", GetPriceAsync);
        app.MapGet("/api/price/history", GetPriceHistoryAsync);
        app.MapGet("/api/price/negative-events", GetNegativePriceEventsAsync);

        app.MapGet("/api/weather", GetWeatherAsync);
        app.MapGet("/api/weather/history", GetWeatherHistoryAsync);

        app.MapGet("/api/alerts/rules", GetAlertRulesAsync);
        app.MapGet("/api/alerts/events", GetAlertEventsAsync);

        app.MapGet("/api/operations/logbook", GetLogbookAsync);
        // POST and PUT bodies bind from JSON to the private request records. All of their fields
        // are nullable, so the handlers themselves decide between a missing field and a bad one.
        app.MapPost("/api/operations/logbook", CreateLogbookEntryAsync);
        app.MapPut("/api/operations/logbook/{id:int}", UpdateLogbookEntryAsync);
        app.MapPost("/api/operations/logbook/{id:int}/resolve", ResolveLogbookEntryAsync);

        app.MapGet("/api/usage", GetUsageAsync);
        app.MapGet("/api/usage/hourly", GetHourlyUsageAsync);
        app.MapGet("/api/usage/range", GetUsageRangeAsync);

        app.MapGet("/api/storage/metrics", GetStorageMetricsAsync);
        app.MapGet("/api/storage/forecast", GetStorageForecastAsync);

        // This is the only route that writes samples. Like the logbook routes above, the other
        // writes go to operator notes.
        app.MapPost("/api/environment", IngestEnvironmentReadingAsync);
    }

    // ---- Core and site -------------------------------------------------------------------

    /// <summary>
    /// The site configuration an integration may see: identity, clock, ports and feature switches,
    /// pricing zone and thresholds, weather units and coordinates. No secret, encrypted column or
    /// notification or cloud credential is ever listed here.
    /// </summary>
    private async Task<IResult> GetSettingsAsync()
    {
        // The scope lives until the handler returns, so the context and the services resolved from
        // it are disposed after the response object is built.
        using var scope = _serviceProvider.CreateScope();
        // When the table has no row, ReadSiteSettingsAsync returns a fresh SiteSettings, so this
        // endpoint answers with default values instead of a 404.
        var s = await ReadSiteSettingsAsync(scope.ServiceProvider.GetRequiredService<TalraRaDbContext>());
        return Results.Ok(new
        {
            s.SiteId,
            s.SiteName,
            s.TimeZoneId,
            s.RefreshRateSeconds,
            s.CostPerKwh,
            s.MaxSitePowerWatts,
            WebServer = new { Enabled = s.IsWebServerEnabled, Port = s.WebServerPort },
            Api = new { Enabled = s.ApiEnabled, Port = s.ApiPort },
            Pricing = new
            {
                Enabled = s.PricingEnabled,
                Provider = s.PricingProvider,
                Zone = s.PricingZone,
                PollIntervalMinutes = s.PricingPollIntervalMinutes,
                s.CurtailThreshold,
                s.ResumeThreshold,
                s.AmazingThreshold,
                s.NegativePriceThreshold,
                s.AutoCurtailEnabled,
                s.IsCurtailed
            },
            Weather = new { Enabled = s.WeatherEnabled, Units = s.WeatherUnits, Latitude = s.WeatherLatitude, Longitude = s.WeatherLongitude },
            BtcPrice = new { Enabled = s.BtcPriceEnabled, PollIntervalMinutes = s.BtcPricePollIntervalMinutes },
            Mqtt = new { Enabled = s.MqttEnabled, EmbeddedBrokerEnabled = s.MqttEmbeddedBrokerEnabled, Port = s.MqttPort },
            Notifications = new { s.EmailEnabled, s.TelegramEnabled, s.PushoverEnabled },
            s.EnvironmentMonitoringEnabled
        });
    }

    /// <summary>
    /// Returns the site's energy for the range as a single total.
    /// </summary>
    private async Task<IResult> GetSiteEnergyAsync(DateTime? start, DateTime? end)
    {
        // ReadRange gives null only when end is earlier than start. The property pattern unwraps
        // the nullable struct into range.
        if (ReadRange(start, end) is not { } range)
        {
            return ReversedRange();
        }

        using var scope = _serviceProvider.CreateScope();
        // The repository's figure is divided by 1000 for kilowatt-hours, so 2500 becomes Kwh 2.5.
        // The range is echoed back so the caller sees the bounds that were actually used, defaults
        // included.
        var wh = await scope.ServiceProvider.GetRequiredService<IHistoryRepository>().GetSiteEnergyAsync(range.Start, range.End);
        return Results.Ok(new { StartUtc = range.Start, EndUtc = range.End, Kwh = wh / 1000.0 });
    }

    private async Task<IResult> GetSiteHistoryAsync(DateTime? start, DateTime? end, string? metric)
    {
        if (ReadRange(start, end) is not { } range)
        {
            return ReversedRange();
        }

        using var scope = _serviceProvider.CreateScope();
        var history = scope.ServiceProvider.GetRequiredService<IHistoryRepository>();
        // The metric defaults to power and is matched without regard to case. Only the chosen
        // arm's repository call runs; an unknown name yields null and no query is made.
        var points = (metric ?? "power").ToLowerInvariant() switch
        {
            "power" => await history.GetSiteHistoryAsync(range.Start, range.End),
            "voltage" => await history.GetSiteVoltageHistoryAsync(range.Start, range.End),
            _ => null
        };
        // A null here means only that the metric name was unknown; an empty history is still a 200
        // with an empty list.
        return points is null ? BadMetric() : Results.Ok(Points(points));
    }

    // ---- Devices ---------------------------------------------------------------------------

    /// <summary>Every configured device with its latest live reading (null when none); never its DriverConfig.</summary>
    private async Task<IResult> GetDevicesAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        // All devices are read untracked and ordered by id, so the list order is stable between
        // calls.
        var devices = await LoadDevicesAsync(scope.ServiceProvider.GetRequiredService<TalraRaDbContext>());
        // The readings come from in-memory device state, not the database, so after a restart a
        // device has none until it is next polled.
        var readings = LatestReadings(scope.ServiceProvider.GetRequiredService<IDeviceStateService>());
        // GetValueOrDefault yields null for a device with no live reading, and DeviceView then
        // emits a null Reading object.
        return Results.Ok(devices.Select(device => DeviceView(device, readings.GetValueOrDefault(device.Id))).ToList());
    }

    private async Task<IResult> GetDeviceAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        // The id filter is applied in the query, so an unknown id gives an empty list and
        // FirstOrDefault gives null.
        var device = (await LoadDevicesAsync(scope.ServiceProvider.GetRequiredService<TalraRaDbContext>(), id)).FirstOrDefault();
        // The single-device path asks the state service for this id directly and does not pick the
        // newest reading with LatestReadings.
        return device is null
            ? DeviceNotFound(id)
            : Results.Ok(DeviceView(device, scope.ServiceProvider.GetRequiredService<IDeviceStateService>().GetReading(id)));
    }

    /// <summary>The health of every device with counts per status; the rule is <see cref="AssessDevice"/>.</summary>
    private async Task<IResult> GetDevicesHealthAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // The threshold is three refresh intervals with a floor of 30 s: RefreshRateSeconds 5
        // gives 15, raised to 30 s, while 20 gives 60 s.
        var staleAfter = StaleAfter(await ReadSiteSettingsAsync(db));
        var readings = LatestReadings(scope.ServiceProvider.GetRequiredService<IDeviceStateService>());
        // One instant is taken for the whole list so that every device's age is measured against
        // the same now.
        var nowUtc = DateTime.UtcNow;
        var health = (await LoadDevicesAsync(db))
            .Select(device => AssessDevice(device, readings.GetValueOrDefault(device.Id), nowUtc, staleAfter))
            .ToList();
        // Each DeviceHealth carries exactly one of the four status constants, so the four counts
        // always add up to the number of devices.
        int Count(string status) => health.Count(item => item.Status == status);
        return Results.Ok(new
        {
            StaleAfterSeconds = staleAfter.TotalSeconds,
            Online = Count(DeviceStatusOnline),
            Stale = Count(DeviceStatusStale),
            Offline = Count(DeviceStatusOffline),
            NoData = Count(DeviceStatusNoData),
            Devices = health
        });
    }

    private async Task<IResult> GetDeviceHealthAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var device = (await LoadDevicesAsync(db, id)).FirstOrDefault();
        if (device is null)
        {
            return DeviceNotFound(id);
        }

        var reading = scope.ServiceProvider.GetRequiredService<IDeviceStateService>().GetReading(id);
        // The settings are read only after the device is known to exist, so an unknown id costs a
        // single query.
        return Results.Ok(AssessDevice(device, reading, DateTime.UtcNow, StaleAfter(await ReadSiteSettingsAsync(db))));
    }

    private async Task<IResult> GetDeviceHistoryAsync(int id, DateTime? start, DateTime? end, string? metric)
    {
        if (ReadRange(start, end) is not { } range)
        {
            return ReversedRange();
        }

        using var scope = _serviceProvider.CreateScope();
        // Existence is checked so an unknown device gives 404 rather than an empty history. The
        // range is checked first, so a reversed range with an unknown id gives 400.
        if (!await scope.ServiceProvider.GetRequiredService<TalraRaDbContext>().Devices.AnyAsync(device => device.Id == id))
        {
            return DeviceNotFound(id);
        }

        var history = scope.ServiceProvider.GetRequiredService<IHistoryRepository>();
        var points = (metric ?? "power").ToLowerInvariant() switch
        {
            "power" => await history.GetDeviceHistoryAsync(id, range.Start, range.End),
            "voltage" => await history.GetDeviceVoltageHistoryAsync(id, range.Start, range.End),
            _ => null
        };
        return points is null ? BadMetric() : Results.Ok(Points(points));
    }

    /// <summary>The saved outlet labels and essential flags of a device, by outlet index; no driver is called.</summary>
    private async Task<IResult> GetDeviceOutletsAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        if (!await db.Devices.AnyAsync(device => device.Id == id))
        {
            return DeviceNotFound(id);
        }

        // Only the stored configuration rows are read, ordered by outlet index. CustomName goes
        // out as Label, and an outlet without a row simply does not appear.
        var outlets = await db.PduOutletConfigs.AsNoTracking()
            .Where(outlet => outlet.DeviceId == id)
            .OrderBy(outlet => outlet.OutletIndex)
            .Select(outlet => new { outlet.OutletIndex, Label = outlet.CustomName, outlet.IsEssential })
            .ToListAsync();
        return Results.Ok(outlets);
    }

    /// <summary>
    /// These strings appear verbatim in DeviceHealth.Status and are the values that
    /// GetDevicesHealthAsync counts by.
    /// </summary>
    private const string DeviceStatusOnline = "online";
    private const string DeviceStatusStale = "stale";
    private const string DeviceStatusOffline = "offline";
    private const string DeviceStatusNoData = "noData";

    /// <summary>
    /// The record is serialized as it stands. AgeSeconds is whole seconds, or null when there was
    /// never an update.
    /// </summary>
    private sealed record DeviceHealth(int DeviceId, string Name, bool Enabled, string Status, string Reason, DateTime? LastUpdateUtc, double? AgeSeconds);

    /// <summary>
    /// The dashboard's rule, checked in this order: a disabled device is offline; with neither a
    /// live reading nor a stored last success there is no data; a last update older than the stale
    /// threshold is stale; a fresh device is online when its live reading says so, offline
    /// otherwise (also when only the stored last success is fresh).
    /// </summary>
    private static DeviceHealth AssessDevice(Device device, ObnefenReading? reading, DateTime nowUtc, TimeSpan staleAfter)
    {
        // A live reading's timestamp takes precedence over the stored LastSuccess; the stored
        // value is used only when there is no live reading.
        var lastUpdate = ToUtc(reading?.Timestamp ?? device.LastSuccess);
        // age is null only when neither a live reading nor a stored LastSuccess exists, and that
        // is what selects the noData arm below.
        var age = lastUpdate is { } time ? GetAge(nowUtc, time) : (TimeSpan?)null;
        // The arms are tried in order. With a 30 s threshold, a disabled device is offline even
        // when its reading is fresh. An age of 45 s is stale even when IsOnline is true. An age of
        // 10 s with IsOnline false is offline with the device's message. An age of exactly 30 s is
        // not stale, because the comparison is strictly greater than.
        var (status, reason) = (device.Enabled, age, reading) switch
        {
            (false, _, _) => (DeviceStatusOffline, "Device is disabled."),
            (_, null, _) => (DeviceStatusNoData, "No reading has been received."),
            (_, { } old, _) when old > staleAfter => (DeviceStatusStale, string.Create(CultureInfo.InvariantCulture,
                $"Last reading is {old.TotalSeconds:F0} s old; readings older than {staleAfter.TotalSeconds:F0} s are stale.")),
            (_, _, null) => (DeviceStatusOffline, "No live reading since the program started."),
            (_, _, { IsOnline: false } offline) => (DeviceStatusOffline, string.IsNullOrWhiteSpace(offline.StatusMessage)
                ? "Device reports offline."
                : $"Device reports offline: {offline.StatusMessage}"),
            _ => (DeviceStatusOnline, "Live reading within the stale threshold.")
        };
        // Math.Round uses its default midpoint rounding to even, so 12.5 s is reported as 12 and
        // 13.5 s as 14.
        return new DeviceHealth(device.Id, device.Name, device.Enabled, status, reason, lastUpdate, age is { } seconds ? Math.Round(seconds.TotalSeconds) : null);
    }

    /// <summary>Devices by id with their zone, optionally only the one id.</summary>
    private static Task<List<Device>> LoadDevicesAsync(TalraRaDbContext db, int? id = null)
        => db.Devices.AsNoTracking()
            .Include(device => device.Zone)
            .Where(device => id == null || device.Id == id)
            .OrderBy(device => device.Id)
            .ToListAsync();

    /// <summary>
    /// The view gives the zone's name only when the zone was included by the query, and the device
    /// type as its enum name. The reading is copied field by field, so a new reading field shows up
    /// here only once it is added.
    /// </summary>
    private static object DeviceView(Device device, ObnefenReading? reading) => new
    {
        device.Id,
        device.Name,
        device.IpAddress,
        device.Enabled,
        DeviceType = device.DeviceType.ToString(),
        device.ZoneId,
        ZoneName = device.Zone?.Name,
        device.ContainerId,
        device.ExternalId,
        device.Channel,
        device.PowerFactorOverride,
        LastSuccessUtc = ToUtc(device.LastSuccess),
        Reading = reading is null ? null : new
        {
            TimestampUtc = ToUtc(reading.Timestamp),
            reading.IsOnline,
            reading.StatusMessage,
            reading.WattsTotal,
            reading.WattsA,
            reading.WattsB,
            reading.WattsC,
            reading.AmpsTotal,
            reading.AmpsA,
            reading.AmpsB,
            reading.AmpsC,
            reading.VoltsA,
            reading.VoltsB,
            reading.VoltsC,
            reading.PowerFactor,
            reading.Temperature
        }
    };

    /// <summary>The newest in-memory reading of each device.</summary>
    private static Dictionary<int, ObnefenReading> LatestReadings(IDeviceStateService deviceState)
        => deviceState.GetAllReadings()
            .GroupBy(reading => reading.DeviceId)
            .ToDictionary(group => group.Key, group => group.MaxBy(reading => reading.Timestamp)!);

    /// <summary>The staleness rule of the dashboard and overview: three refresh intervals, at least 30 s.</summary>
    private static TimeSpan StaleAfter(SiteSettings settings) => TimeSpan.FromSeconds(Math.Max(settings.RefreshRateSeconds * 3, 30));

    // ---- Zones -----------------------------------------------------------------------------

    /// <summary>Every zone in display order (parents before their children) with its device ids and live watts.</summary>
    private async Task<IResult> GetZonesAsync()
    {
        // The whole snapshot is built, including live readings, workers and effective power, even
        // though the list uses only the watts from it.
        using var scope = _serviceProvider.CreateScope();
        // The ordered sequence is made of the zones reached from a root in dashboard order, then
        // any remaining zones by id.
        var snapshot = await LoadZoneSnapshotAsync(scope.ServiceProvider);
        // Zones caught in a parent cycle never hang under a root; they follow, without live figures.
        var ordered = snapshot.Rows.Select(row => row.Zone)
            .Concat(snapshot.Zones.Where(zone => !snapshot.RowsById.ContainsKey(zone.Id)).OrderBy(zone => zone.Id));
        // LiveWatts is null for zones that have no dashboard row. Device ids are sorted ascending,
        // whatever order they were loaded in.
        return Results.Ok(ordered.Select(zone => new
        {
            zone.Id,
            zone.Name,
            zone.ParentZoneId,
            zone.DisplayOrder,
            DeviceIds = zone.Devices.Select(device => device.Id).Order().ToList(),
            LiveWatts = snapshot.RowsById.GetValueOrDefault(zone.Id)?.Watts
        }).ToList());
    }

    /// <summary>
    /// One zone: its settings, child zone ids in display order, own device and worker ids, and the
    /// live figures the dashboard shows for it (its sub-zones included).
    /// </summary>
    private async Task<IResult> GetZoneAsync(int id)
    {
        // The full snapshot is built even for one zone, because the zone's live figures include
        // its sub-zones, and those come only from the dashboard builder.
        using var scope = _serviceProvider.CreateScope();
        var snapshot = await LoadZoneSnapshotAsync(scope.ServiceProvider);
        // The lookup runs over all loaded zones, not just the rows, so a zone that no root reaches
        // is still found and is returned with Live set to null.
        if (snapshot.Zones.FirstOrDefault(zone => zone.Id == id) is not { } zone)
        {
            return Results.NotFound($"No zone {id}.");
        }

        // row is null exactly when the zone was not reached by flattening from a root.
        var row = snapshot.RowsById.GetValueOrDefault(id);
        // Child ids are sorted by ZoneOrdering, the same ordering the dashboard uses; device and
        // worker ids are sorted ascending. WorkerIds lists only the workers assigned directly to
        // this zone.
        return Results.Ok(new
        {
            zone.Id,
            zone.Name,
            zone.ParentZoneId,
            zone.DisplayOrder,
            zone.BreakerAmps,
            zone.PhaseCount,
            zone.NominalVoltage,
            zone.EnvironmentalTelemetryEnabled,
            ChildZoneIds = ZoneOrdering.SortForDisplay(zone.SubZones).Select(child => child.Id).ToList(),
            DeviceIds = zone.Devices.Select(device => device.Id).Order().ToList(),
            WorkerIds = snapshot.Workers.Where(worker => worker.ZoneId == id).Select(worker => worker.Id).Order().ToList(),
            Live = row is null ? null : new
            {
                row.Watts,
                SourceKind = row.SourceKind.ToString(),
                row.AmpsA,
                row.AmpsB,
                row.AmpsC,
                row.LoadPercent,
                row.DeviceCount,
                row.OnlineDevices,
                row.StaleDevices,
                row.OnlineWorkers,
                row.TotalWorkers,
                row.HotAisleTemperature,
                row.ColdAisleTemperature
            }
        });
    }

    /// <summary>
    /// RowsById is built with ToDictionary, which throws on a repeated key, so each zone must
    /// appear at most once in Rows; the tree walk from the roots keeps to that.
    /// </summary>
    private sealed record ZoneSnapshot(List<Zone> Zones, List<LocalDashboardZoneRow> Rows, Dictionary<int, LocalDashboardZoneRow> RowsById, List<Worker> Workers);

    /// <summary>
    /// The zones with their devices and sub-zones, and the dashboard's zone rows built from the
    /// live readings, workers and effective power, flattened depth first in display order.
    /// </summary>
    private static async Task<ZoneSnapshot> LoadZoneSnapshotAsync(IServiceProvider services)
    {
        // The settings are read first because the stale threshold and the aisle device names
        // passed to the builder depend on them.
        var db = services.GetRequiredService<TalraRaDbContext>();
        var settings = await ReadSiteSettingsAsync(db);
        // Tracked, so every zone's SubZones collection is fixed up from the one query.
        var zones = await db.Zones.Include(zone => zone.Devices).Include(zone => zone.SubZones).ToListAsync();
        // A null result from the repository is treated as no workers.
        var workers = await services.GetRequiredService<IPoolRepository>().GetAllWorkersAsync() ?? [];
        var readings = LatestReadings(services.GetRequiredService<IDeviceStateService>());
        // Online workers feed the per-zone stats, while the full worker list goes to the builder,
        // which needs the total counts.
        var onlineWorkers = workers.Where(worker => worker.Status == WorkerStatus.Online).ToList();
        // This may return null, in which case the builder gets an empty map of effective zone
        // power.
        var effectivePower = await TryGetEffectivePowerSnapshotAsync(services);
        var liveReadings = readings.Values.ToList();
        // Only parentless zones start the tree, sorted for display; BuildZoneStats works from the
        // live readings and online workers.
        var roots = ZoneOrdering.SortForDisplay(zones.Where(zone => zone.ParentZoneId is null))
            .Select(zone => BuildZoneStats(zone, liveReadings, onlineWorkers))
            .ToList();
        var rows = new List<LocalDashboardZoneRow>();
        // A pre-order walk: each row, then its sub-zones in turn. A root A with children B and C,
        // where B has child D, flattens to A, B, D, C.
        void Flatten(LocalDashboardZoneRow row)
        {
            rows.Add(row);
            foreach (var sub in row.SubZones)
            {
                Flatten(sub);
            }
        }

        // The builder returns the root rows. Each one is flattened in order, so rows ends up in
        // the order the dashboard shows.
        LocalDashboardZoneBuilder.Build(roots, readings, workers, new LocalDashboardZoneOptions
        {
            NowUtc = DateTime.UtcNow,
            StaleThreshold = StaleAfter(settings),
            HotAisleDeviceName = settings.HotAisleDeviceName,
            ColdAisleDeviceName = settings.ColdAisleDeviceName,
            EnvironmentMonitoringEnabled = settings.EnvironmentMonitoringEnabled,
            EffectiveZones = effectivePower?.ZonesById ?? new Dictionary<int, EffectiveZonePower>()
        }).ForEach(Flatten);
        // The workers are returned with the snapshot so that GetZoneAsync can list a zone's
        // workers without a second query.
        return new ZoneSnapshot(zones, rows, rows.ToDictionary(row => row.Zone.Id), workers);
    }

    // ---- Mining ----------------------------------------------------------------------------

    /// <summary>Every pool with its profile, hashrate (TH/s) and online state; never its key or account identifier.</summary>
    private async Task<IResult> GetPoolsAsync()
    {
        // Pools are read untracked and ordered by id.
        using var scope = _serviceProvider.CreateScope();
        var pools = await scope.ServiceProvider.GetRequiredService<TalraRaDbContext>().MiningPools.AsNoTracking().OrderBy(pool => pool.Id).ToListAsync();
        // Only the listed fields go out, which keeps the pool's key and account identifier out of
        // the response.
        return Results.Ok(pools.Select(pool =>
        {
            // The stored profile code is normalized first, and the catalog, the returned
            // ProfileCode and the hashrate formatting all use the normalized form.
            var code = MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode);
            var profile = MiningProfileCatalog.Get(code);
            return new
            {
                pool.Id,
                pool.CustomerName,
                Type = pool.Type.ToString(),
                ProfileCode = code,
                ProfileName = profile.DisplayName,
                profile.Algorithm,
                profile.HashrateUnit,
                pool.Enabled,
                IsOnline = IsPoolOnline(pool),
                HashrateThs = pool.LastHashrate,
                ExpectedHashrateThs = pool.ExpectedHashrate,
                FormattedHashrate = MiningProfileCatalog.FormatHashrate(pool.LastHashrate, code),
                LastUpdatedUtc = ToUtc(pool.LastUpdated)
            };
        }).ToList());
    }

    /// <summary>
    /// Lists all workers of all pools.
    /// </summary>
    private async Task<IResult> GetWorkersAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        // A null result from the repository is sent as an empty list.
        var workers = await scope.ServiceProvider.GetRequiredService<IPoolRepository>().GetAllWorkersAsync() ?? [];
        return Results.Ok(workers.Select(WorkerView).ToList());
    }

    private async Task<IResult> GetPoolWorkersAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        // Checking that the pool exists turns an unknown id into a 404 instead of an empty list.
        if (!await scope.ServiceProvider.GetRequiredService<TalraRaDbContext>().MiningPools.AnyAsync(pool => pool.Id == id))
        {
            return PoolNotFound(id);
        }

        var workers = await scope.ServiceProvider.GetRequiredService<IPoolRepository>().GetWorkersAsync(id);
        return Results.Ok(workers.Select(WorkerView).ToList());
    }

    /// <summary>The pool's stored hashrate (TH/s) per poll in the range.</summary>
    private async Task<IResult> GetPoolHistoryAsync(int id, DateTime? start, DateTime? end)
    {
        // The range is validated before the scope is opened, so a reversed range never touches the
        // database.
        if (ReadRange(start, end) is not { } range)
        {
            return ReversedRange();
        }

        using var scope = _serviceProvider.CreateScope();
        if (!await scope.ServiceProvider.GetRequiredService<TalraRaDbContext>().MiningPools.AnyAsync(pool => pool.Id == id))
        {
            return PoolNotFound(id);
        }

        // The history is read only after the pool is known to exist.
        var points = await scope.ServiceProvider.GetRequiredService<IPoolRepository>().GetPoolHashrateHistoryAsync(id, range.Start, range.End);
        return Results.Ok(Points(points));
    }

    /// <summary>The stored hash price (USD per TH/s per day) in the range.</summary>
    private async Task<IResult> GetHashPriceHistoryAsync(DateTime? start, DateTime? end)
    {
        if (ReadRange(start, end) is not { } range)
        {
            return ReversedRange();
        }

        using var scope = _serviceProvider.CreateScope();
        return Results.Ok(Points(await scope.ServiceProvider.GetRequiredService<IHistoryRepository>().GetBtcHashPriceHistoryAsync(range.Start, range.End)));
    }

    /// <summary>The tester's ASIC fleet as the action service knows it; an empty list when that service is not registered.</summary>
    private async Task<IResult> GetMinersAsync(CancellationToken cancellationToken)
    {
        // GetService returns null when the service is not registered, where GetRequiredService
        // would throw, so a host without it answers with an empty list.
        using var scope = _serviceProvider.CreateScope();
        var actions = scope.ServiceProvider.GetService<IAsicMinerActionService>();
        return Results.Ok(actions is null ? [] : await actions.GetFleetAsync(cancellationToken));
    }

    /// <summary>
    /// Status goes out as the enum name, and the hashrate is sent under HashrateThs without
    /// conversion.
    /// </summary>
    private static object WorkerView(Worker worker) => new
    {
        worker.Id,
        worker.PoolId,
        worker.Name,
        HashrateThs = worker.Hashrate,
        Status = worker.Status.ToString(),
        LastSeenUtc = ToUtc(worker.LastSeen),
        worker.ZoneId
    };

    // ---- Pricing and weather ---------------------------------------------------------------

    /// <summary>
    /// The current price (USD/MWh) as the price service last polled it (null before its first
    /// good poll; a read never polls, so it cannot touch the feed health), its status and feed
    /// health, and the site's thresholds.
    /// </summary>
    private async Task<IResult> GetPriceAsync()
    {
        // The thresholds and the pricing zone come from settings, while the price itself comes
        // from the price service's last poll.
        using var scope = _serviceProvider.CreateScope();
        var settings = await ReadSiteSettingsAsync(scope.ServiceProvider.GetRequiredService<TalraRaDbContext>());
        var priceService = scope.ServiceProvider.GetRequiredService<IPriceService>();
        // Only the service's cached properties are read here; nothing in this handler starts a
        // poll.
        return Results.Ok(new
        {
            Enabled = priceService.IsEnabled,
            Provider = settings.PricingProvider,
            Zone = settings.PricingZone,
            PriceUsdPerMwh = priceService.LastPrice,
            LastUpdateUtc = ToUtc(priceService.LastUpdate),
            Status = priceService.CurrentStatus.ToString(),
            FeedHealth = MapPriceFeedHealth(priceService.FeedHealth),
            Thresholds = new
            {
                Curtail = settings.CurtailThreshold,
                Resume = settings.ResumeThreshold,
                Amazing = settings.AmazingThreshold,
                Negative = settings.NegativePriceThreshold
            },
            settings.AutoCurtailEnabled,
            settings.IsCurtailed
        });
    }

    /// <summary>Stored prices (USD/MWh) of a pricing zone in the range; the site's pricing zone by default.</summary>
    private async Task<IResult> GetPriceHistoryAsync(DateTime? start, DateTime? end, string? zone)
    {
        if (ReadRange(start, end) is not { } range)
        {
            return ReversedRange();
        }

        using var scope = _serviceProvider.CreateScope();
        // A missing or blank zone falls back to the site's pricing zone, and settings are read
        // only in that case; a given zone is trimmed.
        var pricingZone = string.IsNullOrWhiteSpace(zone)
            ? (await ReadSiteSettingsAsync(scope.ServiceProvider.GetRequiredService<TalraRaDbContext>())).PricingZone
            : zone.Trim();
        var points = await scope.ServiceProvider.GetRequiredService<IHistoryRepository>().GetPriceHistoryAsync(pricingZone, range.Start, range.End);
        return Results.Ok(Points(points));
    }

    private async Task<IResult> GetNegativePriceEventsAsync(DateTime? start, DateTime? end)
    {
        if (ReadRange(start, end) is not { } range)
        {
            return ReversedRange();
        }

        using var scope = _serviceProvider.CreateScope();
        // Each event is projected with ZoneId renamed to Zone and its timestamp passed through
        // ToUtc.
        var events = await scope.ServiceProvider.GetRequiredService<IHistoryRepository>().GetNegativePriceEventsAsync(range.Start, range.End);
        return Results.Ok(events.Select(item => new
        {
            item.Id,
            TimestampUtc = ToUtc(item.Timestamp),
            Zone = item.ZoneId,
            item.PricePerKwh,
            item.DurationMinutes,
            item.TotalWatts,
            item.GridEarnings
        }).ToList());
    }

    /// <summary>The current weather in metric units (°C, m/s); 404 while weather is off or no reading can be had.</summary>
    private async Task<IResult> GetWeatherAsync(CancellationToken cancellationToken)
    {
        // The service is checked before the call, so when weather is off no fetch is attempted and
        // the answer is 404.
        using var scope = _serviceProvider.CreateScope();
        var weather = scope.ServiceProvider.GetRequiredService<IWeatherService>();
        if (!weather.IsEnabled)
        {
            return Results.NotFound("Weather is off.");
        }

        // A null result means no reading could be had, which is also a 404.
        var current = await weather.GetCurrentWeatherAsync(cancellationToken);
        return current is null ? Results.NotFound("No weather reading is available.") : Results.Ok(current);
    }

    /// <summary>The stored outside temperature (°C) in the range.</summary>
    private async Task<IResult> GetWeatherHistoryAsync(DateTime? start, DateTime? end)
    {
        if (ReadRange(start, end) is not { } range)
        {
            return ReversedRange();
        }

        using var scope = _serviceProvider.CreateScope();
        return Results.Ok(Points(await scope.ServiceProvider.GetRequiredService<IHistoryRepository>().GetWeatherHistoryAsync(range.Start, range.End)));
    }

    // ---- Alerts ----------------------------------------------------------------------------

    private async Task<IResult> GetAlertRulesAsync()
    {
        // Rules are read untracked and ordered by id, with their enums sent as names.
        using var scope = _serviceProvider.CreateScope();
        var rules = await scope.ServiceProvider.GetRequiredService<TalraRaDbContext>().AlertRules.AsNoTracking().OrderBy(rule => rule.Id).ToListAsync();
        return Results.Ok(rules.Select(rule => new
        {
            rule.Id,
            rule.Name,
            Type = rule.Type.ToString(),
            Scope = rule.Scope.ToString(),
            rule.TargetId,
            Comparison = rule.Comparison.ToString(),
            rule.Threshold,
            rule.Enabled
        }).ToList());
    }

    /// <summary>
    /// Alert events, newest first. active=true lists every open event however long ago it
    /// triggered; otherwise the events triggered in the range, only the resolved ones for
    /// active=false.
    /// </summary>
    private async Task<IResult> GetAlertEventsAsync(bool? active, DateTime? start, DateTime? end)
    {
        // The range is checked even when active is true and the range will not be used, so a
        // reversed range still gives 400.
        if (ReadRange(start, end) is not { } range)
        {
            return ReversedRange();
        }

        using var scope = _serviceProvider.CreateScope();
        var events = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>().AlertEvents.AsNoTracking();
        // With active true, all unresolved events are returned regardless of the range. With null,
        // all events in the range. With false, only the resolved ones in the range. Both ends of
        // the range are inclusive.
        events = active == true
            ? events.Where(item => item.ResolvedAt == null)
            : events.Where(item => item.TriggeredAt >= range.Start && item.TriggeredAt <= range.End && (active == null || item.ResolvedAt != null));
        // Events with the same trigger time are ordered by descending id, which keeps the order
        // deterministic.
        var list = await events.OrderByDescending(item => item.TriggeredAt).ThenByDescending(item => item.Id).ToListAsync();
        return Results.Ok(list.Select(item => new
        {
            item.Id,
            item.RuleId,
            Type = item.Type.ToString(),
            Scope = item.Scope.ToString(),
            item.TargetId,
            item.Message,
            item.TriggerValue,
            TriggeredAtUtc = ToUtc(item.TriggeredAt),
            ResolvedAtUtc = ToUtc(item.ResolvedAt),
            item.IsResolved,
            item.IsSuppressed,
            item.SuppressionReason,
            item.MaintenanceWindowId
        }).ToList());
    }

    // ---- Operations logbook ----------------------------------------------------------------

    private sealed record LogbookCreateRequest(string? Message, string? Category, string? Priority, string? Author, bool? IsPinned);

    /// <summary>
    /// Every field is optional; a null field leaves that value unchanged.
    /// </summary>
    private sealed record LogbookUpdateRequest(string? Message, string? Category, string? Priority, bool? IsPinned);

    /// <summary>Logbook entries newest first, filtered by category and priority names and by resolved state.</summary>
    private async Task<IResult> GetLogbookAsync(string? category, string? priority, bool? resolved)
    {
        // ParseEnumName matches member names only, ignoring case and surrounding spaces, so "2",
        // "" or "  " all give null.
        var categoryValue = ParseEnumName<OperationsLogCategory>(category);
        var priorityValue = ParseEnumName<OperationsLogPriority>(priority);
        // A filter that is given but unknown is rejected, while an absent filter is simply not
        // applied.
        if ((category is not null && categoryValue is null) || (priority is not null && priorityValue is null))
        {
            return Results.BadRequest("Unknown category or priority.");
        }

        using var scope = _serviceProvider.CreateScope();
        var entries = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>().OperationsLogEntries.AsNoTracking();
        // The filters are added to the IQueryable, so the database does the filtering.
        if (categoryValue is { } wantedCategory)
            entries = entries.Where(entry => entry.Category == wantedCategory);
        if (priorityValue is { } wantedPriority)
            entries = entries.Where(entry => entry.Priority == wantedPriority);
        // Resolved state is whether ResolvedAtUtc has a value: resolved=true keeps the entries
        // that have a time, false keeps those without.
        if (resolved is { } isResolved)
            entries = entries.Where(entry => (entry.ResolvedAtUtc != null) == isResolved);
        // The sort is newest created first, with ties broken by descending id.
        var list = await entries.OrderByDescending(entry => entry.CreatedAtUtc).ThenByDescending(entry => entry.Id).ToListAsync();
        return Results.Ok(list.Select(LogbookView).ToList());
    }

    /// <summary>Adds a note: message required; category General, priority Normal and author "API" by default.</summary>
    private async Task<IResult> CreateLogbookEntryAsync(LogbookCreateRequest request)
    {
        // A message that is missing, empty or whitespace is rejected before anything else is
        // checked.
        if (string.IsNullOrWhiteSpace(request.Message))
        {
            return Results.BadRequest("message is required.");
        }

        // A null field takes its default. A given field that names no member parses to null, which
        // gives 400 below.
        var category = request.Category is null ? OperationsLogCategory.General : ParseEnumName<OperationsLogCategory>(request.Category);
        var priority = request.Priority is null ? OperationsLogPriority.Normal : ParseEnumName<OperationsLogPriority>(request.Priority);
        if (category is null || priority is null)
        {
            return Results.BadRequest("Unknown category or priority.");
        }

        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var nowUtc = DateTime.UtcNow;
        // Created and updated start equal. API-made notes always get the General scope and no
        // target.
        var entry = new OperationsLogEntry
        {
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc,
            Author = string.IsNullOrWhiteSpace(request.Author) ? "API" : request.Author.Trim(),
            Category = category.Value,
            Priority = priority.Value,
            Scope = OperationsLogScope.General,
            Message = request.Message.Trim(),
            IsPinned = request.IsPinned ?? false
        };
        // SaveChangesAsync fills entry.Id, which the Location path and the returned view then use.
        db.OperationsLogEntries.Add(entry);
        await db.SaveChangesAsync();
        return Results.Created($"/api/operations/logbook/{entry.Id}", LogbookView(entry));
    }

    /// <summary>Changes the fields the body gives (message, category, priority, pinned); a given message may not be blank.</summary>
    private async Task<IResult> UpdateLogbookEntryAsync(int id, LogbookUpdateRequest request)
    {
        // ParseEnumName of null is null, which here means that field is unchanged, not that it is
        // invalid.
        var category = ParseEnumName<OperationsLogCategory>(request.Category);
        var priority = ParseEnumName<OperationsLogPriority>(request.Priority);
        // A message that is present but blank, or a category or priority that is present but
        // unknown, is rejected; absent fields pass.
        if ((request.Message is not null && string.IsNullOrWhiteSpace(request.Message))
            || (request.Category is not null && category is null)
            || (request.Priority is not null && priority is null))
        {
            return Results.BadRequest("message may not be blank; category and priority must be known names.");
        }

        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // FindAsync returns a tracked entity, so the assignments below are written by
        // SaveChangesAsync.
        if (await db.OperationsLogEntries.FindAsync(id) is not { } entry)
        {
            return LogbookEntryNotFound(id);
        }

        // Each null field keeps its stored value. A new message is trimmed; its blankness was
        // already checked above.
        entry.Message = request.Message?.Trim() ?? entry.Message;
        entry.Category = category ?? entry.Category;
        entry.Priority = priority ?? entry.Priority;
        entry.IsPinned = request.IsPinned ?? entry.IsPinned;
        // UpdatedAtUtc moves forward on every accepted PUT, even one that changes no field.
        entry.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return Results.Ok(LogbookView(entry));
    }

    /// <summary>Marks a note resolved; resolving it again keeps the first resolution time.</summary>
    private async Task<IResult> ResolveLogbookEntryAsync(int id)
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        if (await db.OperationsLogEntries.FindAsync(id) is not { } entry)
        {
            return LogbookEntryNotFound(id);
        }

        // An entry that is already resolved is not saved again and comes back with 200 unchanged.
        if (entry.ResolvedAtUtc is null)
        {
            // Both timestamps get the same instant, so a resolve also counts as an update.
            entry.ResolvedAtUtc = entry.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        return Results.Ok(LogbookView(entry));
    }

    /// <summary>
    /// IsResolved is derived from ResolvedAtUtc rather than stored, so the two always agree.
    /// </summary>
    private static object LogbookView(OperationsLogEntry entry) => new
    {
        entry.Id,
        CreatedAtUtc = ToUtc(entry.CreatedAtUtc),
        UpdatedAtUtc = ToUtc(entry.UpdatedAtUtc),
        ResolvedAtUtc = ToUtc(entry.ResolvedAtUtc),
        IsResolved = entry.ResolvedAtUtc is not null,
        entry.Author,
        Category = entry.Category.ToString(),
        Priority = entry.Priority.ToString(),
        Scope = entry.Scope.ToString(),
        entry.TargetId,
        entry.TargetName,
        entry.Message,
        entry.IsPinned,
        entry.RelatedAlertEventId,
        entry.RelatedMaintenanceWindowId
    };

    // ---- Energy usage ----------------------------------------------------------------------

    /// <summary>
    /// Usage between local dates (yyyy-MM-dd, the last seven days by default) per daily, weekly or
    /// monthly period, for the site or the zones or devices given in ids (all of that kind when
    /// none), with the zone and device breakdowns.
    /// </summary>
    private async Task<IResult> GetUsageAsync(string? start, string? end, string? grain, string? scope, string? ids, CancellationToken cancellationToken)
    {
        // ParseUsageRangeAsync returns either an error text or a query, and the error is passed
        // back as the 400 body.
        var range = await ParseUsageRangeAsync(start, end, grain);
        if (range.Error is not null)
        {
            return Results.BadRequest(range.Error);
        }

        // The scope is matched without regard to case and defaults to site.
        EnergyScopeKind? kind = (scope ?? "site").ToLowerInvariant() switch
        {
            "site" => EnergyScopeKind.Site,
            "zone" => EnergyScopeKind.Zone,
            "device" => EnergyScopeKind.Device,
            _ => null
        };
        if (kind is null)
        {
            return Results.BadRequest("scope must be site, zone or device.");
        }

        var scopeIds = new List<int>();
        // Empty parts are dropped and parts are trimmed, so "3, 7,,9" gives 3, 7 and 9.
        // NumberStyles.None rejects signs and decimal points, so "-3" or "1.0" gives 400. The ids
        // are parsed and checked even for the site scope.
        foreach (var part in (ids ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            {
                return Results.BadRequest("ids must be numbers separated by commas.");
            }

            scopeIds.Add(id);
        }

        // The scope variable is named services because scope is already taken by the query
        // parameter.
        using var services = _serviceProvider.CreateScope();
        var db = services.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // The query is non-null whenever Error is null, which was checked above.
        var query = range.Query!;
        // For the site scope the ids are not used. For zones and devices, each id must exist; an
        // empty list passes the check.
        if (kind != EnergyScopeKind.Site)
        {
            var known = kind == EnergyScopeKind.Zone
                ? await db.Zones.Where(zone => scopeIds.Contains(zone.Id)).Select(zone => zone.Id).ToListAsync(cancellationToken)
                : await db.Devices.Where(device => scopeIds.Contains(device.Id)).Select(device => device.Id).ToListAsync(cancellationToken);
            var unknown = scopeIds.Except(known).ToList();
            if (unknown.Count > 0)
            {
                // The message names the scope kind and every missing id, for example "No zone 4,
                // 9.".
                return Results.NotFound($"No {kind.Value.ToString().ToLowerInvariant()} {string.Join(", ", unknown)}.");
            }

            // Duplicate ids are removed so a repeated id is not counted twice.
            query.ScopeIds = scopeIds.Distinct().ToList();
        }

        query.ScopeKind = kind.Value;
        // This endpoint always asks for the period, zone and device breakdowns together.
        query.Breakdown = UsageBreakdown.Periods | UsageBreakdown.Zones | UsageBreakdown.Devices;
        var report = await services.ServiceProvider.GetRequiredService<IEnergyUsageService>().GetUsageAsync(query, cancellationToken);
        return Results.Ok(MapUsageReport(report));
    }

    /// <summary>The site's load per local hour of one local date (yyyy-MM-dd; today on the site's clock by default).</summary>
    private async Task<IResult> GetHourlyUsageAsync(string? date, CancellationToken cancellationToken)
    {
        // The same date is passed as both start and end, with no grain. Any parse error is
        // replaced with a message about the date form.
        var range = await ParseUsageRangeAsync(date, date, null);
        if (range.Error is not null)
        {
            return Results.BadRequest("date must be a date in the form yyyy-MM-dd.");
        }

        var query = range.Query!;
        // When date is absent, the two parsed defaults need not be the same day, so start is
        // forced to the end date and the query covers one day.
        query.StartLocalDate = query.EndLocalDate;
        query.HourlyProfileDate = query.EndLocalDate;
        query.Breakdown = UsageBreakdown.HourlyProfile;
        using var scope = _serviceProvider.CreateScope();
        var report = await scope.ServiceProvider.GetRequiredService<IEnergyUsageService>().GetUsageAsync(query, cancellationToken);
        // Only the hourly profile of the report is returned, together with the date that was
        // actually used.
        return Results.Ok(new { Date = query.EndLocalDate, report.TimeZoneId, Hours = report.HourlyProfile.Select(MapUsageHour).ToList() });
    }

    private async Task<IResult> GetUsageRangeAsync(CancellationToken cancellationToken)
    {
        using var scope = _serviceProvider.CreateScope();
        // A null range means no usage data is stored yet, which is reported as HasData false with
        // null dates.
        var available = await scope.ServiceProvider.GetRequiredService<IEnergyUsageService>().GetAvailableRangeAsync(cancellationToken);
        return Results.Ok(new { HasData = available is not null, StartLocalDate = available?.StartLocalDate, EndLocalDate = available?.EndLocalDate });
    }

    /// <summary>
    /// Enum values go out in lower case. The previous total is converted from watt-hours to
    /// kilowatt-hours, so 12000 becomes 12.
    /// </summary>
    private static UsageReportDto MapUsageReport(UsageReport report) => new()
    {
        StartLocalDate = report.Query.StartLocalDate,
        EndLocalDate = report.Query.EndLocalDate,
        Scope = report.Query.ScopeKind.ToString().ToLowerInvariant(),
        ScopeName = report.ScopeName,
        Grain = report.Query.Grain.ToString().ToLowerInvariant(),
        TimeZoneId = report.TimeZoneId,
        GeneratedAtUtc = report.GeneratedAtUtc,
        IncludesEstimatedEnergy = report.IncludesEstimatedEnergy,
        Totals = new UsageTotalsDto
        {
            KwhTotal = report.Totals.KwhTotal,
            KwhMeasured = report.Totals.KwhMeasured,
            KwhEstimated = report.Totals.KwhEstimated,
            WattsAvg = report.Totals.WattsAvg,
            WattsPeak = report.Totals.WattsPeak,
            PeakAtUtc = ToUtc(report.Totals.PeakAtUtc),
            CoverageRatio = report.Totals.CoverageRatio,
            SourceKind = report.Totals.SourceKind.ToString(),
            CostUsd = report.Totals.CostUsd,
            AvgPriceUsdPerMwh = report.Totals.AvgPriceUsdPerMwh,
            PreviousKwhTotal = report.Totals.PreviousWhTotal / 1000.0,
            DeltaPercent = report.Totals.DeltaPercent
        },
        Periods = report.Periods.Select(period => new UsagePeriodDto
        {
            PeriodStartLocal = period.PeriodStartLocal,
            PeriodEndLocal = period.PeriodEndLocal,
            Label = period.Label,
            KwhTotal = period.KwhTotal,
            KwhMeasured = period.KwhMeasured,
            KwhEstimated = period.KwhEstimated,
            WattsAvg = period.WattsAvg,
            WattsPeak = period.WattsPeak,
            CoverageRatio = period.CoverageRatio,
            CostUsd = period.CostUsd,
            SourceKind = period.SourceKind.ToString(),
            DeltaPercent = period.DeltaPercent
        }).ToList(),
        Zones = report.Zones.Select(MapUsageScope).ToList(),
        Devices = report.Devices.Select(MapUsageScope).ToList(),
        HourlyProfile = report.HourlyProfile.Select(MapUsageHour).ToList(),
        CoverageWarnings = report.CoverageWarnings.Select(warning => new UsageCoverageDto
        {
            LocalDate = warning.LocalDate,
            ScopeName = warning.ScopeName,
            CoverageMinutes = warning.CoverageMinutes,
            ExpectedMinutes = warning.ExpectedMinutes,
            CoverageRatio = warning.CoverageRatio
        }).ToList()
    };

    /// <summary>
    /// ShareOfTotalPercent is sent as SharePercent; the other fields are copied, with SourceKind as
    /// its name.
    /// </summary>
    private static UsageScopeDto MapUsageScope(UsageScopeRow row) => new()
    {
        Id = row.ScopeId,
        Name = row.Name,
        ParentZoneId = row.ParentZoneId,
        ParentZoneName = row.ParentZoneName,
        Depth = row.Depth,
        KwhTotal = row.KwhTotal,
        KwhMeasured = row.KwhMeasured,
        KwhEstimated = row.KwhEstimated,
        WattsAvg = row.WattsAvg,
        WattsPeak = row.WattsPeak,
        SharePercent = row.ShareOfTotalPercent,
        CoverageRatio = row.CoverageRatio,
        CostUsd = row.CostUsd,
        SourceKind = row.SourceKind.ToString(),
        IsRolledIntoParent = row.IsRolledIntoParent,
        IsCoveredByUpstreamMeter = row.IsCoveredByUpstreamMeter
    };

    /// <summary>
    /// Each hour row is copied as it stands, including how many days went into it.
    /// </summary>
    private static UsageHourDto MapUsageHour(UsageHourRow row) => new()
    {
        LocalHour = row.LocalHour,
        KwhTotal = row.KwhTotal,
        WattsAvg = row.WattsAvg,
        WattsPeak = row.WattsPeak,
        DayCount = row.DayCount
    };

    // ---- Storage and environment -----------------------------------------------------------

    private async Task<IResult> GetStorageMetricsAsync()
    {
        // The service's metrics object is returned as it is.
        using var scope = _serviceProvider.CreateScope();
        return Results.Ok(await scope.ServiceProvider.GetRequiredService<IStorageService>().GetDatabaseMetricsAsync());
    }

    /// <summary>The storage growth forecast for a local retention in days (by default the one day the cloud archive keeps locally).</summary>
    private async Task<IResult> GetStorageForecastAsync(int? retentionDays)
    {
        // The pattern is false for null, so only an explicit value of 0 or below is rejected.
        if (retentionDays is < 1)
        {
            return Results.BadRequest("retentionDays must be at least 1.");
        }

        using var scope = _serviceProvider.CreateScope();
        var storage = scope.ServiceProvider.GetRequiredService<IStorageService>();
        // Without a value, the local retention kept by the cloud history archive is used.
        return Results.Ok(await storage.GetStorageForecastAsync(retentionDays ?? ICloudHistoryArchiveService.LocalHistoryRetentionDays));
    }

    /// <summary>
    /// The fields are nullable so that a missing JSON property gives 400, not a silent zero.
    /// </summary>
    private sealed record EnvironmentReadingRequest(int? ZoneId, double? Temperature, DateTime? Timestamp);

    /// <summary>Stores an outside sensor's temperature for a zone, stamped now (UTC) unless the reading carries its time.</summary>
    private async Task<IResult> IngestEnvironmentReadingAsync(EnvironmentReadingRequest request)
    {
        // Both values are required. A missing timestamp is allowed.
        if (request.ZoneId is not { } zoneId || request.Temperature is not { } temperature)
        {
            return Results.BadRequest("zoneId and temperature are required.");
        }

        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // The zone must exist before a sample is stored for it, otherwise the answer is 404.
        if (!await db.Zones.AnyAsync(zone => zone.Id == zoneId))
        {
            return Results.NotFound($"No zone {zoneId}.");
        }

        // A given timestamp goes through ToUtc; without one, the current UTC time is used.
        var sample = new EnvironmentalSample { ZoneId = zoneId, Temperature = temperature, Timestamp = ToUtc(request.Timestamp) ?? DateTime.UtcNow };
        db.EnvironmentalSamples.Add(sample);
        await db.SaveChangesAsync();
        // The answer is 201 with the stored sample, including its new id.
        return Results.Created($"/api/zones/{zoneId}/history?metric=environment", new { sample.Id, sample.ZoneId, TimestampUtc = sample.Timestamp, sample.Temperature });
    }

    // ---- Shared helpers --------------------------------------------------------------------

    private readonly record struct UtcRange(DateTime Start, DateTime End);

    /// <summary>[start, end] in UTC, the last 24 hours when absent; null when end is before start.</summary>
    private static UtcRange? ReadRange(DateTime? start, DateTime? end)
    {
        // A missing end means now, and a missing start means 24 hours before the end. With only
        // end given as T, the range is T minus 24 h to T.
        var endUtc = ToUtc(end) ?? DateTime.UtcNow;
        var startUtc = ToUtc(start) ?? endUtc - s_defaultRange;
        // Equal bounds are allowed; only an end earlier than the start gives null.
        return endUtc < startUtc ? null : new UtcRange(startUtc, endUtc);
    }

    /// <summary>History points with their stored timestamps marked UTC.</summary>
    private static List<object> Points(IEnumerable<DataPoint> points)
        => points.Select(point => (object)new { Timestamp = ToUtc(point.Timestamp), point.Value }).ToList();

    /// <summary>
    /// Reads the first settings row untracked, or returns a new default object without saving it
    /// when the table is empty.
    /// </summary>
    private static async Task<SiteSettings> ReadSiteSettingsAsync(TalraRaDbContext db)
        => await db.SiteSettings.AsNoTracking().FirstOrDefaultAsync() ?? new SiteSettings();

    /// <summary>The member of T with that name, ignoring case; null for null or an unknown name (numbers are not names).</summary>
    private static T? ParseEnumName<T>(string? text) where T : struct, Enum
        => Enum.GetNames<T>().FirstOrDefault(name => string.Equals(name, text?.Trim(), StringComparison.OrdinalIgnoreCase)) is { } found
            ? Enum.Parse<T>(found)
            : null;

    /// <summary>
    /// Each helper fixes the status code and message text of one error, so every endpoint words
    /// that error the same way.
    /// </summary>
    private static IResult ReversedRange() => Results.BadRequest("end is before start.");

    private static IResult BadMetric() => Results.BadRequest("metric must be power or voltage.");

    private static IResult DeviceNotFound(int id) => Results.NotFound($"No device {id}.");

    private static IResult PoolNotFound(int id) => Results.NotFound($"No mining pool {id}.");

    private static IResult LogbookEntryNotFound(int id) => Results.NotFound($"No logbook entry {id}.");
}
