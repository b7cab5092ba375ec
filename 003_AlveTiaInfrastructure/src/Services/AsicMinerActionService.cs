/*
 * Runs operator commands and refreshes against ASIC miners in a saved tester fleet, and keeps the
 * stored fleet state in step with what the miners report. Each single-miner call loads the
 * settings, finds the miner by IP ignoring case, and merges that IP's selection record (zone,
 * profile, curtailment, credential profile) onto it. It then reaches the miner through the bridge
 * client or the backend router, writes the fresh snapshot back and saves the whole settings
 * object. Validation and command failures come back as failed result objects carrying an error
 * code, and bridge or router errors are also added to the recent-error list. Bulk runs reuse the
 * single-miner paths one IP at a time.
 */
using System.Globalization;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.Infrastructure.Services;

public sealed class AsicMinerActionService : IAsicMinerActionService
{
    private readonly IAsicTesterSettingsService _settingsService;
    private readonly IAsicBridgeClient _bridgeClient;
    /// <summary>
    /// Dispatches commands to the miner's backend; the two-argument constructor builds one over the
    /// same bridge client used here for snapshots.
    /// </summary>
    private readonly MinerBackendRouter _backendRouter;

    public AsicMinerActionService(IAsicTesterSettingsService settingsService, IAsicBridgeClient bridgeClient)
        : this(settingsService, bridgeClient, new MinerBackendRouter(bridgeClient))
    {
    }

    public AsicMinerActionService(
        IAsicTesterSettingsService settingsService,
        IAsicBridgeClient bridgeClient,
        MinerBackendRouter backendRouter)
    {
        _settingsService = settingsService;
        _bridgeClient = bridgeClient;
        _backendRouter = backendRouter;
    }

    public async Task<IReadOnlyList<AsicFleetMinerState>> GetFleetAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        return settings.FleetMiners
            .Select(miner => ApplySelection(settings, miner))
            .OrderBy(miner => miner.IpAddress, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<AsicMinerActionResult> RefreshMinerAsync(string ipAddress, CancellationToken cancellationToken = default)
    {
        // Trimming happens before the empty check, so whitespace-only input fails with
        // ASIC-CMD-001 and an empty target.
        ipAddress = NormalizeIp(ipAddress);
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            return Failed("refresh", ipAddress, "Miner IP address is required.", "ASIC-CMD-001");
        }

        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        // The miner may be missing, so a refresh can add an IP that is not yet in the fleet; the
        // credential is then resolved with no profile id.
        var current = FindMiner(settings, ipAddress);
        var credential = _settingsService.ResolveCredentialForMiner(settings, ipAddress, current?.CredentialProfileId);
        var snapshot = await _bridgeClient.GetSnapshotAsync(ipAddress, NormalizeTimeout(settings.TimeoutMs), credential, cancellationToken).ConfigureAwait(false);
        // Only the first reported error is used for the message and recorded. With no errors at
        // all, the fallback message and ASIC-NET-001 are returned and nothing is recorded, because
        // AddErrorAsync skips null.
        if (snapshot.Miner is null)
        {
            var error = snapshot.Errors.FirstOrDefault();
            var message = error?.Message ?? "ASIC miner did not respond.";
            await AddErrorAsync(error, cancellationToken).ConfigureAwait(false);
            return Failed("refresh", ipAddress, message, error?.Code ?? "ASIC-NET-001");
        }

        // A new miner starts with only its IP; ApplySnapshot fills in the rest and also creates
        // its selection record.
        var miner = current ?? new AsicFleetMinerState { IpAddress = ipAddress };
        ApplySnapshot(settings, miner, snapshot.Miner);
        // This runs after ApplySnapshot, which may replace the IP with the one the miner reports.
        // An existing miner is the list entry itself, so the lookup still finds it at its own
        // index.
        UpsertMiner(settings, miner);
        await _settingsService.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
        return new AsicMinerActionResult
        {
            Success = true,
            Command = "refresh",
            Target = ipAddress,
            Message = "Miner refreshed.",
            Miner = miner
        };
    }

