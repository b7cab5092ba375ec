/*
 * Turns fleet, pool, price, weather and maintenance data into text and HTML fragments for the
 * local dashboard pages. Small mapper methods reduce entities and service results to private
 * records or DTOs: pool, weather, price and maintenance summaries, plus the page status badge. The
 * Render methods then build markup from those records with StringBuilder or interpolated strings.
 * The age helpers all go through GetAge, which measures against a UTC "now" and treats future
 * timestamps as age zero. Tones become CSS classes only through GetToneClass and GetAccentClass.
 * Zone statistics and zone markup both recurse through sub-zones.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Api;
using AlveTia.Core.Models.Obnefen;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// The formatting, summary and rendering helpers of the local dashboard pages. Numbers and dates
/// are written with the invariant culture, and every text taken from data is HTML-encoded.
/// </summary>
public partial class ApiService
{
    /// <summary>Miners last seen longer ago than this count as old and are hidden from the miners page.</summary>
    private static readonly TimeSpan s_localMinersCurrentFleetWindow = TimeSpan.FromHours(24);

    /// <summary>A pool that reported hashrate within this time counts as online (the pool monitor polls every minute).</summary>
    private static readonly TimeSpan s_poolOnlineWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Badge text plus the hex colour it is drawn in.
    /// </summary>
    private sealed record DashboardStatus(string Text, string Color);

    /// <summary>
    /// Available is false whenever Temperature is only the "--" placeholder, and the weather card
    /// keys its pill and tone off this flag.
    /// </summary>
    private sealed record WeatherSummary(string Temperature, string Description, bool Available);

    /// <summary>
    /// PriceText is the formatted price or "--"; Meta carries status, pricing zone and age; Tone
    /// picks the card's pill class.
    /// </summary>
    private sealed record PriceSummary(string PriceText, string Meta, DashboardTone Tone);

    /// <summary>
    /// Primary is the headline line, Status the detail line, and SuppressedAlerts24h is passed
    /// through unchanged from the caller.
    /// </summary>
    private sealed record MaintenanceSummary(string Primary, string Status, int SuppressedAlerts24h, DashboardTone Tone);

    /// <summary>
    /// ProfileCode is already normalized by CreatePoolSummary, so later catalog lookups and
    /// distinct counts can use it directly; IsOnline is fixed when the summary is built.
    /// </summary>
    private sealed record PoolSummary(string Name, MiningPoolType Type, string ProfileCode, double HashrateThs, double ExpectedThs, DateTime? LastUpdated, bool IsOnline);

    /// <summary>
    /// A null value becomes an empty string, so callers can pass optional fields without checking
    /// them first.
    /// </summary>
    private static string Encode(string? value) => HtmlEncoder.Default.Encode(value ?? string.Empty);

    /// <summary>The markup uses single-quoted attributes; the encoder escapes quotes of both kinds.</summary>
    private static string EncodeAttribute(string? value) => Encode(value);

    /// <summary>Host-local date and time; UTC and unspecified values are taken as UTC and converted.</summary>
    private static string FormatAbsoluteLocal(DateTime? value)
    {
        // A missing value and DateTime.MinValue (default) are both treated as never set.
        if (value is not { } time || time == default)
        {
            return "Never";
        }

        // Local values are kept as they are; anything else is re-tagged as UTC before conversion,
        // so an Unspecified value is not shifted twice.
        var local = time.Kind == DateTimeKind.Local ? time : DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime();
        return local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>Watts scaled to W, kW or MW, as the page's chart script formats them.</summary>
    private static string FormatPowerAuto(double watts)
    {
        // The thresholds use the magnitude so negative readings scale too, e.g. -2500 gives "-2.5
        // kW" and 1500 gives "1.5 kW".
        var abs = Math.Abs(watts);
        return abs >= 1_000_000
            ? string.Create(CultureInfo.InvariantCulture, $"{watts / 1_000_000:F2} MW")
            : abs >= 1000
                ? string.Create(CultureInfo.InvariantCulture, $"{watts / 1000:F1} kW")
                : string.Create(CultureInfo.InvariantCulture, $"{watts:F0} W");
    }

    /// <summary>The age of a timestamp at nowUtc; unspecified kinds count as UTC, and a future time is age zero.</summary>
    internal static TimeSpan GetAge(DateTime nowUtc, DateTime timestamp)
    {
        // Subtracting a UTC-normalized timestamp from nowUtc keeps mixed-kind values comparable.
        var age = nowUtc - ToUtc(timestamp)!.Value;
        // A timestamp slightly ahead of nowUtc, e.g. from clock skew, reports 0 rather than a
        // negative age.
        return age < TimeSpan.Zero ? TimeSpan.Zero : age;
    }

    /// <summary>"30s", "5m", "2h 5m" or "3d 4h".</summary>
    private static string FormatShortDuration(TimeSpan duration)
    {
        // Each branch truncates the total to whole units. For example, 3725 s is over an hour but
        // under a day, so it prints "1h 2m".
        if (duration.TotalMinutes < 1)
            return $"{(int)duration.TotalSeconds}s";
        // Under an hour the seconds are shown unless they are zero: 330 s gives "5m 30s" and 300 s
        // gives "5m".
        if (duration.TotalHours < 1)
            return duration.Seconds == 0 ? $"{(int)duration.TotalMinutes}m" : $"{(int)duration.TotalMinutes}m {duration.Seconds}s";
        if (duration.TotalDays < 1)
            return $"{(int)duration.TotalHours}h {duration.Minutes}m";
        return $"{(int)duration.TotalDays}d {duration.Hours}h";
    }

    /// <summary>
    /// Missing or default timestamps print "Never"; otherwise the truncated age is printed with an
    /// " ago" suffix.
    /// </summary>
    private static string FormatShortAge(DateTime nowUtc, DateTime? value)
        => value is { } time && time != default ? $"{FormatShortDuration(GetAge(nowUtc, time))} ago" : "Never";

    /// <summary>The age in words without "ago", for sentences such as "was 5 minutes ago".</summary>
    private static string FormatRelativeAge(DateTime nowUtc, DateTime? value)
    {
        // Unlike FormatShortAge, a missing time reads "an unknown time" so that it fits inside a
        // sentence.
        if (value is not { } time || time == default)
        {
            return "an unknown time";
        }

        var age = GetAge(nowUtc, time);
        // Adds the plural "s" unless the count is exactly 1, so zero reads "0 seconds".
        static string Unit(int count, string name) => $"{count} {name}{(count == 1 ? string.Empty : "s")}";
        // Only the largest whole unit is kept. For example, 90 minutes has TotalHours 1.5, so it
        // becomes "1 hour".
        return age.TotalMinutes < 1 ? Unit((int)age.TotalSeconds, "second")
            : age.TotalHours < 1 ? Unit((int)age.TotalMinutes, "minute")
            : age.TotalDays < 1 ? Unit((int)age.TotalHours, "hour")
            : Unit((int)age.TotalDays, "day");
    }

    /// <summary>The page badge: no devices, stale data, all online, none online, or some online.</summary>
    private static DashboardStatus GetDashboardStatus(int deviceCount, int onlineCount, bool dataStale)
    {
        // The checks run in order. With no devices the badge is always "No Devices", and stale
        // data outranks the online counts, so a fully online but stale fleet shows "Stale Data".
        if (deviceCount == 0)
            return new DashboardStatus("No Devices", "#6c757d");
        if (dataStale)
            return new DashboardStatus("Stale Data", "#f0a63b");
        if (onlineCount == deviceCount)
            return new DashboardStatus("All Online", "#77b748");
        // Reached only when some devices exist, the data is fresh and not all are online.
        return onlineCount == 0
            ? new DashboardStatus("Offline", "#ea5a5a")
            : new DashboardStatus("Partially Online", "#f0a63b");
    }

    /// <summary>Where the site power figure comes from; without a snapshot the pages sum the device readings.</summary>
    private static string GetPowerSourceLabel(PowerSourceKind sourceKind) => sourceKind switch
    {
        PowerSourceKind.Measured => "Measured",
        PowerSourceKind.AsicFallback => "Estimated from ASICs",
        PowerSourceKind.Mixed => "Mixed measured + ASIC estimate",
        PowerSourceKind.DerivedRemainderWithUncertainty => "Derived remainder",
        _ => "Device readings"
    };

    /// <summary>
    /// Ok and Positive share one class; Info and any other tone get no accent class.
    /// </summary>
    private static string GetAccentClass(DashboardTone tone) => tone switch
    {
        DashboardTone.Ok or DashboardTone.Positive => "accent-ok",
        DashboardTone.Warning => "accent-warn",
        DashboardTone.Danger => "accent-danger",
        _ => string.Empty
    };

    /// <summary>
    /// Info and any tone not listed fall back to "info", so the pill always has some class.
    /// </summary>
    private static string GetToneClass(DashboardTone tone) => tone switch
    {
        DashboardTone.Ok or DashboardTone.Positive => "ok",
        DashboardTone.Warning => "warn",
        DashboardTone.Danger => "danger",
        _ => "info"
    };

    /// <summary>Load tone: 90 % and more is danger, 75 % and more a warning.</summary>
    private static DashboardTone GetLoadTone(double loadPercent, bool configured)
        => !configured ? DashboardTone.Info : loadPercent >= 90 ? DashboardTone.Danger : loadPercent >= 75 ? DashboardTone.Warning : DashboardTone.Ok;

    /// <summary>
    /// Uses the same 90/75 thresholds as GetLoadTone but ignores whether a breaker is configured.
    /// RenderZone passes 0 for a missing load, which draws the ok colour.
    /// </summary>
    private static string GetLoadColor(double loadPercent)
        => loadPercent >= 90 ? "var(--danger)" : loadPercent >= 75 ? "var(--warn)" : "var(--ok)";

    /// <summary>
    /// A reading's phases differ by 15 % or more of their mean (the band where PhaseBalanceAnalyzer
    /// starts to mark a reading down); phases drawing nothing are left out.
    /// </summary>
    private static bool HasPhaseImbalance(ObnefenReading? reading)
    {
        // With no reading there is nothing to compare, so no imbalance badge is shown.
        if (reading is null)
        {
            return false;
        }

        // Phases at zero or below are dropped. A single-phase device therefore keeps one value and
        // can never count as imbalanced.
        var phases = new[] { reading.WattsA, reading.WattsB, reading.WattsC }.Where(watts => watts > 0).ToList();
        // Worked example: A=1000, B=800, C=0 leaves [1000, 800]; the spread is 200 and the mean
        // 900, and 0.22 >= 0.15, so the result is true.
        return phases.Count > 1 && (phases.Max() - phases.Min()) / phases.Average() >= 0.15;
    }

    /// <summary>The effective-power snapshot when that service is registered and answers; otherwise null.</summary>
    private static async Task<EffectivePowerSnapshot?> TryGetEffectivePowerSnapshotAsync(IServiceProvider services, CancellationToken cancellationToken = default)
    {
        // The service is optional in the container, so the pages still render without it.
        var effectivePowerService = services.GetService<IEffectivePowerService>();
        if (effectivePowerService is null)
        {
            return null;
        }

        // Any exception, including a cancellation, gives null, and callers then fall back to
        // summing device readings.
        try
        {
            return await effectivePowerService.GetSnapshotAsync(cancellationToken);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A pool counts as online only if it has positive hashrate and a LastUpdated no older than the
    /// window, measured against the current UTC clock at call time.
    /// </summary>
    private static bool IsPoolOnline(MiningPool pool)
        => pool.LastHashrate > 0 && pool.LastUpdated is { } updated && GetAge(DateTime.UtcNow, updated) <= s_poolOnlineWindow;

    /// <summary>
    /// Takes a one-time snapshot of the pool, including its online state, so every card on one page
    /// render agrees.
    /// </summary>
    private static PoolSummary CreatePoolSummary(MiningPool pool) => new(
        pool.CustomerName,
        pool.Type,
        MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode),
        pool.LastHashrate,
        pool.ExpectedHashrate,
        pool.LastUpdated,
        IsPoolOnline(pool));

    /// <summary>
    /// Copies the health fields one-to-one into the API DTO.
    /// </summary>
    private static ApiPriceFeedHealthDto MapPriceFeedHealth(PriceFeedHealth health) => new()
    {
        IsOutageActive = health.IsOutageActive,
        ConsecutiveFailures = health.ConsecutiveFailures,
        LastSuccessUtc = health.LastSuccessUtc,
        LastFailureUtc = health.LastFailureUtc,
        StatusMessage = health.StatusMessage
    };

    /// <summary>The banner shows only while automation and weather are on and there are devices to drive.</summary>
    private static ApiGigaAirWeatherAutomationDto MapGigaAirWeatherAutomation(GigaAirWeatherAutomationSettings? settings, bool weatherEnabled, int targetDeviceCount) => new()
    {
        IsVisible = settings?.IsEnabled == true && weatherEnabled && targetDeviceCount > 0,
        Status = settings?.LastStatus ?? string.Empty,
        StatusMessage = settings?.LastStatusMessage ?? string.Empty,
        LastEvaluatedAtUtc = settings?.LastEvaluatedAtUtc,
        LastAppliedProfileName = settings?.LastAppliedProfileName,
        LastSuccessfulDeviceCount = settings?.LastSuccessfulDeviceCount ?? 0,
        TargetDeviceCount = targetDeviceCount,
        LastFailedDeviceCount = settings?.LastFailedDeviceCount ?? 0,
        LastErrorMessage = settings is { LastFailedDeviceCount: > 0 } ? settings.LastStatusMessage : null
    };

    /// <summary>One miner of the miners page: address, zone, credential and profile names, figures and last contact.</summary>
    private static object MapLocalMiner(
        AsicFleetMinerState miner,
        Dictionary<int, string> zonesById,
        Dictionary<string, string> credentialProfiles,
        DateTime nowUtc)
    {
        // The normalized code is used both for the display name and for hashrate formatting, so
        // the two always agree.
        var profileCode = MiningProfileCatalog.NormalizeCode(miner.MiningProfileCode);
        var lastSeen = GetLocalMinerLastSeenUtc(miner);
        // The result is an anonymous object, so this method alone defines the shape of a miner
        // row.
        return new
        {
            ipAddress = miner.IpAddress,
            zone = miner.ZoneId is { } zoneId && zonesById.TryGetValue(zoneId, out var zoneName) ? zoneName : "Unassigned",
            credentialProfile = miner.CredentialProfileId is { } profileId && credentialProfiles.TryGetValue(profileId, out var profileName) ? profileName : "Default",
            profile = MiningProfileCatalog.Get(profileCode).DisplayName,
            firmware = miner.FirmwareFamily,
            state = miner.ConnectionState.ToString(),
            miningState = miner.MiningState,
            isMining = miner.IsMining,
            hashrateDisplay = miner.HashrateThs is { } ths ? MiningProfileCatalog.FormatHashrate(ths, profileCode) : "--",
            powerDisplay = miner.Wattage is { } watts ? FormatPowerAuto(watts) : "--",
            lastSeen = FormatShortAge(nowUtc, lastSeen),
            latestError = miner.LatestError?.Message ?? miner.LatestErrorCode ?? string.Empty
        };
    }

    /// <summary>The zone with its own devices' latest readings and online workers, and its sub-zones likewise.</summary>
    private static ZoneStats BuildZoneStats(Zone zone, List<ObnefenReading> readings, List<Worker> onlineWorkers)
    {
        // Only this zone's own enabled devices are matched. Readings of devices in sub-zones are
        // left to the recursive calls for those sub-zones.
        var deviceIds = zone.Devices.Where(device => device.Enabled).Select(device => device.Id).ToHashSet();
        // Sub-zones are sorted for display before recursion, so the whole tree comes back in
        // display order. Workers are counted only where their ZoneId equals this zone's Id.
        return new ZoneStats(
            zone,
            readings.Where(reading => deviceIds.Contains(reading.DeviceId)).ToList(),
            onlineWorkers.Count(worker => worker.ZoneId == zone.Id),
            Core.Helpers.ZoneOrdering.SortForDisplay(zone.SubZones).Select(sub => BuildZoneStats(sub, readings, onlineWorkers)).ToList());
    }

    private static async Task<WeatherSummary> GetWeatherSummaryAsync(IWeatherService weatherService)
    {
        // When weather is disabled, the weather service is not called at all.
        if (!weatherService.IsEnabled)
        {
            return new WeatherSummary("--", "Weather disabled", false);
        }

        var weather = await weatherService.GetCurrentWeatherAsync();
        // These two descriptions are treated as setup messages rather than weather. They are shown
        // as the description while the card is marked unavailable.
        if (weather is null || weather.Description is "Set Location" or "Invalid API Key")
        {
            return new WeatherSummary("--", weather?.Description ?? "No weather data", false);
        }

        return new WeatherSummary(string.Create(CultureInfo.InvariantCulture, $"{weather.Temperature:F1} °C"), weather.Description, true);
    }

    /// <summary>
    /// The live price with its status, zone and age; after a restart the last stored price of the
    /// zone stands in. High prices show as danger, a feed outage as a warning.
    /// </summary>
    private static async Task<PriceSummary> GetPriceSummaryAsync(TalraRaDbContext dbContext, IPriceService priceService, SiteSettings siteSettings)
    {
        // When pricing is disabled, the page shows the Info tone instead of a warning.
        if (!priceService.IsEnabled)
        {
            return new PriceSummary("--", "Pricing disabled", DashboardTone.Info);
        }

        // These are the live in-memory values from the price service; they are replaced only when
        // no live price exists.
        var price = priceService.LastPrice;
        var updated = priceService.LastUpdate;
        if (price is null)
        {
            // Takes the newest stored sample for the configured zone, and its timestamp becomes
            // the age shown in the meta text.
            var stored = await dbContext.PriceSamples.AsNoTracking()
                .Where(sample => sample.Zone == siteSettings.PricingZone)
                .OrderByDescending(sample => sample.TimestampUtc)
                .FirstOrDefaultAsync();
            (price, updated) = (stored?.Price, stored?.TimestampUtc);
        }

        // Reached when there is neither a live nor a stored price; the card then warns.
        if (price is null)
        {
            return new PriceSummary("--", $"No price yet | {siteSettings.PricingZone}", DashboardTone.Warning);
        }

        // An active feed outage outranks the price status, so even a high price shows as a warning
        // while the feed is down.
        var tone = priceService.FeedHealth.IsOutageActive
            ? DashboardTone.Warning
            : priceService.CurrentStatus switch
            {
                PriceStatus.High => DashboardTone.Danger,
                PriceStatus.Amazing or PriceStatus.Negative => DashboardTone.Positive,
                _ => DashboardTone.Ok
            };
        // The status text comes from the service even when the price came from storage. An unknown
        // update time shows "Never".
        var meta = $"{priceService.CurrentStatus} | {siteSettings.PricingZone} | {FormatShortAge(DateTime.UtcNow, updated)}";
        return new PriceSummary(string.Create(CultureInfo.InvariantCulture, $"${price.Value:F2}/MWh"), meta, tone);
    }

    private static MaintenanceSummary CreateMaintenanceSummary(List<MaintenanceWindow> windows, int suppressedAlerts24h)
    {
        // With no windows, alerts are shown as live, but the suppressed count from the last 24
        // hours is still passed through.
        if (windows.Count == 0)
        {
            return new MaintenanceSummary("No active maintenance", "Alerts live", suppressedAlerts24h, DashboardTone.Ok);
        }

        // Each window is labelled by its target name or, failing that, by its scope enum name. For
        // example, one window gives "1 active window".
        var status = string.Join(", ", windows.Select(window => $"{window.TargetName ?? window.Scope.ToString()}: {window.Reason}"));
        return new MaintenanceSummary($"{windows.Count} active window{(windows.Count == 1 ? string.Empty : "s")}", status, suppressedAlerts24h, DashboardTone.Warning);
    }

    /// <summary>
    /// One profile's combined hashrate (pools of different profiles cannot be added), the number of
    /// mining types otherwise.
    /// </summary>
    private static string FormatMiningProfileAggregate(List<PoolSummary> pools, double totalHashrateThs)
    {
        // Codes are compared case-insensitively, so "a" and "A" count as one profile, and the
        // total is formatted with the first code found.
        var codes = pools.Select(pool => pool.ProfileCode).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return codes.Count switch
        {
            0 => "No pools",
            1 => MiningProfileCatalog.FormatHashrate(totalHashrateThs, codes[0]),
            _ => $"{codes.Count} mining types"
        };
    }

    /// <summary>
    /// Blank or whitespace messages render nothing, so no empty error box appears.
    /// </summary>
    private static string RenderAutomationError(string? message)
        => string.IsNullOrWhiteSpace(message) ? string.Empty : $"<div class='error'>{Encode(message)}</div>";

    private static string RenderOperationsGlance(
        List<PoolSummary> pools,
        double totalHashrateThs,
        int onlinePools,
        WeatherSummary weather,
        PriceSummary price,
        MaintenanceSummary maintenance)
    {
        // Every text argument is HTML-encoded; only extraClass and the tone class go into the
        // markup raw.
        static string Card(string extraClass, string eyebrow, string title, string primary, string meta, DashboardTone tone) => $@"
            <section class='card ops-card {extraClass}'>
                <div class='ops-card-head'><span class='ops-eyebrow'>{Encode(eyebrow)}</span><span class='pill {ToneClass(tone)}'>{Encode(title)}</span></div>
                <div class='ops-primary'>{Encode(primary)}</div>
                <div class='ops-meta'>{Encode(meta)}</div>
            </section>";
        // A static local function can call the static class method directly; this wrapper only
        // shortens the template.
        static string ToneClass(DashboardTone tone) => GetToneClass(tone);

        // Mining shows a warning when no pool exists or any pool is offline.
        var miningTone = pools.Count == 0 || onlinePools < pools.Count ? DashboardTone.Warning : DashboardTone.Ok;
        // The cards come in a fixed order: mining, weather, price and maintenance. The price
        // card's pill shows the tone name itself.
        return $@"
        <div class='grid ops-glance-grid'>{Card(string.Empty, "Mining", $"{onlinePools}/{pools.Count} pools online", FormatMiningProfileAggregate(pools, totalHashrateThs), $"{pools.Count} enabled pool{(pools.Count == 1 ? string.Empty : "s")}", miningTone)}{Card(string.Empty, "Weather", weather.Available ? "Live" : "Unavailable", weather.Temperature, weather.Description, weather.Available ? DashboardTone.Ok : DashboardTone.Warning)}{Card("price", "Power Price", price.Tone.ToString(), price.PriceText, price.Meta, price.Tone)}{Card(string.Empty, "Maintenance", $"Suppressed 24h: {maintenance.SuppressedAlerts24h}", maintenance.Primary, maintenance.Status, maintenance.Tone)}
        </div>";
    }

    /// <summary>
    /// Expected hashrate shows "--" when it is zero or below. The online and offline label is a
    /// fixed literal, so it is not encoded.
    /// </summary>
    private static string RenderPool(PoolSummary pool)
        => $@"
                    <section class='pool-card'>
                        <div class='pool-card-head'>
                            <span class='pool-name'>{Encode(pool.Name)}</span>
                            <span class='pill {GetToneClass(pool.IsOnline ? DashboardTone.Ok : DashboardTone.Danger)}'>{(pool.IsOnline ? "Online" : "Offline")}</span>
                        </div>
                        <div class='pool-meta'>{Encode(pool.Type.ToString())} | {Encode(MiningProfileCatalog.Get(pool.ProfileCode).DisplayName)}</div>
                        <div class='kv'>
                            <div class='kv-row'><span>Hashrate</span><strong>{Encode(MiningProfileCatalog.FormatHashrate(pool.HashrateThs, pool.ProfileCode))}</strong></div>
                            <div class='kv-row'><span>Expected</span><strong>{Encode(pool.ExpectedThs > 0 ? MiningProfileCatalog.FormatHashrate(pool.ExpectedThs, pool.ProfileCode) : "--")}</strong></div>
                            <div class='kv-row'><span>Last update</span><strong>{FormatShortAge(DateTime.UtcNow, pool.LastUpdated)}</strong></div>
                        </div>
                    </section>";

    /// <summary>
    /// A zone card inside a draggable item of its parent's list, with chart triggers for its power
    /// and, when an aisle sensor reads, its environment; its sub-zones follow in their own list.
    /// </summary>
    private static string RenderZone(LocalDashboardZoneRow zone, int depth, DateTime nowUtc, SiteSettings siteSettings)
    {
        // Ids are written with the invariant culture so the data attributes hold plain digits in
        // every locale.
        var id = zone.Zone.Id.ToString(CultureInfo.InvariantCulture);
        var name = EncodeAttribute(zone.Zone.Name);
        // Top-level zones get an empty data-parent-zone-id.
        var parent = zone.Zone.ParentZoneId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        var html = new StringBuilder();
        // The zone name goes through Encode in the text and through EncodeAttribute in the data
        // attributes. The amp figures are formatted with the invariant culture passed to Append.
        html.Append(CultureInfo.InvariantCulture, $@"
                <div class='zone-order-item' draggable='true' data-zone-id='{id}' data-parent-zone-id='{parent}'>
                <details class='zone-group' data-details-key='zone-{id}' open>
                    <summary>
                        <div class='zone-card-head'>
                            <span class='zone-title'>{Encode(zone.Zone.Name)}</span>
                            <span class='zone-reads'>{zone.OnlineDevices}/{zone.DeviceCount} devices online{(zone.StaleDevices > 0 ? $" | {zone.StaleDevices} stale" : string.Empty)} | {Encode(GetPowerSourceLabel(zone.SourceKind))}</span>
                        </div>
                    </summary>
                    <div class='zone-card'>
                        <div class='zone-metric-grid'>
                            <div class='zone-metric chartable' data-chart-trigger data-zone-id='{id}' data-zone-name='{name}' data-metric='power' data-chart-title='Power' tabindex='0' role='button'>
                                <div class='zone-metric-title'>Power</div>
                                <div class='zone-metric-value'>{FormatPowerAuto(zone.Watts)}</div>
                                <div class='zone-metric-subvalue'>A {zone.AmpsA:F1} A | B {zone.AmpsB:F1} A | C {zone.AmpsC:F1} A</div>
                            </div>
                            <div class='zone-metric'>
                                <div class='zone-metric-title'>Breaker Load</div>
                                <div class='zone-metric-value'>{(zone.LoadPercent is { } load ? $"{load:F1}%" : "--")}</div>
                                <div class='zone-mini-bar'><div class='zone-mini-fill' style='width:{Math.Min(zone.LoadPercent ?? 0, 100):F0}%; background:{GetLoadColor(zone.LoadPercent ?? 0)};'></div></div>
                                <div class='zone-metric-subvalue'>{(zone.Zone.BreakerAmps > 0 ? $"{zone.Zone.BreakerAmps:F0} A breaker" : "Breaker not configured")}</div>
                            </div>
                            <div class='zone-metric'>
                                <div class='zone-metric-title'>Mining</div>
                                <div class='zone-metric-value'>{zone.OnlineMiners} miners</div>
                                <div class='zone-metric-subvalue'>{zone.MinerHashrateThs:F1} TH/s | {zone.OnlineWorkers}/{zone.TotalWorkers} workers online</div>
                            </div>");
        // The environment tile and its chart trigger appear only when at least one aisle
        // temperature is present.
        if (zone.HotAisleTemperature.HasValue || zone.ColdAisleTemperature.HasValue)
        {
            html.Append(CultureInfo.InvariantCulture, $@"
                            <div class='zone-metric chartable' data-chart-trigger data-zone-id='{id}' data-zone-name='{name}' data-metric='environment' data-chart-title='Environment' tabindex='0' role='button'>
                                <div class='zone-metric-title'>Environment</div>
                                <div class='zone-metric-value'>{FormatTemperature(zone.HotAisleTemperature, siteSettings)} hot</div>
                                <div class='zone-metric-subvalue'>{FormatTemperature(zone.ColdAisleTemperature, siteSettings)} cold</div>
                            </div>");
        }

        // Closes the metric grid, the card, the details element and the draggable item, in that
        // order.
        html.Append(@"
                        </div>
                    </div>
                </details>
                </div>");
        // Depth sets only the indent of the nested list: a zone at depth 0 indents its sub-zones
        // by 18px, and one at depth 1 by 36px.
        if (zone.SubZones.Count > 0)
        {
            // The sub-zones' list follows the item rather than sitting inside it, so dragging a
            // sub-zone does not also start a drag of its parent.
            html.Append(CultureInfo.InvariantCulture, $@"
                <div class='zone-order-list zone-stack' data-parent-zone-id='{id}' style='margin-left:{(depth + 1) * 18}px;'>");
            // Each sub-zone is rendered recursively with depth + 1, inside a list that
            // data-parent-zone-id ties to this zone.
            foreach (var subZone in zone.SubZones)
            {
                html.Append(RenderZone(subZone, depth + 1, nowUtc, siteSettings));
            }

            html.Append(@"
                </div>");
        }

        return html.ToString();
    }

    /// <summary>Celsius, or Fahrenheit for imperial sites, as the page's charts show it.</summary>
    private static string FormatTemperature(double? celsius, SiteSettings siteSettings)
    {
        // A missing reading shows "--" in both unit systems.
        if (celsius is not { } value)
        {
            return "--";
        }

        // The unit setting is matched case-insensitively, and anything other than "imperial"
        // prints Celsius. For example, 20 °C becomes 68.0 °F.
        return string.Equals(siteSettings.WeatherUnits, "imperial", StringComparison.OrdinalIgnoreCase)
            ? string.Create(CultureInfo.InvariantCulture, $"{value * 9 / 5 + 32:F1} °F")
            : string.Create(CultureInfo.InvariantCulture, $"{value:F1} °C");
    }

    /// <summary>The device table; each cell carries its column name for the narrow-screen layout.</summary>
    private static string RenderDeviceSection(List<DashboardDeviceRow> devices, DateTime nowUtc)
    {
        var html = new StringBuilder();
        // Unlike the zone groups, this section has no open attribute, so it starts collapsed.
        html.Append(CultureInfo.InvariantCulture, $@"
        <details class='section-toggle' data-details-key='section-devices'>
            <summary class='section-toggle-summary'>
                <div class='section-header'>
                    <div>
                        <h2 class='section-title'>Devices</h2>
                        <div class='section-meta'>{devices.Count} device row{(devices.Count == 1 ? string.Empty : "s")}</div>
                    </div>
                </div>
            </summary>
            <div class='section-toggle-content'>
                <div class='table-wrap'>
                    <table>
                        <thead><tr><th>Device</th><th>Zone</th><th>Status</th><th class='right'>Power</th><th>Phases</th><th class='right'>Temp</th><th>Last update</th></tr></thead>
                        <tbody>");
        foreach (var device in devices)
        {
            // Online outranks stale, and stale outranks offline, so the pill tone and the label
            // always match.
            var tone = device.IsOnline ? DashboardTone.Ok : device.IsStale ? DashboardTone.Warning : DashboardTone.Danger;
            var status = device.IsOnline ? "Online" : device.IsStale ? "Stale" : "Offline";
            // All text taken from the device, such as name, address, status message and zone, is
            // encoded. The status label is one of three literals.
            html.Append(CultureInfo.InvariantCulture, $@"
                            <tr>
                                <td data-label='Device'><div class='device-name-block'><span class='device-name'>{Encode(device.Name)}</span><div class='device-meta'>{Encode(device.IpAddress)}{(string.IsNullOrWhiteSpace(device.StatusMessage) ? string.Empty : " | " + Encode(device.StatusMessage))}</div></div></td>
                                <td data-label='Zone'>{Encode(device.ZoneName)}</td>
                                <td data-label='Status'><span class='pill {GetToneClass(tone)}'>{status}</span>{(device.PhaseImbalance ? " <span class='pill warn'>Phase imbalance</span>" : string.Empty)}</td>
                                <td data-label='Power' class='right'>{FormatPowerAuto(device.TotalWatts)}</td>
                                <td data-label='Phases'><div class='phase-chip-row'><span class='phase-chip'>A <strong>{FormatPowerAuto(device.WattsA)}</strong></span><span class='phase-chip'>B <strong>{FormatPowerAuto(device.WattsB)}</strong></span><span class='phase-chip'>C <strong>{FormatPowerAuto(device.WattsC)}</strong></span></div></td>
                                <td data-label='Temp' class='right'>{(device.Temperature is { } temperature ? $"{temperature:F1} °C" : "--")}</td>
                                <td data-label='Last update'>{FormatShortAge(nowUtc, device.LastUpdate)}</td>
                            </tr>");
        }

        // Closes the table body, the table, its wrapper, the content div and the details element
        // before returning the markup.
        return html.Append(@"
                        </tbody>
                    </table>
                </div>
            </div>
        </details>").ToString();
    }
}
