/*
 * Builds two dashboard API responses: site power, energy and uptime figures, and BTC mining
 * economics. Each handler opens its own DI scope, resolves services and the database context, and
 * reads enabled mining pools and the first site settings row. Site power comes from an effective
 * power snapshot when one is returned; otherwise it is the sum of device readings. Hashrate-based
 * figures are computed only when every enabled pool normalizes to the BTC profile. Each handler
 * returns an Ok result wrapping a DTO stamped with the current UTC time.
 */
using System;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Api;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services
{
    /// <summary>
    /// Hosted service that runs the ASP.NET Core API.
    /// </summary>
    public partial class ApiService : IHostedService
    {
        private async Task<IResult> GetSiteStats()
        {
            // The scope is disposed when the method returns, so scoped services such as the
            // database context live only for this request.
            using var scope = _serviceProvider.CreateScope();
            var historyRepo = scope.ServiceProvider.GetRequiredService<IHistoryRepository>();
            var deviceService = scope.ServiceProvider.GetRequiredService<IDeviceStateService>();
            var priceService = scope.ServiceProvider.GetRequiredService<IPriceService>();
            var dbContext = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();

            var now = DateTime.UtcNow;
            var localNow = DateTime.Now;
            var todayLocal = localNow.Date;
            // Today and the month start are taken at local midnight, then converted to UTC, so the
            // energy totals follow the server's local calendar while queries run in UTC.
            var todayStart = todayLocal.ToUniversalTime();
            var monthStart = new DateTime(localNow.Year, localNow.Month, 1, 0, 0, 0, DateTimeKind.Local).ToUniversalTime();

            var todayEnergyWh = await historyRepo.GetSiteEnergyAsync(todayStart, now);
            var monthEnergyWh = await historyRepo.GetSiteEnergyAsync(monthStart, now);

            var totalSitePowerW = deviceService.GetAllReadings().Sum(r => r.WattsTotal);
            var effectivePowerSnapshot = await TryGetEffectivePowerSnapshotAsync(scope.ServiceProvider);
            // A null snapshot means the device-reading sum is used instead.
            var siteTotalPowerW = effectivePowerSnapshot?.SiteWatts ?? totalSitePowerW;

            var enabledPools = await dbContext.MiningPools.AsNoTracking().Where(pool => pool.Enabled).ToListAsync();
            // The Count check is needed because All returns true on an empty list. With no enabled
            // pools, or any non-BTC pool, the hashrate is 0.
            var aggregateHashrateHs = enabledPools.Count > 0 && enabledPools.All(pool => string.Equals(MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode), "BTC", StringComparison.OrdinalIgnoreCase))
                ? enabledPools.Sum(pool => pool.LastHashrate)
                : 0;
            // Efficiency is site watts per H/s. It stays 0 when there is no priced hashrate, which
            // also avoids dividing by zero.
            var efficiency = aggregateHashrateHs > 0
                ? siteTotalPowerW / aggregateHashrateHs
                : 0;

            var since = now.AddHours(-24);
            var settings = await dbContext.SiteSettings.FirstOrDefaultAsync();
            // With no settings row, the zone and the curtailment threshold fall back to these
            // defaults.
            var zone = settings?.PricingZone ?? "LZ_NORTH";
            var threshold = settings?.CurtailThreshold ?? 50.0;

            // Calculate Uptime/Curtailment
            var history = await historyRepo.GetPriceHistoryAsync(zone, since, now);
            // With no price history in the last 24 hours, the site is reported as fully up.
            double uptimePct = 100;
            string activeDuration = "24h 0m";
            string curtailedDuration = "0h 0m";

            if (history.Count > 0)
            {
                int total = history.Count;
                // A sample counts as curtailed when its price is above the threshold; a price
                // equal to the threshold counts as active. For example, 24 of 96 samples above the
                // threshold gives 75% uptime.
                int curtailed = history.Count(d => d.Value > threshold);
                uptimePct = (double)(total - curtailed) / total * 100.0;

                // The window is the time from the first to the last entry. If it is under one
                // minute, for example with a single sample, it is treated as a full 1440-minute
                // day.
                double totalMins = (history.Last().Timestamp - history.First().Timestamp).TotalMinutes;
                if (totalMins < 1) totalMins = 1440;

                // Minutes are split in proportion to the sample counts. For 1440 minutes with 72
                // of 96 samples active, this gives 1080 active minutes, shown as "18h 0m", and 360
                // curtailed minutes, shown as "6h 0m".
                double activeMins = totalMins * (total - curtailed) / total;
                double curtailedMins = totalMins - activeMins;

                var actSpan = TimeSpan.FromMinutes(activeMins);
                var curSpan = TimeSpan.FromMinutes(curtailedMins);

                // Truncating TotalHours lets spans over 24 hours show their full hour count;
                // Minutes gives only the remainder within the hour.
                activeDuration = $"{(int)actSpan.TotalHours}h {actSpan.Minutes}m";
                curtailedDuration = $"{(int)curSpan.TotalHours}h {curSpan.Minutes}m";
            }

            var dto = new SiteStatsDto
            {
                TotalPowerW = siteTotalPowerW,
                PowerSource = effectivePowerSnapshot?.SiteSourceKind.ToString() ?? PowerSourceKind.None.ToString(),
                IsEstimatedPower = effectivePowerSnapshot?.IsSiteEstimated == true,
                MeasuredPowerW = effectivePowerSnapshot?.SiteMeasuredWatts ?? totalSitePowerW,
                FallbackPowerW = effectivePowerSnapshot?.SiteFallbackWatts ?? 0d,
                TotalEnergyTodayKwh = todayEnergyWh / 1000.0,
                TotalEnergyMonthKwh = monthEnergyWh / 1000.0,
                SiteEfficiency = efficiency,
                UptimePercentage = uptimePct,
                ActiveDuration = activeDuration,
                CurtailedDuration = curtailedDuration,
                LastUpdated = DateTime.UtcNow
            };

            return Results.Ok(dto);
        }

        private async Task<IResult> GetMiningStats()
        {
            using var scope = _serviceProvider.CreateScope();
            var btcService = scope.ServiceProvider.GetRequiredService<IBtcPriceService>();
            var deviceService = scope.ServiceProvider.GetRequiredService<IDeviceStateService>();
            var dbContext = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
            var priceService = scope.ServiceProvider.GetRequiredService<IPriceService>();

            var enabledPools = await dbContext.MiningPools.AsNoTracking().Where(pool => pool.Enabled).ToListAsync();
            var isBtcProfitabilityAvailable = enabledPools.Count > 0
                && enabledPools.All(pool => string.Equals(MiningProfileCatalog.NormalizeCode(pool.MiningProfileCode), "BTC", StringComparison.OrdinalIgnoreCase));
            // Revenue is priced only when every enabled pool is BTC; otherwise the hashrate stays
            // 0 and the revenue block is skipped.
            var pricedHashrateHs = isBtcProfitabilityAvailable ? enabledPools.Sum(pool => pool.LastHashrate) : 0;
            var networkHashrate = btcService.NetworkHashrate;
            var btcPrice = btcService.CurrentPrice;  // USD per BTC

            var totalPowerW = deviceService.GetAllReadings().Sum(r => r.WattsTotal);
            var effectivePowerSnapshot = await TryGetEffectivePowerSnapshotAsync(scope.ServiceProvider);
            var siteTotalPowerW = effectivePowerSnapshot?.SiteWatts ?? totalPowerW;
            var siteConfig = await dbContext.SiteSettings.FirstOrDefaultAsync();

            // Energy cost from pricing service (system-wide price)
            var energyCost = siteConfig?.CostPerKwh ?? 0.15;
            // LastPrice is divided by 1,000 to get the per-kWh cost. A negative live price is
            // ignored, keeping the configured cost or the 0.15 default.
            if (priceService.IsEnabled && priceService.LastPrice.HasValue)
            {
                var livePriceKwh = priceService.LastPrice.Value / 1_000;
                if (livePriceKwh >= 0)
                {
                    energyCost = livePriceKwh;
                }
            }

            // Calculate daily revenue using formula:
            // dailyRevenue = (hashrate / networkHashrate) * 3.125 * 144 * btcPrice
            double dailyRevenue = 0;
            double dailyCost = 0;
            double dailyProfit = 0;
            string profitabilityStatus = "Neutral";

            // If the hashrate, network hashrate or BTC price is missing or zero, all money figures
            // stay 0 and the status stays "Neutral".
            if (pricedHashrateHs > 0 && networkHashrate > 0 && btcPrice > 0)
            {
                // Example: a 1e-6 share of the network at 60,000 USD gives 1e-6 × 3.125 × 144 ×
                // 60,000 = 27 USD per day.
                dailyRevenue = (pricedHashrateHs / networkHashrate) * 3.125 * 144 * btcPrice;
                // Cost should use the selected effective whole-site demand rather than only the device-state snapshot.
                dailyCost = (siteTotalPowerW / 1_000) * 24 * energyCost;
                // Continuing the example, 3,000 W at 0.15 per kWh costs 3 × 24 × 0.15 = 10.8 per
                // day, leaving a profit of 16.2.
                dailyProfit = dailyRevenue - dailyCost;

                // A profit of exactly zero is reported as "Unprofitable".
                profitabilityStatus = dailyProfit > 0
                    ? "Profitable"
                    : "Unprofitable";
            }

            var dto = new MiningStatsDto
            {
                NetworkHashrateEH = networkHashrate / 1_000_000,
                BtcPriceUsd = btcPrice,
                DailyRevenueUsd = dailyRevenue,
                DailyCostUsd = dailyCost,
                DailyProfitUsd = dailyProfit,
                TotalPowerW = siteTotalPowerW,
                PowerSource = effectivePowerSnapshot?.SiteSourceKind.ToString() ?? PowerSourceKind.None.ToString(),
                IsEstimatedPower = effectivePowerSnapshot?.IsSiteEstimated == true,
                MeasuredPowerW = effectivePowerSnapshot?.SiteMeasuredWatts ?? totalPowerW,
                FallbackPowerW = effectivePowerSnapshot?.SiteFallbackWatts ?? 0d,
                ProfitabilityStatus = profitabilityStatus,
                IsBtcProfitabilityAvailable = isBtcProfitabilityAvailable,
                ProfitabilityScope = isBtcProfitabilityAvailable
                    ? "BTC profitability across all enabled pools."
                    : "BTC profitability is unavailable for non-BTC or mixed mining profiles.",
                LastUpdated = DateTime.UtcNow
            };

            return Results.Ok(dto);
        }
    }
}