    public async Task<AsicMinerActionResult> ExecuteCommandAsync(string ipAddress, AsicMinerActionRequest request, CancellationToken cancellationToken = default)
    {
        ipAddress = NormalizeIp(ipAddress);
        // The command is normalized before any check, so " Pause " becomes "pause", and failures
        // report the normalized form.
        var command = NormalizeCommand(request.Command);
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            return Failed(command, ipAddress, "Miner IP address is required.", "ASIC-CMD-001");
        }

        if (!MinerBackendRouter.IsKnownCommand(command))
        {
            return Failed(command, ipAddress, "ASIC command is not available in this build.", "ASIC-CMD-001");
        }

        var validationMessage = ValidateRequest(command, request);
        if (validationMessage is not null)
        {
            return Failed(command, ipAddress, validationMessage, "ASIC-CMD-001");
        }

        // Pool groups are normalized for every command but required only by set_pools_config.
        // Groups with no nonblank URL are dropped, so a request whose URLs are all blank fails
        // here.
        var poolGroups = NormalizePoolGroups(request.PoolGroups);
        if (command == "set_pools_config" && poolGroups.Count == 0)
        {
            return Failed(command, ipAddress, "Change Pools requires at least one pool URL.", "ASIC-CMD-001");
        }

        var settings = await _settingsService.LoadAsync(cancellationToken).ConfigureAwait(false);
        var miner = FindMiner(settings, ipAddress);
        // Unlike refresh, a command never adds a miner to the fleet.
        if (miner is null)
        {
            return Failed(command, ipAddress, "Miner is not in the tester fleet. Refresh or scan from Tester first.", "ASIC-NET-001");
        }

        // Merges the saved selection first, so the lost check, the backend check and the
        // credential lookup all see the stored credential profile and curtailment values.
        ApplySelection(settings, miner);
        // A lost miner is rejected before any network call is made.
        if (miner.ConnectionState == AsicMinerConnectionState.Lost)
        {
            return Failed(command, ipAddress, "ASIC command skipped because the miner is marked lost.", "ASIC-CURT-001");
        }

        var unsupported = MinerBackendRouter.GetUnsupportedCommandError(miner, command);
        if (unsupported is not null)
        {
            return Failed(command, ipAddress, unsupported.Message, unsupported.Code);
        }

        var credential = _settingsService.ResolveCredentialForMiner(settings, ipAddress, miner.CredentialProfileId);
        // Writes the normalized command back onto the caller's request object so the router
        // receives it.
        request.Command = command;
        // The router gets the normalized pool groups separately instead of reading
        // request.PoolGroups.
        var commandResult = await _backendRouter.ExecuteAsync(miner, request, NormalizeTimeout(settings.TimeoutMs), credential, poolGroups, cancellationToken).ConfigureAwait(false);
        if (!commandResult.Success)
        {
            await AddErrorAsync(commandResult.Error, cancellationToken).ConfigureAwait(false);
            // The message falls back from the error's message to the result's message to a generic
            // text.
            return Failed(command, ipAddress, commandResult.Error?.Message ?? commandResult.Message ?? "ASIC command failed.", commandResult.Error?.Code ?? "ASIC-CMD-001");
        }

        // ValidateRequest has already required a finite positive wattage for this command, so the
        // stored curtail limit for that IP takes the new value.
        if (command == "set_power_limit")
        {
            if (request.PowerLimitWatts is double watts)
            {
                miner.CurtailPowerLimitWatts = watts;
                UpsertSelection(settings, miner);
            }
        }

        // The follow-up snapshot is best effort: if the miner does not answer, the result still
        // succeeds, the previous snapshot is kept and no error is recorded.
        var snapshot = await _bridgeClient.GetSnapshotAsync(ipAddress, NormalizeTimeout(settings.TimeoutMs), credential, cancellationToken).ConfigureAwait(false);
        if (snapshot.Miner is not null)
        {
            ApplySnapshot(settings, miner, snapshot.Miner);
        }

