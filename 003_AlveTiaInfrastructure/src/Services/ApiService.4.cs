/*
 * Builds the local web dashboard as one HTML string, rendered on the server from live device
 * readings, database records and helper services, all resolved from a fresh DI scope.
 * GenerateDashboardHtmlAsync first gathers settings, enabled devices, zones, pools, workers,
 * maintenance windows and alert counts. It then turns the newest reading per device into device
 * rows with online, stale and offline flags, and computes the site totals, load and zone
 * statistics from those rows. Finally it appends a CSS-styled page section by section, calling
 * render helpers for zones, pools and devices. An inline script at the end handles auto refresh, a
 * zone history chart modal, remembered open/closed sections and drag-and-drop zone ordering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ClosedXML.Excel;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Api;
using AlveTia.Core.Models.Obnefen;
using AlveTia.Infrastructure.Data;


using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace AlveTia.Infrastructure.Services
{
    public partial class ApiService : IHostedService
    {
        /// <summary>
        /// Returns the whole dashboard document, built in two phases: every value is computed up
        /// front, then text is appended in page order. Numbers are formatted with the invariant
        /// culture. The returned string holds everything the page needs, including the CSS and the
        /// script; only zone history and zone reordering call back to the server afterwards.
        /// </summary>
        private async Task<string> GenerateDashboardHtmlAsync()
        {
            // The scope owns the DbContext and the other scoped services for this one render. They
            // are disposed when the method returns, so no query result may be used lazily after
            // that point.
            using var scope = _serviceProvider.CreateScope();
            var deviceStateService = scope.ServiceProvider.GetRequiredService<IDeviceStateService>();
            var context = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
            var poolRepository = scope.ServiceProvider.GetRequiredService<IPoolRepository>();
            var weatherService = scope.ServiceProvider.GetRequiredService<IWeatherService>();
            var priceService = scope.ServiceProvider.GetRequiredService<IPriceService>();
            // GetService rather than GetRequiredService, so a host without ASIC tester settings
            // still renders. The null case is handled just below by falling back to default
            // settings.
            var asicTesterSettingsService = scope.ServiceProvider.GetService<IAsicTesterSettingsService>();

            // With no settings row, a default SiteSettings is used, so the later reads of
            // RefreshRateSeconds, MaxSitePowerWatts and the site name see its default values
            // instead of throwing.
            var siteSettings = await context.SiteSettings.FirstOrDefaultAsync() ?? new SiteSettings();
            var asicTesterSettings = asicTesterSettingsService is null
                ? new AsicTesterSettings()
                : await asicTesterSettingsService.LoadAsync(CancellationToken.None);
            // Only enabled devices get named rows. The Zone include supplies the zone name shown
            // on each row, with "Unassigned" used when a device has no zone.
            var devices = await context.Devices
                .Include(d => d.Zone)
                .Where(d => d.Enabled)
                .OrderBy(d => d.Name)
                .ToListAsync();
            // Awaited before zones are queried, so the DisplayOrder values loaded below are the
            // ones left after normalization and the zone sort sees them.
            await ZoneOrderPersistence.NormalizeDisplayOrdersAsync(context, CancellationToken.None);
            // Devices and SubZones are included because BuildZoneStats works from the zone graph.
            // Every zone is loaded here, and only the top-level ones are picked later.
            var zones = await context.Zones
                .Include(z => z.Devices)
                .Include(z => z.SubZones)
                .ToListAsync();
            var pools = await context.MiningPools
                .Where(p => p.Enabled)
                .OrderBy(p => p.CustomerName)
                .ToListAsync();
            // A null worker list becomes an empty collection, so the Where and Build calls below
            // never see null.
            var workers = await poolRepository.GetAllWorkersAsync() ?? [];

            // Keeps only the newest reading for each device. Sorting by descending timestamp
            // before grouping works because LINQ GroupBy keeps element order inside each group, so
            // First is the latest sample. For example, readings at 10:00 and 10:05 for device 7
            // leave only the 10:05 one.
            var readings = deviceStateService.GetAllReadings()
                .OrderByDescending(r => r.Timestamp)
                .GroupBy(r => r.DeviceId)
                .Select(g => g.First())
                .ToList();

            // The grouping above makes DeviceId unique. Without it, ToDictionary would throw on a
            // device with several buffered readings.
            var readingsByDeviceId = readings.ToDictionary(r => r.DeviceId);
            // Data counts as stale after three refresh intervals, but never sooner than 30
            // seconds. A 5 s refresh gives 15 s, which is raised to 30 s; a 20 s refresh gives 60
            // s.
            var refreshStaleness = TimeSpan.FromSeconds(Math.Max(siteSettings.RefreshRateSeconds * 3, 30));
            // Local time is used only for displayed timestamps. Every freshness comparison below
            // uses nowUtc.
            var nowLocal = DateTime.Now;
            var nowUtc = DateTime.UtcNow;
            // Active windows are those not ended and either open-ended or ending after now. They
            // are sorted so the soonest end comes first, with open-ended windows last through
            // DateTime.MaxValue and newer starts first on ties. At most three are kept for the
            // summary.
            var maintenanceWindows = await context.MaintenanceWindows
                .AsNoTracking()
                .Where(w => w.EndedAtUtc == null && (w.EndsAtUtc == null || w.EndsAtUtc > nowUtc))
                .OrderBy(w => w.EndsAtUtc ?? DateTime.MaxValue)
                .ThenByDescending(w => w.StartedAtUtc)
                .Take(3)
                .ToListAsync();
            // Counts suppressed alerts triggered in the last 24 hours, measured from nowUtc. It
            // feeds the maintenance summary next to the active windows.
            var suppressedAlerts = await context.AlertEvents
                .AsNoTracking()
                .CountAsync(e => e.IsSuppressed && e.TriggeredAt >= nowUtc.AddHours(-24));

            // One row per enabled device, plus rows for readings whose device is not in the
            // enabled list. This list drives the counts, the status badge and the device section.
            var deviceRows = new List<DashboardDeviceRow>();
            foreach (var device in devices)
            {
                // A missing entry leaves reading null. Every field below then falls back to the
                // device record or to zero and empty defaults.
                readingsByDeviceId.TryGetValue(device.Id, out var reading);
                // Without a live reading, the device's stored LastSuccess time is used, so a
                // device seen before a restart can still show as stale rather than as never seen.
                var lastUpdate = reading?.Timestamp ?? device.LastSuccess;
                // Fresh means a timestamp exists and its age against nowUtc is within
                // refreshStaleness. A device with no timestamp at all is never fresh.
                var isFresh = lastUpdate.HasValue && GetAge(nowUtc, lastUpdate.Value) <= refreshStaleness;
                // Online needs both the reading's online flag and freshness. A reading that said
                // online but is older than the threshold makes the row not online.
                var isOnline = reading?.IsOnline == true && isFresh;
                // Stale is kept only for devices that have some timestamp. A device never heard
                // from is neither online nor stale, so it falls into the offline count computed
                // later.
                var isStale = lastUpdate.HasValue && !isFresh;

                deviceRows.Add(new DashboardDeviceRow
                {
                    Id = device.Id,
                    Name = device.Name,
                    ZoneName = device.Zone?.Name ?? "Unassigned",
                    IpAddress = device.IpAddress,
                    IsOnline = isOnline,
                    IsStale = isStale,
                    LastUpdate = lastUpdate,
                    TotalWatts = reading?.WattsTotal ?? 0,
                    WattsA = reading?.WattsA ?? 0,
                    WattsB = reading?.WattsB ?? 0,
                    WattsC = reading?.WattsC ?? 0,
                    Temperature = reading?.Temperature,
                    StatusMessage = reading?.StatusMessage ?? string.Empty,
                    PhaseImbalance = HasPhaseImbalance(reading)
                });
            }

            // Adds rows for readings whose DeviceId matches no enabled device, such as a disabled
            // or unknown device still reporting, so their power stays visible.
            foreach (var reading in readings)
            {
                // A linear scan over the enabled devices for each reading. Matched readings were
                // already handled in the loop above.
                if (devices.Any(d => d.Id == reading.DeviceId))
                {
                    continue;
                }

                // These rows always have a timestamp, so staleness depends only on its age, with
                // no fallback time.
                var timestamp = reading.Timestamp;
                // The same age test as for named devices, using the same refreshStaleness
                // threshold.
                var isFresh = GetAge(nowUtc, timestamp) <= refreshStaleness;
                deviceRows.Add(new DashboardDeviceRow
                {
                    Id = reading.DeviceId,
                    Name = $"Device {reading.DeviceId}",
                    ZoneName = "Unassigned",
                    IpAddress = string.Empty,
                    IsOnline = reading.IsOnline && isFresh,
                    IsStale = !isFresh,
                    LastUpdate = timestamp,
                    TotalWatts = reading.WattsTotal,
                    WattsA = reading.WattsA,
                    WattsB = reading.WattsB,
                    WattsC = reading.WattsC,
                    Temperature = reading.Temperature,
                    StatusMessage = reading.StatusMessage,
                    PhaseImbalance = HasPhaseImbalance(reading)
                });
            }

            // Orders the rows online first, then stale, then offline, with names compared
            // case-insensitively inside each group. The device section receives this order.
            deviceRows = deviceRows
                .OrderByDescending(d => d.IsOnline)
                .ThenByDescending(d => d.IsStale)
                .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Every row counts toward the displayed total, including the placeholder rows built
            // from unmatched readings.
            var displayedDeviceCount = deviceRows.Count;
            var onlineCount = deviceRows.Count(d => d.IsOnline);
            // Online rows are always fresh and stale rows never are, so no row counts as both. The
            // three counts therefore split the rows without overlap.
            var staleDevices = deviceRows.Count(d => d.IsStale && !d.IsOnline);
            // Offline is whatever remains, clamped at zero. For example, 10 rows with 6 online and
            // 1 stale give 3 offline.
            var offlineCount = Math.Max(displayedDeviceCount - onlineCount - staleDevices, 0);
            // Sum of live watts over online rows only. Stale and offline rows add nothing, even
            // though they still show their last wattage.
            var currentPower = deviceRows
                .Where(d => d.IsOnline)
                .Sum(d => d.TotalWatts);
            // An optional effective-power snapshot from the scope's services. When it is null, the
            // device-derived total is used instead.
            var effectivePower = await TryGetEffectivePowerSnapshotAsync(scope.ServiceProvider, CancellationToken.None);
            // The snapshot's site figure wins when present. For example, a snapshot reporting
            // 42,000 W is used even if the online rows sum to 40,500 W.
            var siteWatts = effectivePower?.SiteWatts ?? currentPower;

            // The newest LastUpdate across all rows. Max over nullable DateTime values returns
            // null when no row has a timestamp, and that null drives the stale banner and the
            // "Stale" card.
            var lastSuccessfulUpdate = deviceRows
                .Where(d => d.LastUpdate.HasValue)
                .Select(d => d.LastUpdate)
                .Max();
            // The whole page is stale when nothing has ever updated, or when even the newest
            // update is older than the threshold.
            var isDataStale = !lastSuccessfulUpdate.HasValue || GetAge(nowUtc, lastSuccessfulUpdate.Value) > refreshStaleness;
            // The badge text and color come from the device counts and page freshness, and render
            // first in the status strip.
            var pageStatus = GetDashboardStatus(displayedDeviceCount, onlineCount, isDataStale);

            // Zero or negative means no maximum is configured. The load percent then stays 0 and
            // the UI shows "Not Configured" with no bar.
            var maxPowerWatts = siteSettings.MaxSitePowerWatts;
            // Load as a percentage of the configured maximum. For example, 45,000 W against 60,000
            // W gives 75; exceeding the maximum gives values above 100.
            var loadPercent = maxPowerWatts > 0 ? (siteWatts / maxPowerWatts) * 100d : 0d;
            // Only online workers are passed into the per-zone statistics.
            var onlineWorkers = workers.Where(worker => worker.Status == WorkerStatus.Online).ToList();

            // Takes top-level zones only; child zones are reached through SubZones. Zones with
            // DisplayOrder 0 or less sort last via int.MaxValue, then by natural name comparison,
            // then by Id for a stable order. For example, orders 2, 0 and 1 render as 1, 2, then
            // the 0 zone.
            var zoneStats = zones
                .Where(z => !z.ParentZoneId.HasValue)
                .OrderBy(z => z.DisplayOrder <= 0 ? int.MaxValue : z.DisplayOrder)
                .ThenBy(z => z.Name, Comparer<string>.Create(AlveTia.Core.Helpers.ZoneOrdering.CompareNaturalNames))
                .ThenBy(z => z.Id)
                .Select(zone => BuildZoneStats(zone, readings, onlineWorkers))
                .ToList();

            // Combines the zone statistics with the latest readings and workers into the rows
            // RenderZone draws. Scan-miner freshness is the larger of the stale threshold and
            // three polling intervals, with polling floored at 1 s: a 30 s threshold and 20 s
            // polling give 60 s, while polling 0 gives 3 s and so 30 s.
            var localZoneRows = LocalDashboardZoneBuilder.Build(
                zoneStats,
                readingsByDeviceId,
                workers,
                new LocalDashboardZoneOptions
                {
                    NowUtc = nowUtc,
                    StaleThreshold = refreshStaleness,
                    HotAisleDeviceName = siteSettings.HotAisleDeviceName,
                    ColdAisleDeviceName = siteSettings.ColdAisleDeviceName,
                    EnvironmentMonitoringEnabled = siteSettings.EnvironmentMonitoringEnabled,
                    EffectiveZones = effectivePower?.ZonesById ?? new Dictionary<int, EffectiveZonePower>(),
                    ScanMiners = asicTesterSettings.FleetMiners,
                    ScanMinerFreshness = TimeSpan.FromSeconds(Math.Max(refreshStaleness.TotalSeconds, Math.Max(asicTesterSettings.PollingIntervalSeconds, 1) * 3))
                });
            // Weather and price summaries are fetched after the device data. Their results only
            // feed the operations glance cards.
            var weatherSummary = await GetWeatherSummaryAsync(weatherService);
            var priceSummary = await GetPriceSummaryAsync(context, priceService, siteSettings);
            // Combines the active maintenance windows and the suppressed-alert count into the
            // summary shown in the operations glance.
            var maintenanceSummary = CreateMaintenanceSummary(maintenanceWindows, suppressedAlerts);
            // No-tracking read of the weather automation settings. A missing row is passed on as
            // null to the mapper below.
            var automationSettings = await context.GigaAirWeatherAutomationSettings
                .AsNoTracking()
                .FirstOrDefaultAsync();
            // The mapper receives the automation settings, whether weather is enabled, and how
            // many enabled devices are GigaAir. Its IsVisible flag decides whether the automation
            // banner renders.
            var automationSummary = MapGigaAirWeatherAutomation(automationSettings, weatherService.IsEnabled, devices.Count(d => d.DeviceType == DeviceType.GigaAir));
            // Sums the enabled pools' LastHashrate values. The result goes to both the operations
            // glance and the mining section header.
            var miningProfileMinerCount = pools.Sum(static p => p.LastHashrate);

            // Pool cards list online pools first, then by name case-insensitively. The same
            // ordered list feeds the glance, the header and RenderPool.
            var poolSummaries = pools
                .Select(CreatePoolSummary)
                .OrderByDescending(p => p.IsOnline)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Count of online pools, shown in the operations glance and in the mining section
            // header.
            var onlinePools = poolSummaries.Count(p => p.IsOnline);

            // Build HTML
            var html = new StringBuilder();
            // Page head, CSS and top status area in one verbatim interpolated string. CSS braces
            // are doubled so interpolation leaves them as literal braces. Site-provided text
            // passes through Encode before insertion. The auto refresh shown here and the script's
            // timer both use a floor of 5 seconds.
            html.Append(CultureInfo.InvariantCulture, $@"<!DOCTYPE html>
<html lang='en'>
<head>
    <meta charset='UTF-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>{Encode(siteSettings.SiteName)} - Site Power Monitor</title>
    <style>
        :root {{
            --bg: #111315;
            --panel: #1a1d21;
            --panel-2: #20252b;
            --border: #2b323a;
            --text: #edf1f5;
            --muted: #9ba7b4;
            --ok: #77b748;
            --warn: #f0a63b;
            --danger: #ea5a5a;
            --info: #4ea1ff;
            --shadow: 0 12px 30px rgba(0,0,0,0.25);
        }}

        * {{ box-sizing: border-box; }}
        body {{
            margin: 0;
            background: linear-gradient(180deg, #0e1012 0%, #14181d 100%);
            color: var(--text);
            font-family: 'Segoe UI', 'Helvetica Neue', Arial, sans-serif;
        }}

        .page {{
            max-width: 1500px;
            margin: 0 auto;
            padding: 20px;
        }}

        .topbar {{
            display: flex;
            justify-content: space-between;
            align-items: flex-start;
            gap: 16px;
            margin-bottom: 18px;
        }}

        .title {{
            margin: 0;
            font-size: 2rem;
            font-weight: 700;
            letter-spacing: 0;
        }}

        .subtitle {{
            margin: 6px 0 0;
            color: var(--muted);
            font-size: 0.96rem;
        }}

        .nav {{
            display: flex;
            flex-wrap: wrap;
            gap: 8px;
            margin-top: 12px;
        }}

        .nav a {{
            display: inline-flex;
            align-items: center;
            border: 1px solid var(--border);
            border-radius: 999px;
            padding: 7px 11px;
            color: var(--muted);
            text-decoration: none;
            font-size: 0.84rem;
            font-weight: 700;
            background: rgba(255,255,255,0.035);
        }}

        .nav a.active {{
            color: #cfe3ff;
            border-color: rgba(78,161,255,0.5);
            background: rgba(78,161,255,0.14);
        }}

        .timestamp {{
            color: var(--muted);
            font-size: 0.95rem;
            text-align: right;
            white-space: nowrap;
        }}

        .status-strip {{
            display: flex;
            flex-wrap: wrap;
            align-items: center;
            gap: 10px;
            margin-bottom: 14px;
        }}

        .staff-snapshot {{
            display: grid;
            grid-template-columns: repeat(4, minmax(0, 1fr));
            gap: 10px;
            margin-bottom: 18px;
        }}

        .snapshot-item {{
            border: 1px solid var(--border);
            border-radius: 12px;
            background: rgba(255,255,255,0.035);
            padding: 10px 12px;
            min-width: 0;
        }}

        .snapshot-item span {{
            display: block;
            color: var(--muted);
            font-size: 0.72rem;
            font-weight: 800;
            letter-spacing: 0.04em;
            text-transform: uppercase;
            margin-bottom: 5px;
        }}

        .snapshot-item strong {{
            display: block;
            color: var(--text);
            font-size: 0.94rem;
            overflow-wrap: anywhere;
        }}

        .status-badge, .pill {{
            display: inline-flex;
            align-items: center;
            gap: 6px;
            border-radius: 999px;
            font-weight: 700;
            letter-spacing: 0.02em;
        }}

        .status-badge {{
            color: #09110b;
            padding: 10px 14px;
            font-size: 0.9rem;
        }}

        .pill {{
            color: var(--text);
            background: #2a3138;
            border: 1px solid var(--border);
            padding: 6px 10px;
            font-size: 0.82rem;
        }}

        .ok {{ background: rgba(119,183,72,0.16); color: #a6d782; border-color: rgba(119,183,72,0.35); }}
        .warn {{ background: rgba(240,166,59,0.15); color: #ffca76; border-color: rgba(240,166,59,0.35); }}
        .danger {{ background: rgba(234,90,90,0.16); color: #ff9f9f; border-color: rgba(234,90,90,0.35); }}
        .info {{ background: rgba(78,161,255,0.14); color: #9bcbff; border-color: rgba(78,161,255,0.35); }}

        .banner {{
            margin-bottom: 18px;
            padding: 14px 16px;
            border-radius: 14px;
            border: 1px solid rgba(240,166,59,0.35);
            background: rgba(240,166,59,0.12);
            color: #ffd18e;
        }}

        .automation-banner {{
            margin-bottom: 18px;
            padding: 14px 16px;
            border-radius: 14px;
            border: 1px solid rgba(119,183,72,0.35);
            background: rgba(119,183,72,0.12);
            color: #d9f3c6;
        }}

        .automation-banner strong {{
            display: block;
            color: #a6d782;
            margin-bottom: 4px;
        }}

        .automation-banner .detail {{
            color: var(--text);
            line-height: 1.35;
        }}

        .automation-banner .error {{
            color: #ff9f9f;
            margin-top: 6px;
        }}

        .grid {{
            display: grid;
            gap: 16px;
        }}

        .summary-grid {{
            grid-template-columns: repeat(4, minmax(0, 1fr));
            margin-bottom: 18px;
        }}

        .context-grid {{
            grid-template-columns: repeat(2, minmax(0, 1fr));
            margin-top: 18px;
            gap: 12px;
        }}

        .ops-glance-grid {{
            display: grid;
            grid-template-columns: repeat(4, minmax(0, 1fr));
            gap: 12px;
            margin-bottom: 18px;
        }}

        .card {{
            background: linear-gradient(180deg, var(--panel) 0%, var(--panel-2) 100%);
            border: 1px solid var(--border);
            border-radius: 18px;
            padding: 18px;
            box-shadow: var(--shadow);
        }}

        .card-title {{
            color: var(--muted);
            font-size: 0.88rem;
            margin-bottom: 8px;
        }}

        .card-value {{
            font-size: clamp(2rem, 5vw, 3.1rem);
            font-weight: 800;
            letter-spacing: 0;
            margin: 0;
        }}

        .card-subvalue {{
            margin-top: 8px;
            color: var(--muted);
            font-size: 0.92rem;
        }}

        .ops-card {{
            padding: 14px 16px;
            min-height: 132px;
        }}

        .ops-card-head {{
            display: flex;
            align-items: flex-start;
            justify-content: space-between;
            gap: 10px;
            margin-bottom: 10px;
        }}

        .ops-eyebrow {{
            color: var(--muted);
            font-size: 0.72rem;
            font-weight: 800;
            letter-spacing: 0.04em;
            text-transform: uppercase;
        }}

        .ops-title {{
            margin: 2px 0 0;
            font-size: 1rem;
            font-weight: 700;
        }}

        .ops-primary {{
            margin: 0;
            font-size: clamp(1.35rem, 1.85vw, 2rem);
            font-weight: 800;
            letter-spacing: 0;
            line-height: 1.05;
            overflow-wrap: anywhere;
        }}

        .ops-card.price .ops-primary {{
            font-size: clamp(1.15rem, 1.55vw, 1.75rem);
        }}

        .ops-meta {{
            color: var(--muted);
            font-size: 0.86rem;
            line-height: 1.35;
            margin-top: 6px;
        }}

        .ops-kv {{
            display: flex;
            flex-wrap: wrap;
            gap: 8px 14px;
            margin-top: 10px;
        }}

        .ops-kv span {{
            display: block;
            color: var(--muted);
            font-size: 0.72rem;
            font-weight: 700;
            letter-spacing: 0.02em;
            text-transform: uppercase;
        }}

        .ops-kv strong {{
            color: var(--text);
            font-size: 0.88rem;
        }}

        .warning-badges {{
            display: flex;
            flex-wrap: wrap;
            gap: 8px;
            margin-top: 10px;
        }}

        .section {{
            margin-top: 26px;
        }}

        .section-toggle {{
            margin-top: 26px;
        }}

        .section-toggle > summary {{
            list-style: none;
            cursor: pointer;
        }}

        .section-toggle > summary::-webkit-details-marker {{
            display: none;
        }}

        .section-toggle-summary {{
            display: flex;
            align-items: center;
            justify-content: space-between;
            gap: 12px;
            margin-bottom: 12px;
        }}

        .section-toggle-summary::after {{
            content: '▾';
            color: var(--muted);
            font-size: 1.1rem;
            transition: transform 0.2s ease;
        }}

        .section-toggle:not([open]) .section-toggle-summary::after {{
            transform: rotate(-90deg);
        }}

        .section-toggle-content {{
            margin-top: 10px;
        }}

        .section-header {{
            display: flex;
            justify-content: space-between;
            align-items: center;
            gap: 12px;
            margin-bottom: 12px;
        }}

        .section-title {{
            margin: 0;
            font-size: 1.65rem;
            letter-spacing: 0;
        }}

        .section-meta {{
            color: var(--muted);
            font-size: 0.9rem;
        }}

        .load-bar {{
            margin-top: 14px;
            display: flex;
            align-items: center;
            gap: 14px;
        }}

        .load-track {{
            flex: 1;
            height: 24px;
            border-radius: 999px;
            overflow: hidden;
            background: #2c3137;
            border: 1px solid #313841;
        }}

        .load-fill {{
            height: 100%;
            border-radius: 999px;
            transition: width 0.3s ease;
        }}

        .load-percent {{
            min-width: 78px;
            text-align: right;
            font-size: 1.4rem;
            font-weight: 800;
        }}

        .table-wrap {{
            overflow-x: auto;
        }}

        table {{
            width: 100%;
            border-collapse: collapse;
        }}

        th, td {{
            padding: 12px 10px;
            border-bottom: 1px solid rgba(255,255,255,0.06);
            text-align: left;
            vertical-align: middle;
        }}

        th {{
            color: var(--muted);
            font-size: 0.78rem;
            text-transform: uppercase;
            letter-spacing: 0.05em;
        }}

        td {{
            font-size: 0.95rem;
        }}

        .device-name {{
            font-weight: 700;
            color: var(--text);
        }}

        .device-meta {{
            color: var(--muted);
            font-size: 0.82rem;
            margin-top: 4px;
        }}

        .phase-chip-row {{
            display: flex;
            flex-wrap: wrap;
            gap: 8px;
        }}

        .phase-chip {{
            display: inline-flex;
            align-items: center;
            gap: 6px;
            padding: 7px 10px;
            border-radius: 999px;
            background: rgba(255,255,255,0.05);
            border: 1px solid rgba(255,255,255,0.08);
            font-size: 0.84rem;
        }}

        .phase-chip strong {{
            color: var(--muted);
            font-size: 0.76rem;
            letter-spacing: 0.04em;
        }}

        .kv {{
            display: flex;
            flex-direction: column;
            align-items: flex-start;
            gap: 8px;
        }}

        .kv-row {{
            display: grid;
            grid-template-columns: minmax(88px, max-content) max-content;
            align-items: baseline;
            justify-content: flex-start;
            gap: 10px;
            width: auto;
            color: var(--muted);
            font-size: 0.94rem;
        }}

        .kv-row strong {{
            color: var(--text);
            font-weight: 600;
        }}

        details.zone-group {{
            margin-bottom: 12px;
        }}

        .zone-order-item.dragging {{
            opacity: 0.55;
        }}

        details.zone-group > summary {{
            list-style: none;
            cursor: pointer;
        }}

        details.zone-group > summary::-webkit-details-marker {{
            display: none;
        }}

        .zone-stack {{
            margin-left: 16px;
            border-left: 1px solid rgba(255,255,255,0.08);
            padding-left: 14px;
            margin-top: 10px;
        }}

        .zone-card, .pool-card {{
            border-left: 4px solid var(--ok);
        }}

        .zone-card {{
            cursor: pointer;
        }}

        .zone-card-head {{
            display: grid;
            grid-template-columns: minmax(180px, 1fr) minmax(70px, auto);
            align-items: flex-start;
            gap: 12px;
        }}

        .zone-metric-grid {{
            --zone-metric-count: 8;
            display: grid;
            grid-template-columns: repeat(var(--zone-metric-count), minmax(0, 1fr));
            gap: 8px;
            margin-top: 16px;
        }}

        .zone-metric {{
            min-width: 0;
            min-height: 96px;
            padding: 10px;
            border: 1px solid rgba(255,255,255,0.07);
            border-radius: 10px;
            background: rgba(255,255,255,0.035);
        }}

        .zone-metric.chartable {{
            cursor: pointer;
            transition: border-color 0.18s ease, background 0.18s ease;
        }}

        .zone-metric.chartable:hover,
        .zone-metric.chartable:focus-visible {{
            border-color: rgba(78,161,255,0.55);
            background: rgba(78,161,255,0.08);
            outline: none;
        }}

        .zone-metric-title {{
            color: var(--muted);
            font-size: clamp(0.72rem, 0.78vw, 0.84rem);
            margin-bottom: 8px;
        }}

        .zone-metric-value {{
            font-size: clamp(1.12rem, 1.35vw, 1.9rem);
            font-weight: 800;
            letter-spacing: 0;
            line-height: 1.05;
            overflow-wrap: anywhere;
        }}

        .zone-metric-subvalue {{
            color: var(--muted);
            font-size: clamp(0.72rem, 0.76vw, 0.86rem);
            line-height: 1.28;
            margin-top: 7px;
        }}

        .zone-mini-bar {{
            height: 12px;
            border-radius: 999px;
            background: rgba(255,255,255,0.08);
            overflow: hidden;
            margin: 9px 0;
        }}

        .zone-mini-fill {{
            height: 100%;
            border-radius: 999px;
        }}

        .zone-details-content {{
            margin-top: 10px;
        }}

        .device-drawer {{
            margin: 10px 0 14px;
            border: 1px solid rgba(255,255,255,0.08);
            border-radius: 14px;
            background: rgba(255,255,255,0.025);
            overflow: hidden;
        }}

        .device-drawer > summary {{
            list-style: none;
            cursor: pointer;
            padding: 12px 14px;
            display: flex;
            justify-content: space-between;
            align-items: center;
            gap: 10px;
            color: var(--text);
            font-weight: 700;
        }}

        .device-drawer > summary::-webkit-details-marker {{
            display: none;
        }}

        .device-drawer > summary::after {{
            content: '▾';
            color: var(--muted);
            transition: transform 0.2s ease;
        }}

        .device-drawer:not([open]) > summary::after {{
            transform: rotate(-90deg);
        }}

        .device-drawer-content {{
            padding: 0 14px 12px;
        }}

        .compact-card {{
            padding: 14px 16px;
        }}

        .compact-card .section-header {{
            margin-bottom: 6px;
            align-items: flex-start;
        }}

        .compact-card .card-value {{
            font-size: clamp(1.9rem, 3vw, 2.4rem);
            line-height: 1.05;
            margin-top: 6px;
        }}

        .compact-card .card-subvalue {{
            margin-top: 6px;
        }}

        .compact-card .kv {{
            margin-top: 8px;
            gap: 5px;
        }}

        .compact-card .kv-row {{
            font-size: 0.9rem;
            grid-template-columns: minmax(82px, max-content) max-content;
            gap: 8px;
        }}

        .pool-card-head {{
            display: flex;
            justify-content: space-between;
            align-items: flex-start;
            gap: 12px;
        }}

        .chart-modal {{
            position: fixed;
            inset: 0;
            display: none;
            align-items: center;
            justify-content: center;
            padding: 24px;
            background: rgba(0,0,0,0.72);
            z-index: 20;
        }}

        .chart-modal.open {{
            display: flex;
        }}

        .chart-panel {{
            width: min(920px, 100%);
            max-height: min(760px, 92vh);
            overflow: auto;
            border: 1px solid rgba(255,255,255,0.12);
            border-radius: 8px;
            background: #181c20;
            box-shadow: var(--shadow);
            padding: 18px;
        }}

        .chart-header {{
            display: flex;
            justify-content: space-between;
            align-items: flex-start;
            gap: 14px;
            margin-bottom: 14px;
        }}

        .chart-title {{
            margin: 0;
            font-size: 1.2rem;
        }}

        .chart-controls {{
            display: flex;
            flex-wrap: wrap;
            gap: 8px;
            margin-bottom: 14px;
        }}

        .chart-range,
        .chart-close {{
            border: 1px solid rgba(255,255,255,0.14);
            border-radius: 8px;
            background: rgba(255,255,255,0.06);
            color: var(--text);
            padding: 8px 10px;
            cursor: pointer;
        }}

        .chart-range.active {{
            border-color: rgba(78,161,255,0.7);
            background: rgba(78,161,255,0.2);
        }}

        .chart-svg-wrap {{
            min-height: 300px;
            border: 1px solid rgba(255,255,255,0.08);
            border-radius: 8px;
            background: rgba(0,0,0,0.16);
        }}

        .chart-svg-wrap svg {{
            display: block;
            width: 100%;
            height: 320px;
        }}

        .chart-hit-area {{
            fill: transparent;
            cursor: crosshair;
        }}

        .chart-tooltip-box {{
            fill: #20262d;
            stroke: rgba(255,255,255,0.16);
            rx: 6;
        }}

        .chart-tooltip-value {{
            fill: var(--text);
            font-size: 12px;
            font-weight: 700;
        }}

        .chart-tooltip-time {{
            fill: var(--muted);
            font-size: 11px;
        }}

        .zone-title, .pool-name {{
            margin: 0;
            font-size: 1.15rem;
            font-weight: 700;
        }}

        .zone-reads, .pool-meta {{
            color: var(--muted);
            font-size: 0.9rem;
        }}

        .pool-grid {{
            display: grid;
            gap: 12px;
        }}

        .muted {{
            color: var(--muted);
        }}

        .small {{
            font-size: 0.84rem;
        }}

        .right {{
            text-align: right;
            justify-self: end;
        }}

        .accent-ok {{ color: #9ad16b; }}
        .accent-warn {{ color: #ffbf5f; }}
        .accent-danger {{ color: #ff8f8f; }}

        @media (max-width: 1180px) {{
            .summary-grid {{ grid-template-columns: repeat(2, minmax(0, 1fr)); }}
            .staff-snapshot {{ grid-template-columns: repeat(2, minmax(0, 1fr)); }}
            .context-grid {{ grid-template-columns: 1fr; }}
            .ops-glance-grid {{ grid-template-columns: repeat(2, minmax(0, 1fr)); }}
            .zone-metric-grid {{ grid-template-columns: repeat(4, minmax(0, 1fr)); }}
            .zone-card-head {{ grid-template-columns: 1fr; }}
            .right {{ text-align: left; justify-self: start; }}
        }}

        @media (max-width: 800px) {{
            .page {{ padding: 14px; }}
            .topbar {{ flex-direction: column; }}
            .timestamp {{ text-align: left; }}
            .summary-grid {{ grid-template-columns: 1fr; }}
            .staff-snapshot {{ grid-template-columns: 1fr; }}
            .ops-glance-grid {{ grid-template-columns: 1fr; }}
            .zone-metric-grid {{ grid-template-columns: repeat(2, minmax(0, 1fr)); }}
            .section-title {{ font-size: 1.45rem; }}
        }}

        @media (max-width: 640px) {{
            .card {{ border-radius: 12px; padding: 14px; }}
            .snapshot-item {{ padding: 9px 10px; }}
            .status-strip {{ gap: 8px; }}
        }}

        @media (max-width: 760px) {{
            table, thead, tbody, th, td, tr {{ display: block; }}
            thead {{ display: none; }}
            tr {{
                margin-bottom: 14px;
                border: 1px solid rgba(255,255,255,0.07);
                border-radius: 16px;
                padding: 8px 10px;
                background: rgba(255,255,255,0.02);
            }}
            td {{
                display: flex;
                justify-content: space-between;
                gap: 12px;
                border-bottom: 1px solid rgba(255,255,255,0.05);
                padding: 10px 2px;
            }}
            td:last-child {{ border-bottom: none; }}
            td::before {{
                content: attr(data-label);
                color: var(--muted);
                font-size: 0.78rem;
                font-weight: 700;
                text-transform: uppercase;
                letter-spacing: 0.04em;
            }}
            .device-name-block {{
                align-items: flex-start;
                flex-direction: column;
            }}
            .device-name-block::before {{
                margin-bottom: 6px;
            }}
            .phase-chip-row {{
                justify-content: flex-end;
            }}
        }}

        @media (max-width: 460px) {{
            .zone-metric-grid {{ grid-template-columns: 1fr; }}
        }}
    </style>
</head>
<body>
    <div class='page'>
        <div class='topbar'>
            <div>
                <h1 class='title'>{Encode(siteSettings.SiteName)}</h1>
                <p class='subtitle'>Built-in local dashboard for live operational visibility on the web server port.</p>
                <nav class='nav' aria-label='Local dashboard navigation'>
                    <a class='active' href='/'>Dashboard</a>
                    <a href='/miners'>Miners</a>
                    <a href='/usage'>Usage</a>
                </nav>
            </div>
            <div class='timestamp'>Updated {FormatAbsoluteLocal(nowLocal)}<br>{Encode(TimeZoneInfo.Local.Id)}</div>
        </div>

        <div class='status-strip'>
            <div class='status-badge' style='background:{pageStatus.Color};'>{pageStatus.Text}</div>
            <div class='pill {GetToneClass(isDataStale ? DashboardTone.Danger : DashboardTone.Ok)}'>Last successful update: {FormatAbsoluteLocal(lastSuccessfulUpdate)}</div>
            <div class='pill info'>Auto refresh: {Math.Max(siteSettings.RefreshRateSeconds, 5)}s</div>
            <div class='pill {GetToneClass(onlineCount > 0 ? DashboardTone.Ok : DashboardTone.Danger)}'>Online devices: {onlineCount}</div>
            <div class='pill {GetToneClass(offlineCount > 0 ? DashboardTone.Danger : DashboardTone.Ok)}'>Offline devices: {offlineCount}</div>
            <div class='pill {GetToneClass(staleDevices > 0 ? DashboardTone.Danger : DashboardTone.Ok)}'>Stale devices: {staleDevices}</div>
        </div>

        <section class='staff-snapshot' aria-label='Staff snapshot'>
            <div class='snapshot-item'><span>Site</span><strong>{Encode(siteSettings.SiteName)}</strong></div>
            <div class='snapshot-item'><span>Current local time</span><strong>{FormatAbsoluteLocal(nowLocal)}</strong></div>
            <div class='snapshot-item'><span>Timezone</span><strong>{Encode(TimeZoneInfo.Local.Id)}</strong></div>
            <div class='snapshot-item'><span>Last successful update</span><strong>{FormatShortAge(nowUtc, lastSuccessfulUpdate)} | {FormatAbsoluteLocal(lastSuccessfulUpdate)}</strong></div>
        </section>");

            // The warning banner appears only when the page-level data is stale, and repeats the
            // relative and absolute age of the last update.
            if (isDataStale)
            {
                html.Append(CultureInfo.InvariantCulture, $@"        <div class='banner'>
            Live readings appear stale. Last successful data update was {FormatRelativeAge(nowUtc, lastSuccessfulUpdate)} ago at {FormatAbsoluteLocal(lastSuccessfulUpdate)}.
        </div>");
            }

            // The automation banner is added only when the mapped summary says it should be
            // visible.
            if (automationSummary.IsVisible)
            {
                // Shows "not run yet" when the automation has never been evaluated, instead of
                // formatting a null time.
                var lastRun = automationSummary.LastEvaluatedAtUtc.HasValue ? FormatAbsoluteLocal(automationSummary.LastEvaluatedAtUtc) : "not run yet";
                // A blank or whitespace profile name is replaced with a readable placeholder.
                var profile = string.IsNullOrWhiteSpace(automationSummary.LastAppliedProfileName) ? "no profile applied yet" : automationSummary.LastAppliedProfileName;
                html.Append(CultureInfo.InvariantCulture, $@"        <div class='automation-banner'>
            <strong>Giga Air weather automation active: {Encode(automationSummary.Status)}</strong>
            <div class='detail'>{Encode(automationSummary.StatusMessage)} Last run {Encode(lastRun)}; profile {Encode(profile)}; {automationSummary.LastSuccessfulDeviceCount}/{automationSummary.TargetDeviceCount} succeeded, {automationSummary.LastFailedDeviceCount} failed.</div>
            {RenderAutomationError(automationSummary.LastErrorMessage)}
        </div>");
            }

            // The operations glance row sits between the banners and the summary cards, and is
            // built from the pool, weather, price and maintenance summaries.
            html.Append(RenderOperationsGlance(poolSummaries, miningProfileMinerCount, onlinePools, weatherSummary, priceSummary, maintenanceSummary));

            // Four summary cards and the opening of the Site Load card. The power source label
            // falls back to PowerSourceKind.None when there is no snapshot, and the freshness card
            // shows the computed threshold.
            html.Append(CultureInfo.InvariantCulture, $@"        <div class='grid summary-grid'>
            <section class='card'>
                <div class='card-title'>Site Total Power</div>
                <p class='card-value accent-ok'>{FormatPowerAuto(siteWatts)}</p>
                <div class='card-subvalue'>{GetPowerSourceLabel(effectivePower?.SiteSourceKind ?? PowerSourceKind.None)} | {onlineCount} online / {offlineCount} offline / {staleDevices} stale</div>
            </section>
            <section class='card'>
                <div class='card-title'>Last Successful Data Update</div>
                <p class='card-value'>{FormatShortAge(nowUtc, lastSuccessfulUpdate)}</p>
                <div class='card-subvalue'>{FormatAbsoluteLocal(lastSuccessfulUpdate)}</div>
            </section>
            <section class='card'>
                <div class='card-title'>Device Status</div>
                <p class='card-value'>{displayedDeviceCount}</p>
                <div class='card-subvalue'>Device rows visible on this page</div>
            </section>
            <section class='card'>
                <div class='card-title'>Data Freshness</div>
                <p class='card-value {GetAccentClass(isDataStale ? DashboardTone.Danger : DashboardTone.Ok)}'>{(isDataStale ? "Stale" : "Fresh")}</p>
                <div class='card-subvalue'>Threshold: {FormatShortDuration(refreshStaleness)}</div>
            </section>
        </div>

        <section class='card'>
            <div class='section-header'>
                <div>
                    <h2 class='section-title'>Site Load</h2>
                    <div class='section-meta'>{(maxPowerWatts > 0 ? $"{FormatPowerAuto(siteWatts)} / {FormatPowerAuto(maxPowerWatts)} Max" : "Maximum site power not configured")}</div>
                </div>
                <div class='pill {GetToneClass(GetLoadTone(loadPercent, maxPowerWatts > 0))}'>{(maxPowerWatts > 0 ? $"{loadPercent:F1}%" : "Not Configured")}</div>
            </div>");

            // The progress bar is drawn only when a maximum is configured, so a zero maximum never
            // yields a meaningless bar.
            if (maxPowerWatts > 0)
            {
                // Bar width is capped at 100 while the label shows the true value. At 112.4 % the
                // track is full and the text reads 112.4 %, and both take their color from
                // GetLoadColor.
                html.Append(CultureInfo.InvariantCulture, $@"            <div class='load-bar'>
                <div class='load-track'>
                    <div class='load-fill' style='width:{Math.Min(loadPercent, 100):F0}%; background:{GetLoadColor(loadPercent)};'></div>
                </div>
                <div class='load-percent' style='color:{GetLoadColor(loadPercent)};'>{loadPercent:F1}%</div>
            </div>");
            }

            // Closes the Site Load card whether or not the bar was added above.
            html.Append($@"        </section>
");

            // --- ZONES SECTION ---
            html.Append($@"
        <details class='section-toggle' data-details-key='section-zones' open>
            <summary class='section-toggle-summary'>
                <div class='section-header'>
                    <div>
                        <h2 class='section-title'>Zones</h2>
                        <div class='section-meta'>Zone-centered operations view with power, headroom, mining efficiency, environment, and device drill-downs.</div>
                    </div>
                </div>
            </summary>
            <div class='section-toggle-content'>");

            // With no zone rows, a placeholder card is shown instead of an empty reorder list.
            if (localZoneRows.Count == 0)
            {
                html.Append($@"                <div class='card'>
                    <div class='muted'>No zones configured.</div>
                </div>");
            }
            else
            {
                // The root list's empty data-parent-zone-id is sent as a null parent when the
                // script posts a new order. Drops are only accepted between items with the same
                // parent id.
                html.Append("<div class='zone-order-list' data-parent-zone-id=''>");
                foreach(var z in localZoneRows)
                {
                    // Each top-level zone renders at depth 0 and receives nowUtc and the site
                    // settings.
                    html.Append(RenderZone(z, 0, nowUtc, siteSettings));
                }
                html.Append("</div>");
            }

            // Closes the zones section, which starts open, and opens the mining pool section,
            // which starts collapsed. Either state can be overridden by the sessionStorage value
            // restored by the script. The header uses "pool" for exactly one pool and "pools"
            // otherwise.
            html.Append(CultureInfo.InvariantCulture, $@"            </div>
        </details>

        <details class='section-toggle' data-details-key='section-mining-details'>
            <summary class='section-toggle-summary'>
                <div class='section-header'>
                    <div>
                        <h2 class='section-title'>Mining Pool Details</h2>
                        <div class='section-meta'>{FormatMiningProfileAggregate(poolSummaries, miningProfileMinerCount)} across {poolSummaries.Count} enabled pool{(poolSummaries.Count == 1 ? string.Empty : "s")}; {onlinePools} online.</div>
                    </div>
                </div>
            </summary>
            <div class='section-toggle-content'>");

            // With no enabled pools, a placeholder card replaces the pool grid.
            if (poolSummaries.Count == 0)
            {
                html.Append($@"                <div class='card'>
                    <div class='muted'>No enabled mining pools configured.</div>
                </div>");
            }
            else
            {
                // One RenderPool card per summary, in the online-first order set above.
                html.Append("                <div class='pool-grid'>");
                foreach(var p in poolSummaries)
                {
                    html.Append(RenderPool(p));
                }
                html.Append("</div>");
            }

            // Closes the mining pool section before the device section is added.
            html.Append(CultureInfo.InvariantCulture, $@"            </div>
        </details>
");
            // The device section receives the sorted rows and the same nowUtc used for freshness,
            // so ages shown in it match the counts above.
            html.Append(RenderDeviceSection(deviceRows, nowUtc));
            // Chart modal markup and the page script. The script reloads the page after the
            // refresh delay, but never while the chart is open; closing the chart starts the timer
            // again. Charts fetch zone history for the chosen range; environment values are
            // converted to °F when units are imperial, so 20 becomes 68. Plot area is 774 by 248
            // units. A flat series is widened by 1 on each side, and a single point avoids
            // division by zero through the max with 1. Section open state persists in
            // sessionStorage, and drag-and-drop reordering posts the new order, reloading if the
            // request fails.
            html.Append(CultureInfo.InvariantCulture, $@"
        <div class='chart-modal' id='zoneHistoryModal' aria-hidden='true'>
            <div class='chart-panel' role='dialog' aria-modal='true' aria-labelledby='zoneHistoryTitle'>
                <div class='chart-header'>
                    <div>
                        <h3 class='chart-title' id='zoneHistoryTitle'>Zone History</h3>
                        <div class='muted small' id='zoneHistoryMeta'></div>
                    </div>
                    <button type='button' class='chart-close' id='zoneHistoryClose' aria-label='Close chart'>Close</button>
                </div>
                <div class='chart-controls' role='group' aria-label='History range'>
                    <button type='button' class='chart-range active' data-hours='1'>1h</button>
                    <button type='button' class='chart-range' data-hours='6'>6h</button>
                    <button type='button' class='chart-range' data-hours='12'>12h</button>
                    <button type='button' class='chart-range' data-hours='24'>24h</button>
                </div>
                <div class='chart-svg-wrap' id='zoneHistoryChart'>
                    <div class='muted' style='padding:18px;'>Select a metric to load history.</div>
                </div>
            </div>
        </div>

        <script>
            document.addEventListener('DOMContentLoaded', function() {{
                const refreshDelayMs = {Math.Max(siteSettings.RefreshRateSeconds, 5) * 1000};
                const useImperialTemperature = {(string.Equals(siteSettings.WeatherUnits, "imperial", StringComparison.OrdinalIgnoreCase) ? "true" : "false")};
                let refreshTimer = null;
                let activeChart = null;
                const chartModal = document.getElementById('zoneHistoryModal');
                const chartTitle = document.getElementById('zoneHistoryTitle');
                const chartMeta = document.getElementById('zoneHistoryMeta');
                const chartWrap = document.getElementById('zoneHistoryChart');
                const chartClose = document.getElementById('zoneHistoryClose');

                function scheduleRefresh() {{
                    clearTimeout(refreshTimer);
                    if (!chartModal.classList.contains('open')) {{
                        refreshTimer = setTimeout(function() {{
                            window.location.reload();
                        }}, refreshDelayMs);
                    }}
                }}

                function formatNumber(value) {{
                    return Number(value).toLocaleString(undefined, {{ maximumFractionDigits: 1 }});
                }}

                function formatChartValue(value, unit) {{
                    if (unit === 'W') {{
                        const abs = Math.abs(value);
                        if (abs >= 1000000) return (value / 1000000).toFixed(2) + ' MW';
                        if (abs >= 1000) return (value / 1000).toFixed(1) + ' kW';
                        return value.toFixed(0) + ' W';
                    }}

                    return formatNumber(value) + ' ' + unit;
                }}

                function escapeSvg(value) {{
                    return String(value)
                        .replaceAll('&', '&amp;')
                        .replaceAll('<', '&lt;')
                        .replaceAll('>', '&gt;')
                        .replaceAll('""', '&quot;');
                }}

                function renderChart(points, unit) {{
                    if (!points.length) {{
                        chartWrap.innerHTML = ""<div class='muted' style='padding:18px;'>No history is available for this range.</div>"";
                        return;
                    }}

                    const width = 860;
                    const height = 320;
                    const padLeft = 64;
                    const padRight = 22;
                    const padTop = 24;
                    const padBottom = 48;
                    const xs = points.map(p => p.time.getTime());
                    const ys = points.map(p => p.value);
                    const minX = Math.min(...xs);
                    const maxX = Math.max(...xs);
                    let minY = Math.min(...ys);
                    let maxY = Math.max(...ys);
                    if (minY === maxY) {{
                        minY -= 1;
                        maxY += 1;
                    }}

                    const plotW = width - padLeft - padRight;
                    const plotH = height - padTop - padBottom;
                    const xFor = (x) => padLeft + ((x - minX) / Math.max(maxX - minX, 1)) * plotW;
                    const yFor = (y) => padTop + (1 - ((y - minY) / (maxY - minY))) * plotH;
                    const plottedPoints = points.map((p) => ({{
                        ...p,
                        x: xFor(p.time.getTime()),
                        y: yFor(p.value)
                    }}));
                    const path = plottedPoints.map((p, i) => `${{i === 0 ? 'M' : 'L'}} ${{p.x.toFixed(1)}} ${{p.y.toFixed(1)}}`).join(' ');
                    const startLabel = points[0].time.toLocaleTimeString([], {{ hour: '2-digit', minute: '2-digit' }});
                    const endLabel = points[points.length - 1].time.toLocaleTimeString([], {{ hour: '2-digit', minute: '2-digit' }});
                    const minLabel = formatChartValue(minY, unit);
                    const maxLabel = formatChartValue(maxY, unit);

                    chartWrap.innerHTML = `
                        <svg viewBox='0 0 ${{width}} ${{height}}' role='img' aria-label='Zone history chart'>
                            <line x1='${{padLeft}}' y1='${{padTop}}' x2='${{padLeft}}' y2='${{height - padBottom}}' stroke='rgba(255,255,255,0.18)' />
                            <line x1='${{padLeft}}' y1='${{height - padBottom}}' x2='${{width - padRight}}' y2='${{height - padBottom}}' stroke='rgba(255,255,255,0.18)' />
                            <text x='10' y='${{padTop + 4}}' fill='#9ba7b4' font-size='12'>${{escapeSvg(maxLabel)}}</text>
                            <text x='10' y='${{height - padBottom}}' fill='#9ba7b4' font-size='12'>${{escapeSvg(minLabel)}}</text>
                            <text x='${{padLeft}}' y='${{height - 16}}' fill='#9ba7b4' font-size='12'>${{escapeSvg(startLabel)}}</text>
                            <text x='${{width - padRight - 58}}' y='${{height - 16}}' fill='#9ba7b4' font-size='12'>${{escapeSvg(endLabel)}}</text>
                            <path d='${{path}}' fill='none' stroke='#4ea1ff' stroke-width='3' stroke-linecap='round' stroke-linejoin='round' />
                            <g data-chart-focus style='display:none;'>
                                <line data-chart-crosshair y1='${{padTop}}' y2='${{height - padBottom}}' stroke='rgba(255,255,255,0.28)' stroke-dasharray='4 4' />
                                <circle data-chart-dot r='5' fill='#9fc2ff' stroke='#15191e' stroke-width='2' />
                                <g data-chart-tooltip>
                                    <rect class='chart-tooltip-box' width='154' height='42' rx='6'></rect>
                                    <text class='chart-tooltip-value' data-chart-tooltip-value x='10' y='17'></text>
                                    <text class='chart-tooltip-time' data-chart-tooltip-time x='10' y='33'></text>
                                </g>
                            </g>
                            <rect class='chart-hit-area' x='${{padLeft}}' y='${{padTop}}' width='${{plotW}}' height='${{plotH}}' />
                        </svg>`;

                    const svg = chartWrap.querySelector('svg');
                    const focus = svg.querySelector('[data-chart-focus]');
                    const crosshair = svg.querySelector('[data-chart-crosshair]');
                    const dot = svg.querySelector('[data-chart-dot]');
                    const tooltip = svg.querySelector('[data-chart-tooltip]');
                    const tooltipValue = svg.querySelector('[data-chart-tooltip-value]');
                    const tooltipTime = svg.querySelector('[data-chart-tooltip-time]');
                    const hitArea = svg.querySelector('.chart-hit-area');

                    function showPoint(event) {{
                        const rect = svg.getBoundingClientRect();
                        const svgX = ((event.clientX - rect.left) / Math.max(rect.width, 1)) * width;
                        let nearest = plottedPoints[0];
                        let nearestDistance = Math.abs(nearest.x - svgX);
                        for (const point of plottedPoints) {{
                            const distance = Math.abs(point.x - svgX);
                            if (distance < nearestDistance) {{
                                nearest = point;
                                nearestDistance = distance;
                            }}
                        }}

                        const tooltipWidth = 154;
                        const tooltipHeight = 42;
                        const tooltipX = Math.min(Math.max(nearest.x + 12, padLeft), width - padRight - tooltipWidth);
                        const tooltipY = Math.max(padTop, nearest.y - tooltipHeight - 10);
                        crosshair.setAttribute('x1', nearest.x.toFixed(1));
                        crosshair.setAttribute('x2', nearest.x.toFixed(1));
                        dot.setAttribute('cx', nearest.x.toFixed(1));
                        dot.setAttribute('cy', nearest.y.toFixed(1));
                        tooltip.setAttribute('transform', `translate(${{tooltipX.toFixed(1)}} ${{tooltipY.toFixed(1)}})`);
                        tooltipValue.textContent = formatChartValue(nearest.value, unit);
                        tooltipTime.textContent = nearest.time.toLocaleString([], {{
                            month: 'short',
                            day: 'numeric',
                            hour: '2-digit',
                            minute: '2-digit',
                            second: '2-digit'
                        }});
                        focus.style.display = 'block';
                    }}

                    hitArea.addEventListener('pointermove', showPoint);
                    hitArea.addEventListener('pointerleave', () => {{
                        focus.style.display = 'none';
                    }});
                }}

                async function loadChart() {{
                    if (!activeChart) return;

                    const end = new Date();
                    const start = new Date(end.getTime() - activeChart.hours * 60 * 60 * 1000);
                    chartWrap.innerHTML = ""<div class='muted' style='padding:18px;'>Loading history...</div>"";

                    const response = await fetch(`/api/zones/${{activeChart.zoneId}}/history?start=${{encodeURIComponent(start.toISOString())}}&end=${{encodeURIComponent(end.toISOString())}}&metric=${{encodeURIComponent(activeChart.metric)}}`);
                    if (!response.ok) {{
                        chartWrap.innerHTML = ""<div class='muted' style='padding:18px;'>Unable to load history.</div>"";
                        return;
                    }}

                    const raw = await response.json();
                    const unit = activeChart.metric === 'environment'
                        ? (useImperialTemperature ? '°F' : '°C')
                        : 'W';
                    const points = raw
                        .map(point => ({{
                            time: new Date(point.timestamp),
                            value: activeChart.metric === 'environment' && useImperialTemperature
                                ? (Number(point.value) * 9 / 5) + 32
                                : Number(point.value)
                        }}))
                        .filter(point => Number.isFinite(point.value) && !Number.isNaN(point.time.getTime()));

                    chartMeta.textContent = `${{activeChart.hours}} hour range | ${{points.length}} samples`;
                    renderChart(points, unit);
                }}

                function openChart(trigger) {{
                    activeChart = {{
                        zoneId: Number(trigger.dataset.zoneId),
                        zoneName: trigger.dataset.zoneName || 'Zone',
                        metric: trigger.dataset.metric,
                        title: trigger.dataset.chartTitle || 'Zone History',
                        hours: 1
                    }};

                    document.querySelectorAll('.chart-range').forEach((button) => {{
                        button.classList.toggle('active', button.dataset.hours === '1');
                    }});
                    chartTitle.textContent = `${{activeChart.zoneName}} - ${{activeChart.title}}`;
                    chartModal.classList.add('open');
                    chartModal.setAttribute('aria-hidden', 'false');
                    clearTimeout(refreshTimer);
                    loadChart();
                }}

                function closeChart() {{
                    chartModal.classList.remove('open');
                    chartModal.setAttribute('aria-hidden', 'true');
                    activeChart = null;
                    scheduleRefresh();
                }}

                const details = document.querySelectorAll('details[data-details-key]');
                details.forEach((d) => {{
                    const key = d.getAttribute('data-details-key');
                    const isOpen = sessionStorage.getItem(key);
                    if (isOpen === 'true') d.setAttribute('open', '');
                    if (isOpen === 'false') d.removeAttribute('open');
                }});

                details.forEach((d) => {{
                    const key = d.getAttribute('data-details-key');
                    d.addEventListener('toggle', () => {{
                        sessionStorage.setItem(key, d.open);
                    }});
                }});

                document.querySelectorAll('[data-chart-trigger]').forEach((trigger) => {{
                    trigger.addEventListener('click', (event) => {{
                        event.preventDefault();
                        event.stopPropagation();
                        openChart(trigger);
                    }});

                    trigger.addEventListener('keydown', (event) => {{
                        if (event.key === 'Enter' || event.key === ' ') {{
                            event.preventDefault();
                            event.stopPropagation();
                            openChart(trigger);
                        }}
                    }});
                }});

                document.querySelectorAll('.chart-range').forEach((button) => {{
                    button.addEventListener('click', () => {{
                        if (!activeChart) return;
                        activeChart.hours = Number(button.dataset.hours);
                        document.querySelectorAll('.chart-range').forEach((other) => other.classList.toggle('active', other === button));
                        loadChart();
                    }});
                }});

                chartClose.addEventListener('click', closeChart);
                chartModal.addEventListener('click', (event) => {{
                    if (event.target === chartModal) closeChart();
                }});
                document.addEventListener('keydown', (event) => {{
                    if (event.key === 'Escape' && chartModal.classList.contains('open')) {{
                        closeChart();
                    }}
                }});

                let draggedZone = null;
                document.querySelectorAll('.zone-order-item').forEach((item) => {{
                    item.addEventListener('dragstart', (event) => {{
                        draggedZone = item;
                        event.dataTransfer.effectAllowed = 'move';
                        item.classList.add('dragging');
                    }});

                    item.addEventListener('dragend', () => {{
                        item.classList.remove('dragging');
                        draggedZone = null;
                    }});

                    item.addEventListener('dragover', (event) => {{
                        if (draggedZone && item.dataset.parentZoneId === draggedZone.dataset.parentZoneId) {{
                            event.preventDefault();
                        }}
                    }});

                    item.addEventListener('drop', async (event) => {{
                        event.preventDefault();
                        if (!draggedZone || draggedZone === item || item.dataset.parentZoneId !== draggedZone.dataset.parentZoneId) {{
                            return;
                        }}

                        const container = item.closest('.zone-order-list');
                        const items = Array.from(container.children).filter((child) => child.classList.contains('zone-order-item'));
                        const draggedIndex = items.indexOf(draggedZone);
                        const targetIndex = items.indexOf(item);
                        if (draggedIndex < targetIndex) {{
                            item.after(draggedZone);
                        }} else {{
                            item.before(draggedZone);
                        }}

                        const orderedZoneIds = Array.from(container.children)
                            .filter((child) => child.classList.contains('zone-order-item'))
                            .map((child) => Number(child.dataset.zoneId));
                        const parentValue = container.dataset.parentZoneId;
                        const response = await fetch('/dashboard/zones/order', {{
                            method: 'POST',
                            headers: {{ 'Content-Type': 'application/json' }},
                            body: JSON.stringify({{
                                parentZoneId: parentValue ? Number(parentValue) : null,
                                orderedZoneIds
                            }})
                        }});

                        if (!response.ok) {{
                            window.location.reload();
                        }}
                    }});
                }});

                scheduleRefresh();
            }});
        </script>
    </div>
</body>
</html>");

            // Everything was appended in page order, so the builder's content is the complete
            // document returned to the caller.
            return html.ToString();
        }
    }
}
