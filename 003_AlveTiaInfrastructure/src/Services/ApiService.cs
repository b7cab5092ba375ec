/*
 * Builds the data behind the local miners dashboard. It reads site settings, zone names, ASIC
 * tester settings and the miner fleet from a fresh service scope, then keeps only the miners worth
 * showing. A miner is dropped when it has no IP, is in Error state, falls outside every enabled
 * scan range, or was last seen too long ago. From the visible miners it totals counts, online
 * hashrate, power and per-profile summaries, and maps each miner into an anonymous payload. A
 * separate helper renders one HTML context card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AlveTia.Core.Models;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

public partial class ApiService : IHostedService
{
    /// <summary>
    /// Every caller-supplied string goes through Encode or EncodeAttribute before being placed in
    /// the markup. A border-color style is added only when statusColor is non-blank.
    /// </summary>
    private static string RenderMinersContextCard(string label, string value, string meta, string statusColor, string valueClass)
    {
        var colorStyle = string.IsNullOrWhiteSpace(statusColor)
            ? string.Empty
            : $" style='border-color:{EncodeAttribute(statusColor)};'";

        return $"            <div class='context-card'{colorStyle}>\r\n" +
               $"                <div class='context-label'>{Encode(label)}</div>\r\n" +
               $"                <div class='context-value {EncodeAttribute(valueClass)}'>{Encode(value)}</div>\r\n" +
               $"                <div class='context-meta'>{Encode(meta)}</div>\r\n" +
               "            </div>";
    }

    /// <summary>
    /// The scope bounds the DbContext and the resolved services to this one call, and they are
    /// disposed when the method returns. Both ASIC services are optional: without the settings
    /// service, default settings are used, and without the action service, the fleet comes from the
    /// stored FleetMiners sorted by IP.
    /// </summary>
    private async Task<object> BuildLocalMinersDataAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var asicSettingsService = scope.ServiceProvider.GetService<IAsicTesterSettingsService>();
        var actionService = scope.ServiceProvider.GetService<IAsicMinerActionService>();

        // When no SiteSettings row exists, the defaults are used, including the default refresh
        // rate.
        var siteSettings = await dbContext.SiteSettings.FirstOrDefaultAsync() ?? new SiteSettings();
        var zonesById = await dbContext.Zones
            .AsNoTracking()
            .ToDictionaryAsync(zone => zone.Id, zone => zone.Name);
        var asicSettings = asicSettingsService is null
            ? new AsicTesterSettings()
            : await asicSettingsService.LoadAsync();
        var miners = actionService is null
            ? asicSettings.FleetMiners
                .OrderBy(miner => miner.IpAddress, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : (await actionService.GetFleetAsync()).ToList();
        var nowUtc = DateTime.UtcNow;
        // The hidden count is the fleet size minus the visible miners, clamped at zero. The
        // refresh rate is floored at 5 seconds, so a setting of 2 yields 5. UTC time drives the
        // visibility and mapping decisions, while local time is used only for the "last updated"
        // text.
        var dashboardMiners = GetVisibleLocalMiners(miners, asicSettings, nowUtc);
        return BuildLocalMinersDataPayload(
            dashboardMiners,
            Math.Max(miners.Count - dashboardMiners.Count, 0),
            zonesById,
            asicSettings,
            nowUtc,
            DateTime.Now,
            Math.Max(siteSettings.RefreshRateSeconds, 5));
    }

    private static object BuildLocalMinersDataPayload(
        List<AsicFleetMinerState> miners,
        int hiddenMinerCount,
        Dictionary<int, string> zonesById,
        AsicTesterSettings asicSettings,
        DateTime nowUtc,
        DateTime nowLocal,
        int refreshSeconds)
    {
        // All of these aggregates cover only the visible miners passed in, not the whole fleet.
        var onlineCount = miners.Count(miner => miner.ConnectionState == AsicMinerConnectionState.Online);
        var miningCount = miners.Count(miner => miner.IsMining);
        var errorCount = miners.Count(miner => miner.ConnectionState == AsicMinerConnectionState.Error);
        // A miner counts as having a recent error whenever LatestErrorCode is non-blank, whatever
        // its connection state.
        var recentErrorCount = miners.Count(miner => !string.IsNullOrWhiteSpace(miner.LatestErrorCode));
        // Only Online miners add hashrate, and a null hashrate counts as 0.
        var totalHashrateThs = miners
            .Where(miner => miner.ConnectionState == AsicMinerConnectionState.Online)
            .Sum(miner => miner.HashrateThs ?? 0d);
        // Miners are grouped by normalized profile code, compared case-insensitively. Within each
        // group, MiningCount counts Online miners, and hashrate likewise sums only Online miners.
        // The group whose code is exactly "BTC" (ordinal match) sorts first, and the rest sort by
        // display name.
        var profileSummaries = miners
            .GroupBy(miner => MiningProfileCatalog.NormalizeCode(miner.MiningProfileCode), StringComparer.OrdinalIgnoreCase)
            .Select(group => new
            {
                Code = group.Key,
                DisplayName = MiningProfileCatalog.Get(group.Key).DisplayName,
                Algorithm = MiningProfileCatalog.Get(group.Key).Algorithm,
                MinerCount = group.Count(),
                MiningCount = group.Count(miner => miner.ConnectionState == AsicMinerConnectionState.Online),
                HashrateThs = group
                    .Where(miner => miner.ConnectionState == AsicMinerConnectionState.Online)
                    .Sum(miner => miner.HashrateThs ?? 0d),
                TotalHashrateDisplay = MiningProfileCatalog.FormatHashrate(group
                    .Where(miner => miner.ConnectionState == AsicMinerConnectionState.Online)
                    .Sum(miner => miner.HashrateThs ?? 0d), group.Key)
            })
            .OrderBy(summary => summary.Code == "BTC" ? 0 : 1)
            .ThenBy(summary => summary.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var onlinePowerWatts = miners
            .Where(miner => miner.ConnectionState == AsicMinerConnectionState.Online)
            .Sum(miner => miner.Wattage ?? 0d);
        var credentialProfiles = BuildCredentialProfileNames(asicSettings);
        // Both Lost and Missing miners are reported as lost.
        var lostCount = miners.Count(miner => miner.ConnectionState is AsicMinerConnectionState.Lost or AsicMinerConnectionState.Missing);
        var fleetMeta = BuildLocalMinersFleetMeta(
            onlineCount,
            lostCount,
            recentErrorCount,
            hiddenMinerCount,
            refreshSeconds);

        // With no profiles the label is "--". With one profile it shows that profile's formatted
        // hashrate. With three profiles, for example, it reads "3 mining types", so hashrates from
        // different profiles are never summed into one display.
        var profileSummaryLabel = profileSummaries.Count switch
        {
            0 => "--",
            1 => profileSummaries[0].TotalHashrateDisplay,
            _ => $"{profileSummaries.Count} mining types"
        };

        return new
        {
            lastUpdatedDisplay = FormatAbsoluteLocal(nowLocal),
            dashboardTimeZoneId = TimeZoneInfo.Local.Id,
            refreshSeconds,
            meta = new
            {
                miners = miners.Count,
                onlineCount,
                miningCount,
                errorCount,
                recentErrorCount,
                hiddenMinerCount,
                fleetMeta,
                totalHashrateThs,
                totalHashrateDisplay = profileSummaryLabel,
                profileSummaries,
                totalPowerWatts = onlinePowerWatts,
                totalPowerDisplay = FormatPowerAuto(onlinePowerWatts)
            },
            miners = miners
                .Select(miner => (object)MapLocalMiner(miner, zonesById, credentialProfiles, nowUtc))
                .ToList()
        };
    }

    /// <summary>
    /// If no scan range is enabled, range filtering is skipped entirely. The result is ordered by
    /// IP, case-insensitively.
    /// </summary>
    private static List<AsicFleetMinerState> GetVisibleLocalMiners(
        List<AsicFleetMinerState> miners,
        AsicTesterSettings asicSettings,
        DateTime nowUtc)
    {
        var enabledRanges = asicSettings.ScanRanges
            .Where(range => range.Enabled)
            .ToList();
        var hasEnabledRanges = enabledRanges.Count > 0;

        return miners
            .Where(miner => ShouldShowLocalMiner(miner, enabledRanges, hasEnabledRanges, nowUtc))
            .OrderBy(miner => miner.IpAddress, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool ShouldShowLocalMiner(
        AsicFleetMinerState miner,
        List<AsicScanRange> enabledRanges,
        bool hasEnabledRanges,
        DateTime nowUtc)
    {
        // Miners without an address, and miners in Error state, are never shown.
        if (string.IsNullOrWhiteSpace(miner.IpAddress) || miner.ConnectionState == AsicMinerConnectionState.Error)
        {
            return false;
        }

        // The miner's IP must fall inside at least one enabled range.
        if (hasEnabledRanges && !enabledRanges.Any(range => AsicRangeHelper.ContainsIp(range, miner.IpAddress)))
        {
            return false;
        }

        return !IsHistoricalLocalMiner(miner, nowUtc);
    }

    /// <summary>
    /// A miner is treated as historical only when its last-seen time is older than
    /// s_localMinersCurrentFleetWindow. A miner that was never seen stays visible. A timestamp more
    /// than 5 minutes in the future also keeps the miner visible: with now at 12:00, a last-seen
    /// time of 12:06 is not historical.
    /// </summary>
    private static bool IsHistoricalLocalMiner(AsicFleetMinerState miner, DateTime nowUtc)
    {
        var lastSeenUtc = GetLocalMinerLastSeenUtc(miner);
        if (lastSeenUtc is null)
        {
            return false;
        }

        if (lastSeenUtc.Value > nowUtc.AddMinutes(5))
        {
            return false;
        }

        return nowUtc - lastSeenUtc.Value > s_localMinersCurrentFleetWindow;
    }

    /// <summary>
    /// LastSuccessfulSeenUtc is preferred, with the snapshot's LastSeenUtc as the fallback. A
    /// default value means unknown and yields null. Local times are converted to UTC, and
    /// Unspecified times are assumed to already be UTC.
    /// </summary>
    private static DateTime? GetLocalMinerLastSeenUtc(AsicFleetMinerState miner)
    {
        var effectiveLastSeen = miner.LastSuccessfulSeenUtc != default
            ? miner.LastSuccessfulSeenUtc
            : miner.Snapshot.LastSeenUtc;

        return effectiveLastSeen == default
            ? null
            : effectiveLastSeen.Kind switch
            {
                DateTimeKind.Utc => effectiveLastSeen,
                DateTimeKind.Local => effectiveLastSeen.ToUniversalTime(),
                _ => DateTime.SpecifyKind(effectiveLastSeen, DateTimeKind.Utc)
            };
    }

    /// <summary>
    /// The errorCount parameter receives the recent-error count. For example, (3, 1, 0, 2, 10)
    /// gives "3 online, 1 lost, 0 with recent errors, 2 hidden old/out-of-range. Auto refresh:
    /// 10s." and with 0 hidden the hidden clause is omitted.
    /// </summary>
    private static string BuildLocalMinersFleetMeta(
        int onlineCount,
        int lostCount,
        int errorCount,
        int hiddenMinerCount,
        int refreshSeconds)
    {
        var hiddenText = hiddenMinerCount <= 0
            ? string.Empty
            : $", {hiddenMinerCount} hidden old/out-of-range";
        return $"{onlineCount} online, {lostCount} lost, {errorCount} with recent errors{hiddenText}. Auto refresh: {refreshSeconds}s.";
    }

    /// <summary>
    /// Profiles with a blank Id are skipped. For Ids that are duplicates ignoring case, the first
    /// profile's Name wins, and lookups ignore case.
    /// </summary>
    private static Dictionary<string, string> BuildCredentialProfileNames(AsicTesterSettings asicSettings)
    {
        return asicSettings.CredentialProfiles
            .Where(profile => !string.IsNullOrWhiteSpace(profile.Id))
            .GroupBy(profile => profile.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Name, StringComparer.OrdinalIgnoreCase);
    }
}