        // Settings are saved even without a new snapshot, so a power-limit change made above is
        // kept.
        UpsertMiner(settings, miner);
        await _settingsService.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
        return new AsicMinerActionResult
        {
            Success = true,
            Command = command,
            Target = ipAddress,
            Message = string.IsNullOrWhiteSpace(commandResult.Message) ? $"{FormatCommand(command)} completed." : commandResult.Message,
            Miner = miner,
            Details = commandResult.Details
        };
    }

    public async Task<AsicMinerBulkActionResult> ExecuteBulkAsync(AsicMinerBulkActionRequest request, CancellationToken cancellationToken = default)
    {
        var command = NormalizeCommand(request.Command);
        var ips = request.IpAddresses
            .Select(NormalizeIp)
            .Where(ipAddress => !string.IsNullOrWhiteSpace(ipAddress))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var result = new AsicMinerBulkActionResult
        {
            Command = command,
            RequestedCount = ips.Count
        };

        // With no IPs, the result has no per-miner entries and only this message.
        if (ips.Count == 0)
        {
            result.Message = "Select at least one miner.";
            return result;
        }

        // "refresh" is not a router command, so it is handled separately. An unknown command fails
        // every IP without loading settings.
        if (command != "refresh" && !MinerBackendRouter.IsKnownCommand(command))
        {
            result.Results.AddRange(ips.Select(target => Failed(command, target, "ASIC command is not available in this build.", "ASIC-CMD-001")));
            result.FailureCount = result.Results.Count;
            result.Message = $"{FormatCommand(command)} failed for {result.FailureCount} miner(s).";
            return result;
        }

        // IPs are processed one after another, and each item does its own settings load and save.
        foreach (var ip in ips)
        {
            var itemResult = command == "refresh"
                ? await RefreshMinerAsync(ip, cancellationToken).ConfigureAwait(false)
                : await ExecuteCommandAsync(ip, new AsicMinerActionRequest
                {
                    Command = command,
                    PowerLimitWatts = request.PowerLimitWatts,
                    PoolGroups = request.PoolGroups,
                    PresetName = request.PresetName,
                    PresetNames = request.PresetNames ?? [],
                    RestartAfterApply = request.RestartAfterApply,
                    ThrottlePercent = request.ThrottlePercent,
                    PoolId = request.PoolId,
                    LogType = request.LogType,
                    SettingsRestoreBase64 = request.SettingsRestoreBase64
                }, cancellationToken).ConfigureAwait(false);

            result.Results.Add(itemResult);
        }

        result.SuccessCount = result.Results.Count(item => item.Success);
        result.FailureCount = result.Results.Count - result.SuccessCount;
        result.Message = result.FailureCount == 0
            ? $"{FormatCommand(command)} completed for {result.SuccessCount} miner(s)."
            : $"{FormatCommand(command)} completed for {result.SuccessCount} miner(s); {result.FailureCount} failed.";
        return result;
    }

    private Task AddErrorAsync(AsicOperationError? error, CancellationToken cancellationToken)
    {
        // Lets callers pass an error that may be null without checking it first.
        return error is null
            ? Task.CompletedTask
            : _settingsService.AddRecentErrorAsync(error, cancellationToken);
    }

    private static AsicFleetMinerState? FindMiner(AsicTesterSettings settings, string ipAddress)
    {
        // If several entries share an IP ignoring case, the first one wins.
        return settings.FleetMiners.FirstOrDefault(miner => string.Equals(miner.IpAddress, ipAddress, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies all five selection fields onto the miner in place, null values included, and returns
    /// the same object. A miner with no selection is returned unchanged.
    /// </summary>
    private static AsicFleetMinerState ApplySelection(AsicTesterSettings settings, AsicFleetMinerState miner)
    {
        var selection = settings.MinerSelections
            .FirstOrDefault(item => string.Equals(item.IpAddress, miner.IpAddress, StringComparison.OrdinalIgnoreCase));

        if (selection is null)
        {
            return miner;
        }

        miner.ZoneId = selection.ZoneId;
        miner.MiningProfileCode = selection.MiningProfileCode;
        miner.CurtailmentEnabled = selection.CurtailmentEnabled;
        miner.CurtailPowerLimitWatts = selection.CurtailPowerLimitWatts;
        miner.CredentialProfileId = selection.CredentialProfileId;
        return miner;
    }

    private static void ApplySnapshot(AsicTesterSettings settings, AsicFleetMinerState miner, AsicMinerSnapshot snapshot)
    {
        var selection = settings.MinerSelections
            .FirstOrDefault(item => string.Equals(item.IpAddress, miner.IpAddress, StringComparison.OrdinalIgnoreCase));
        // The credential profile comes from the miner, falling back to the selection. The profile
        // code comes from the selection when one exists, otherwise from what the miner reported,
        // and is normalized either way. The curtailment fields always come from the miner.
        snapshot.CredentialProfileId = miner.CredentialProfileId ?? selection?.CredentialProfileId;
        snapshot.MiningProfileCode = selection is null
            ? MiningProfileCatalog.NormalizeCode(snapshot.MiningProfileCode)
            : MiningProfileCatalog.NormalizeCode(selection.MiningProfileCode);
        snapshot.CurtailmentEnabled = miner.CurtailmentEnabled;
        snapshot.CurtailPowerLimitWatts = miner.CurtailPowerLimitWatts;

        miner.Snapshot = snapshot;
        // Keeps the old IP when the snapshot has none.
        miner.IpAddress = string.IsNullOrWhiteSpace(snapshot.IpAddress) ? miner.IpAddress : snapshot.IpAddress;
        miner.ConnectionState = AsicMinerConnectionState.Active;
        miner.MissedPollCount = 0;
        miner.LastPollAttemptUtc = DateTime.UtcNow;
        // A default timestamp from the snapshot is replaced by the current UTC time.
        miner.LastSuccessfulSeenUtc = snapshot.LastSeenUtc == default ? DateTime.UtcNow : snapshot.LastSeenUtc;
        // Set to the snapshot's first error or null, so a clean snapshot clears an earlier error.
        miner.LatestError = snapshot.Errors.FirstOrDefault();
        // Writes the merged values back under the possibly updated IP, which creates the selection
        // record for a newly added miner.
        UpsertSelection(settings, miner);
    }

    private static void UpsertMiner(AsicTesterSettings settings, AsicFleetMinerState miner)
    {
        // Replaces the entry with the same IP, ignoring case, or appends the miner.
        var index = settings.FleetMiners.FindIndex(item => string.Equals(item.IpAddress, miner.IpAddress, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            settings.FleetMiners[index] = miner;
        }
        else
        {
            settings.FleetMiners.Add(miner);
        }
    }

    /// <summary>
    /// Creates a selection from the miner's values, or overwrites the five fields of the existing
    /// one.
    /// </summary>
    private static void UpsertSelection(AsicTesterSettings settings, AsicFleetMinerState miner)
    {
        var selection = settings.MinerSelections
            .FirstOrDefault(item => string.Equals(item.IpAddress, miner.IpAddress, StringComparison.OrdinalIgnoreCase));
        if (selection is null)
        {
            settings.MinerSelections.Add(new AsicMinerSelection
            {
                IpAddress = miner.IpAddress,
                MiningProfileCode = miner.MiningProfileCode,
                ZoneId = miner.ZoneId,
                CurtailmentEnabled = miner.CurtailmentEnabled,
                CurtailPowerLimitWatts = miner.CurtailPowerLimitWatts,
                CredentialProfileId = miner.CredentialProfileId
            });
        }
        else
        {
            selection.ZoneId = miner.ZoneId;
            selection.MiningProfileCode = MiningProfileCatalog.NormalizeCode(miner.MiningProfileCode);
            selection.CurtailmentEnabled = miner.CurtailmentEnabled;
            selection.CurtailPowerLimitWatts = miner.CurtailPowerLimitWatts;
            selection.CredentialProfileId = miner.CredentialProfileId;
        }
    }

    private static AsicMinerActionResult Failed(string command, string target, string message, string errorCode)
    {
        // Miner and Details are left unset on failures.
        return new AsicMinerActionResult
        {
            Success = false,
            Command = command,
            Target = target,
            Message = message,
            ErrorCode = errorCode
        };
    }

    private static string NormalizeCommand(string? command)
    {
        // Invariant-culture lowering makes "SET_POWER_LIMIT" become "set_power_limit" whatever the
        // current locale.
        return (command ?? string.Empty).Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string NormalizeIp(string? ipAddress)
    {
        return (ipAddress ?? string.Empty).Trim();
    }

    private static int NormalizeTimeout(int timeoutMs)
    {
        // Enforces a 1000 ms floor: 500 or a negative value becomes 1000, while 5000 is kept.
        return Math.Max(timeoutMs, 1_000);
    }

    private static string FormatCommand(string command)
    {
        // Unknown names pass through unchanged; "resume" is shown as "Start".
        return command switch
        {
            "pause" => "Pause",
            "resume" => "Start",
            "stop" => "Stop",
            "restart" => "Restart",
            "set_power_limit" => "Set Power Limit",
            "set_pools_config" => "Change Pools",
            "system_reboot" => "System Reboot",
            "switch_pool" => "Switch Pool",
            "set_throttle" => "Set Throttle",
            "vnish_get_presets" => "Load VNish Presets",
            "vnish_apply_preset" => "Apply VNish Preset",
            "vnish_reset_presets" => "Reset VNish Presets",
            "vnish_reset_all_presets" => "Reset All VNish Presets",
            "vnish_settings_backup" => "VNish Settings Backup",
            "vnish_settings_restore" => "VNish Settings Restore",
            "vnish_read_log" => "Read VNish Log",
            _ => command
        };
    }

    /// <summary>
    /// Returns the message for the first rule that fails, or null. Commands not listed here need no
    /// extra fields.
    /// </summary>
    private static string? ValidateRequest(string command, AsicMinerActionRequest request)
    {
        // NaN, infinity, zero and negative wattages are all rejected.
        if (command == "set_power_limit"
            && (request.PowerLimitWatts is null || !double.IsFinite(request.PowerLimitWatts.Value) || request.PowerLimitWatts.Value <= 0))
        {
            return "Set Power Limit requires a positive watt value.";
        }

        if (command == "vnish_apply_preset" && string.IsNullOrWhiteSpace(request.PresetName))
        {
            return "Apply VNish Preset requires a preset name.";
        }

        if (command == "vnish_reset_presets" && (request.PresetNames is null || request.PresetNames.All(string.IsNullOrWhiteSpace)))
        {
            return "Reset VNish Presets requires at least one preset name.";
        }

        // The range is inclusive, so 20 and 100 are accepted.
        if (command == "set_throttle" && (request.ThrottlePercent is null || request.ThrottlePercent < 20 || request.ThrottlePercent > 100))
        {
            return "Set Throttle requires a percent from 20 to 100.";
        }

        // The pattern applies to PoolId alone, rejecting null and negatives, so pool 0 is valid.
        if (command == "switch_pool" && request.PoolId is null or < 0)
        {
            return "Switch Pool requires a pool id of zero or greater.";
        }

        if (command == "vnish_settings_restore" && string.IsNullOrWhiteSpace(request.SettingsRestoreBase64))
        {
            return "VNish Settings Restore requires a backup file payload.";
        }

        return null;
    }

    /// <summary>
    /// URLs and usernames are trimmed while passwords are kept as given. Pools with blank URLs are
    /// dropped, a blank group name becomes "Default", and a quota below 1, such as 0, becomes 1.
    /// </summary>
    private static List<AsicMinerPoolGroupConfig> NormalizePoolGroups(IEnumerable<AsicMinerPoolGroupConfig>? groups)
    {
        if (groups is null)
        {
            return [];
        }

        var normalized = new List<AsicMinerPoolGroupConfig>();
        foreach (var group in groups)
        {
            var pools = group.Pools
                .Where(pool => !string.IsNullOrWhiteSpace(pool.Url))
                .Select(pool => new AsicMinerPoolConfig
                {
                    Url = pool.Url.Trim(),
                    Username = pool.Username.Trim(),
                    Password = pool.Password
                })
                .ToList();

            // A group left with no pools is skipped rather than kept empty.
            if (pools.Count == 0)
            {
                continue;
            }

            normalized.Add(new AsicMinerPoolGroupConfig
            {
                Name = string.IsNullOrWhiteSpace(group.Name) ? "Default" : group.Name.Trim(),
                Quota = Math.Max(group.Quota, 1),
                Pools = pools
            });
        }

        return normalized;
    }
}
