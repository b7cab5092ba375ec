/*
 * Builds the HTML for the miners dashboard context strip from database rows, in-memory device
 * readings and injected weather and price services. Each enabled device is paired with its newest
 * reading and judged fresh or stale against a threshold derived from the site refresh rate. The
 * per-device rows are reduced to counts, power and freshness figures, and these are combined with
 * pool and miner hashrate, weather, power price and maintenance summaries. The results fill seven
 * context cards built by RenderMinersContextCard.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Obnefen;
using AlveTia.Infrastructure.Data;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlveTia.Infrastructure.Services;

public partial class ApiService : IHostedService
{
    private static async Task<string> RenderMinersHtml(
        DateTime nowUtc,
        IServiceProvider services,
        TalraRaDbContext dbContext,
        SiteSettings siteSettings,
        IReadOnlyList<AsicFleetMinerState> miners)
    {
        var deviceStateService = services.GetRequiredService<IDeviceStateService>();
        var weatherService = services.GetRequiredService<IWeatherService>();
        var priceService = services.GetRequiredService<IPriceService>();
        var devices = await dbContext.Devices.AsNoTracking().Where(device => device.Enabled).ToListAsync();
        // Sorting newest-first, grouping by DeviceId and taking each group's first element keeps
        // only the latest reading per device, so ToDictionary never sees a duplicate key.
        var latestReadingsByDevice = deviceStateService.GetAllReadings()
            .OrderByDescending(reading => reading.Timestamp)
            .GroupBy(reading => reading.DeviceId)
            .Select(group => group.First())
            .ToList()
            .ToDictionary(reading => reading.DeviceId);
        // Stale threshold is three refresh intervals with a 30-second floor: a refresh of 5 s
        // gives 15 s, which is raised to 30 s, while 20 s gives 60 s.
        var staleAfter = TimeSpan.FromSeconds(System.Math.Max(siteSettings.RefreshRateSeconds * 3, 30));
        var deviceRows = new List<DashboardDeviceRow>();
        foreach (var device in devices)
        {
            latestReadingsByDevice.TryGetValue(device.Id, out var reading);
            // Prefers the live reading's timestamp and falls back to the device's stored
            // LastSuccess. When both are null, the device is neither online nor stale, so it is
            // counted as offline.
            var lastUpdate = reading?.Timestamp ?? device.LastSuccess;
            var freshness = lastUpdate.HasValue && GetAge(nowUtc, lastUpdate.Value) <= staleAfter;
            // A device is online only if its reading says so and that reading is fresh. With no
            // reading, all watt values are zero and the temperature stays null.
            deviceRows.Add(new DashboardDeviceRow
            {
                Id = device.Id,
                Name = device.Name,
                ZoneName = device.Zone?.Name ?? "Unassigned",
                IpAddress = device.IpAddress,
                IsOnline = (reading?.IsOnline ?? false) && freshness,
                IsStale = lastUpdate.HasValue && !freshness,
                LastUpdate = lastUpdate,
                TotalWatts = reading?.WattsTotal ?? 0,
                WattsA = reading?.WattsA ?? 0,
                WattsB = reading?.WattsB ?? 0,
                WattsC = reading?.WattsC ?? 0,
                Temperature = reading?.Temperature,
                StatusMessage = reading?.StatusMessage ?? string.Empty
            });
        }

        var onlineCount = deviceRows.Count(device => device.IsOnline);
        var staleCount = deviceRows.Count(device => device.IsStale && !device.IsOnline);
        // Offline is the remainder after online and stale devices, clamped so it cannot go
        // negative.
        var offlineCount = System.Math.Max(deviceRows.Count - onlineCount - staleCount, 0);
        var localDeviceTotalWatts = deviceRows.Where(device => device.IsOnline).Sum(device => device.TotalWatts);
        var effectivePowerSnapshot = await TryGetEffectivePowerSnapshotAsync(services);
        // Site watts from the effective power snapshot win when a snapshot is returned; otherwise
        // the total is the sum of the online devices' own watts.
        var totalWatts = effectivePowerSnapshot?.SiteWatts ?? localDeviceTotalWatts;
        // Max over nullable DateTime returns null when there are no rows with updates, which makes
        // dataStale true.
        var lastSuccessTime = deviceRows.Where(device => device.LastUpdate.HasValue).Select(device => device.LastUpdate).Max();
        var dataStale = !lastSuccessTime.HasValue || GetAge(nowUtc, lastSuccessTime.Value) > staleAfter;
        var status = GetDashboardStatus(deviceRows.Count, onlineCount, dataStale);
        var miningPools = await dbContext.MiningPools
            .AsNoTracking()
            .Where(pool => pool.Enabled)
            .ToListAsync();
        var enabledPoolCount = miningPools.Count;
        var onlinePoolCount = miningPools.Count(IsPoolOnline);
        // Sums the last hashrate of every enabled pool, whether or not that pool counts as online.
        var fleetPoolHashrateThs = miningPools.Sum(pool => pool.LastHashrate);
        var fleetMinerHashrateThs = miners
            .Where(miner => miner.ConnectionState == AsicMinerConnectionState.Online)
            .Sum(miner => miner.HashrateThs ?? 0d);
        // Profile codes from both pools and miners are normalized and de-duplicated
        // case-insensitively. With no codes the label is "--". With one code, the pool total is
        // formatted when it is above zero, otherwise the online miner total. With two or more
        // codes the label shows only their count.
        var profileCodes = miningPools.Select(pool => MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode))
            .Concat(miners.Select(miner => MiningProfileCatalog.NormalizeCode(miner.MiningProfileCode)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var miningLabel = profileCodes.Count switch
        {
            0 => "--",
            1 => MiningProfileCatalog.FormatHashrate(fleetPoolHashrateThs > 0 ? fleetPoolHashrateThs : fleetMinerHashrateThs, profileCodes[0]),
            _ => $"{profileCodes.Count} mining types"
        };
        var weatherSummary = await GetWeatherSummaryAsync(weatherService);
        var powerPriceSummary = await GetPriceSummaryAsync(dbContext, priceService, siteSettings);
        // Keeps windows that have not ended and either have no end time or end after now. Windows
        // with no end time sort last through DateTime.MaxValue, and at most three are kept.
        var maintenanceWindows = await dbContext.MaintenanceWindows
            .AsNoTracking()
            .Where(window => window.EndedAtUtc == null && (window.EndsAtUtc == null || window.EndsAtUtc > nowUtc))
            .OrderBy(window => window.EndsAtUtc ?? DateTime.MaxValue)
            .Take(3)
            .ToListAsync();
        // Counts suppressed alerts triggered within the trailing 24 hours before nowUtc.
        var suppressedRecently = await dbContext.AlertEvents
            .AsNoTracking()
            .CountAsync(alert => alert.IsSuppressed && alert.TriggeredAt >= nowUtc.AddHours(-24));
        var maintenanceSummary = CreateMaintenanceSummary(maintenanceWindows, suppressedRecently);
        // Accent rules: power warns at zero watts, freshness warns when data is stale, and mining
        // warns when no pools are enabled or any enabled pool is offline.
        return $@"        <section class='dashboard-context' aria-label='Dashboard context'>
            {RenderMinersContextCard("Site", status.Text, $"{onlineCount} online / {offlineCount} offline / {staleCount} stale", status.Color, string.Empty)}
            {RenderMinersContextCard("Site Power", FormatPowerAuto(totalWatts), $"{GetPowerSourceLabel(effectivePowerSnapshot?.SiteSourceKind ?? PowerSourceKind.None)} source", string.Empty, GetAccentClass(totalWatts > 0 ? DashboardTone.Positive : DashboardTone.Warning))}
            {RenderMinersContextCard("Freshness", dataStale ? "Stale" : "Fresh", $"{FormatShortAge(nowUtc, lastSuccessTime)} | {FormatAbsoluteLocal(lastSuccessTime)}", string.Empty, GetAccentClass(dataStale ? DashboardTone.Warning : DashboardTone.Positive))}
            {RenderMinersContextCard("Mining", miningLabel, $"{onlinePoolCount} / {enabledPoolCount} pools online", string.Empty, GetAccentClass(enabledPoolCount == 0 || onlinePoolCount < enabledPoolCount ? DashboardTone.Warning : DashboardTone.Positive))}
            {RenderMinersContextCard("Weather", weatherSummary.Temperature, weatherSummary.Description, string.Empty, weatherSummary.Available ? string.Empty : GetAccentClass(DashboardTone.Warning))}
            {RenderMinersContextCard("Power Price", powerPriceSummary.PriceText, powerPriceSummary.Meta, string.Empty, GetAccentClass(powerPriceSummary.Tone))}
            {RenderMinersContextCard("Alerts", maintenanceSummary.Primary, $"{maintenanceSummary.Status} | Suppressed 24h: {maintenanceSummary.SuppressedAlerts24h}", string.Empty, GetAccentClass(maintenanceSummary.Tone))}
        </section>";
    }
}
