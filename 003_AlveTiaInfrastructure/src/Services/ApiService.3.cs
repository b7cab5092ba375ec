/*
 * Builds one read-only snapshot of the whole site for the API overview. It opens a DI scope and
 * reads settings, devices, enabled pools, worker counts, alert events and maintenance windows with
 * no-tracking queries. It merges these with in-memory device readings and with the price, BTC
 * price, storage and weather services, then maps the result into an ApiOverviewDto. The same
 * derived counts and power figures feed both the health block and the detailed summaries, so the
 * two sections agree.
 */
using System.Net.Sockets;
using System.Timers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Api;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

public partial class ApiService : IHostedService
{
    /// <summary>
    /// Gathers every value first and builds the DTOs last, so all sections share one nowUtc and one
    /// set of derived counts.
    /// </summary>
    private async Task<ApiOverviewDto> BuildOverviewSnapshotAsync(CancellationToken cancellationToken)
    {
        // The scope is disposed when the method returns, so the scoped DbContext and services
        // resolved below live only for this one snapshot.
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var deviceState = scope.ServiceProvider.GetRequiredService<IDeviceStateService>();
        var priceService = scope.ServiceProvider.GetRequiredService<IPriceService>();
        var btcService = scope.ServiceProvider.GetRequiredService<IBtcPriceService>();
        var storageService = scope.ServiceProvider.GetRequiredService<IStorageService>();
        var weatherService = scope.ServiceProvider.GetRequiredService<IWeatherService>();

        // With no settings row, a default SiteSettings supplies the site name, refresh rate,
        // pricing fields and maximum site power.
        var settings = await db.SiteSettings.AsNoTracking().FirstOrDefaultAsync() ?? new SiteSettings();
        var devices = await db.Devices.AsNoTracking().ToListAsync();
        var gigaAirWeatherSettings = await db.GigaAirWeatherAutomationSettings.AsNoTracking().FirstOrDefaultAsync();
        var pools = await db.MiningPools.AsNoTracking().Where(p => p.Enabled).ToListAsync();
        // Grouping on a constant key puts all workers in one group, so both counts come from a
        // single query. An empty table yields no group and a null result, which later falls back
        // to zero.
        var workerCounts = await db.Workers
            .AsNoTracking()
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Total = g.Count(),
                Online = g.Count(w => w.Status == WorkerStatus.Online)
            })
            .FirstOrDefaultAsync();

        var nowUtc = DateTime.UtcNow;
        var readings = deviceState.GetAllReadings();
        // Keeps only the newest reading for each device, chosen by the latest Timestamp.
        var currentByDevice = readings
            .GroupBy(r => r.DeviceId)
            .Select(g => g.OrderByDescending(r => r.Timestamp).First())
            .ToList();
        var enabledIds = devices.Where(d => d.Enabled).Select(d => d.Id).ToHashSet();
        // A reading is fresh for three refresh intervals, but never less than 30 seconds. For
        // example, a 5 s refresh gives 15 s, which is raised to 30 s, while a 20 s refresh gives
        // 60 s.
        var staleThreshold = TimeSpan.FromSeconds(Math.Max(settings.RefreshRateSeconds * 3, 30));
        // The live sum uses fresh readings from any device, whether or not it is enabled.
        var liveReadings = currentByDevice.Where(r => nowUtc - r.Timestamp <= staleThreshold);
        var siteWatts = liveReadings.Sum(r => r.WattsTotal);
        // When an effective power snapshot is available, its SiteWatts replaces the sum of fresh
        // readings.
        var effectivePower = await TryGetEffectivePowerSnapshotAsync(scope.ServiceProvider, default);
        if (effectivePower != null)
            siteWatts = effectivePower.SiteWatts;
        // Only enabled devices that have a reading are counted here. An enabled device that has
        // never reported is neither online nor stale.
        var onlineCount = currentByDevice.Count(r => enabledIds.Contains(r.DeviceId) && nowUtc - r.Timestamp <= staleThreshold);
        var staleCount = currentByDevice.Count(r => enabledIds.Contains(r.DeviceId) && nowUtc - r.Timestamp > staleThreshold);
        var activeAlertCount = await db.AlertEvents.AsNoTracking().CountAsync(e => e.ResolvedAt == null);
        // Both 24-hour windows are measured back from the same nowUtc used everywhere else in the
        // snapshot.
        var recentResolvedCount = await db.AlertEvents.AsNoTracking().CountAsync(e => e.ResolvedAt != null && e.ResolvedAt >= nowUtc.AddHours(-24));
        var recentSuppressedCount = await db.AlertEvents.AsNoTracking().CountAsync(e => e.IsSuppressed && e.TriggeredAt >= nowUtc.AddHours(-24));
        // A maintenance window counts as active if it has not been ended and has either no
        // scheduled end or an end still in the future.
        var activeMaintenanceCount = await db.MaintenanceWindows.AsNoTracking()
            .CountAsync(w => w.EndedAtUtc == null && (w.EndsAtUtc == null || w.EndsAtUtc > nowUtc));
        var storageMetrics = await storageService.GetDatabaseMetricsAsync();

        var feedHealth = priceService.FeedHealth;

        // Pools are grouped by normalized profile code, ignoring case. The BTC group is listed
        // first, and the other groups follow alphabetically by display name.
        var miningSummaries = pools
            .GroupBy(p => MiningProfileCatalog.NormalizeCode(p.MiningProfileCode), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var profile = MiningProfileCatalog.Get(group.Key);
                var totalHashrate = group.Sum(p => p.LastHashrate);
                return new ApiMiningProfileSummaryDto
                {
                    Code = group.Key,
                    DisplayName = profile.DisplayName,
                    Algorithm = profile.Algorithm,
                    HashrateUnit = profile.HashrateUnit,
                    PoolCount = group.Count(),
                    OnlinePoolCount = group.Count(IsPoolOnline),
                    TotalHashrateThs = totalHashrate,
                    FormattedHashrate = MiningProfileCatalog.FormatHashrate(totalHashrate, group.Key)
                };
            })
            .OrderBy(summary => summary.Code == "BTC" ? 0 : 1)
            .ThenBy(summary => summary.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The headline hashrate sums only pools whose normalized profile is BTC, while each
        // profile's own total is kept in the ByProfile summaries.
        var totalHashrate = pools
            .Where(pool => string.Equals(
                MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode),
                "BTC",
                StringComparison.OrdinalIgnoreCase))
            .Sum(p => p.LastHashrate);

        // Status precedence: any unresolved alert gives "Attention" even when devices are online.
        // Otherwise, at least one fresh enabled device gives "Online", and none gives "No live
        // readings".
        var siteStatus = activeAlertCount > 0 ? "Attention" : onlineCount > 0 ? "Online" : "No live readings";

        // Without an effective power snapshot, the source reports Unknown, the power is not marked
        // estimated, measured power equals the summed live watts, and fallback power is zero.
        var health = new ApiHealthDto
        {
            Status = siteStatus,
            TimestampUtc = nowUtc,
            SiteName = settings.SiteName,
            ApiRunning = IsRunning,
            IsCurtailed = settings.IsCurtailed,
            TotalPowerW = siteWatts,
            PowerSource = effectivePower?.SiteSourceKind.ToString() ?? PowerSourceKind.Unknown.ToString(),
            IsEstimatedPower = effectivePower?.IsSiteEstimated ?? false,
            MeasuredPowerW = effectivePower?.SiteMeasuredWatts ?? siteWatts,
            FallbackPowerW = effectivePower?.SiteFallbackWatts ?? 0,
            ConfiguredDeviceCount = devices.Count,
            EnabledDeviceCount = enabledIds.Count,
            OnlineDeviceCount = onlineCount,
            StaleDeviceCount = staleCount,
            ActiveAlertCount = activeAlertCount,
            ActiveMaintenanceCount = activeMaintenanceCount,
            PricingFeedOutage = feedHealth.IsOutageActive,
            DatabaseSizeBytes = storageMetrics.DatabaseSizeBytes
        };

        // PercentLoad divides site watts by the configured maximum, for example 4500 W of 6000 W
        // gives 75. A maximum of zero or less reports 0 instead of dividing. Offline is enabled
        // minus online, floored at zero, so it also counts enabled devices that are stale or have
        // never reported.
        var overview = new ApiOverviewDto
        {
            TimestampUtc = nowUtc,
            SiteName = settings.SiteName,
            Health = health,
            Power = new ApiPowerSummaryDto
            {
                TotalPowerW = siteWatts,
                PowerSource = effectivePower?.SiteSourceKind.ToString() ?? PowerSourceKind.Unknown.ToString(),
                IsEstimatedPower = effectivePower?.IsSiteEstimated ?? false,
                MeasuredPowerW = effectivePower?.SiteMeasuredWatts ?? siteWatts,
                FallbackPowerW = effectivePower?.SiteFallbackWatts ?? 0,
                MaxSitePowerWatts = settings.MaxSitePowerWatts,
                PercentLoad = settings.MaxSitePowerWatts > 0 ? (siteWatts / settings.MaxSitePowerWatts) * 100.0 : 0.0
            },
            Devices = new ApiDeviceSummaryDto
            {
                Configured = devices.Count,
                Enabled = enabledIds.Count,
                Online = onlineCount,
                Offline = Math.Max(enabledIds.Count - onlineCount, 0),
                Stale = staleCount
            },
            Alerts = new ApiAlertSummaryDto
            {
                Active = activeAlertCount,
                RecentResolved = recentResolvedCount,
                RecentSuppressed = recentSuppressedCount
            },
            Pricing = new ApiPricingSummaryDto
            {
                Enabled = priceService.IsEnabled,
                Provider = settings.PricingProvider,
                Zone = settings.PricingZone,
                LastPriceUsdPerMwh = priceService.LastPrice,
                LastUpdateUtc = priceService.LastUpdate,
                CurrentStatus = priceService.CurrentStatus.ToString(),
                FeedHealth = MapPriceFeedHealth(feedHealth)
            },
            Mining = new ApiMiningSummaryDto
            {
                PoolCount = pools.Count,
                OnlinePoolCount = pools.Count(IsPoolOnline),
                WorkerCount = workerCounts?.Total ?? 0,
                OnlineWorkerCount = workerCounts?.Online ?? 0,
                TotalHashrate = totalHashrate,
                BtcPriceUsd = btcService.CurrentPrice,
                HashPriceUsdPerThDay = btcService.HashPrice,
                ByProfile = miningSummaries
            },
            Storage = new ApiStorageSummaryDto
            {
                DatabaseSizeBytes = storageMetrics.DatabaseSizeBytes,
                WalSizeBytes = storageMetrics.WalSizeBytes,
                ReclaimableBytes = storageMetrics.ReclaimableBytes
            },
            GigaAirWeatherAutomation = MapGigaAirWeatherAutomation(
                gigaAirWeatherSettings,
                weatherService.IsEnabled,
                devices.Count(d => d.Enabled && d.DeviceType == DeviceType.GigaAir))
        };

        // The returned DTO holds no reference to the disposed scope's context, only copied values
        // and newly built summaries.
        return overview;
    }
}
