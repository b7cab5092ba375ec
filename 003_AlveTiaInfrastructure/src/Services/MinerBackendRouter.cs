/*
 * Routes miner action commands to one of two backends that call the ASIC bridge client, and offers
 * static checks for whether a command name is known and whether a given miner supports it.
 * ExecuteAsync does not check support itself, so callers can use IsKnownCommand and
 * GetUnsupportedCommandError first. Backends are asked in list order, and the generic bridge
 * backend takes any command that no backend claims. The command name sets are static,
 * case-insensitive and shared by the router and both nested backends.
 */
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.Infrastructure.Services;

public sealed class MinerBackendRouter
{
    private readonly IReadOnlyList<IMinerCommandBackend> _backends;

    public MinerBackendRouter(IAsicBridgeClient bridgeClient)
    {
        // Order matters: the VNish backend is asked first, so "restart" on VNish firmware goes to
        // it even though the generic backend also claims "restart".
        _backends =
        [
            new VnishMinerBackend(bridgeClient),
            new AsicRsMinerBackend(bridgeClient)
        ];
    }

    /// <summary>
    /// Matching ignores case, so "Stop" or "REFRESH" counts as known.
    /// </summary>
    public static bool IsKnownCommand(string command)
        => string.Equals(command, "refresh", StringComparison.OrdinalIgnoreCase)
            || s_genericCommands.Contains(command)
            || s_vnishCommands.Contains(command);

    /// <summary>
    /// Returns null when the miner's capability flag allows the command. Otherwise it returns an
    /// error whose message comes from GetUnsupportedMessage.
    /// </summary>
    public static AsicOperationError? GetUnsupportedCommandError(AsicFleetMinerState miner, string command)
    {
        if (IsSupported(miner, command))
        {
            return null;
        }

        return new AsicOperationError
        {
            Code = "ASIC-CMD-001",
            Message = GetUnsupportedMessage(miner, command),
            Operation = command,
            Target = miner.IpAddress,
            RetryGuidance = "Use a supported command for this miner firmware.",
            TimestampUtc = DateTime.UtcNow
        };
    }

    public Task<AsicCommandResult> ExecuteAsync(
        AsicFleetMinerState miner,
        AsicMinerActionRequest request,
        int timeoutMs,
        AsicCredential? credential,
        IReadOnlyList<AsicMinerPoolGroupConfig>? poolGroups,
        CancellationToken cancellationToken)
    {
        // If no backend claims the command, the generic one is used; Single finds it because the
        // list holds exactly one. For example, "refresh" is in neither command set, so it falls
        // through and is sent to ExecuteCommandAsync as-is.
        var backend = _backends.FirstOrDefault(candidate => candidate.CanHandle(miner, request.Command))
            ?? _backends.OfType<AsicRsMinerBackend>().Single();

        return backend.ExecuteAsync(miner, request, timeoutMs, credential, poolGroups, cancellationToken);
    }

    /// <summary>
    /// The switch is case-sensitive and maps each command to the miner's capability flag. "refresh"
    /// is always allowed, and any other name, including a known name in different case, gives
    /// false.
    /// </summary>
    private static bool IsSupported(AsicFleetMinerState miner, string command)
        => command switch
        {
            "refresh" => true,
            "pause" => miner.SupportsPause,
            "resume" => miner.SupportsResume,
            "stop" => miner.SupportsStop,
            "set_power_limit" => miner.SupportsSetPowerLimit,
            "restart" => miner.SupportsRestart,
            "set_pools_config" => miner.SupportsPoolConfiguration,
            "system_reboot" => miner.SupportsSystemReboot,
            "switch_pool" => miner.SupportsSwitchPool,
            "set_throttle" => miner.SupportsThrottle,
            "vnish_get_presets" => miner.SupportsAutotunePresets,
            "vnish_apply_preset" => miner.SupportsAutotunePresets,
            "vnish_reset_presets" => miner.SupportsAutotuneReset,
            "vnish_reset_all_presets" => miner.SupportsAutotuneReset,
            "vnish_settings_backup" => miner.SupportsSettingsBackup,
            "vnish_settings_restore" => miner.SupportsSettingsRestore,
            "vnish_read_log" => miner.SupportsLogs,
            _ => false
        };

    /// <summary>
    /// A non-blank reason set on the miner wins. Otherwise the message depends on whether the
    /// command is in the VNish set.
    /// </summary>
    private static string GetUnsupportedMessage(AsicFleetMinerState miner, string command)
    {
        if (!string.IsNullOrWhiteSpace(miner.UnsupportedReason))
        {
            return miner.UnsupportedReason!;
        }

        return s_vnishCommands.Contains(command)
            ? "VNish command is not supported by this firmware/build."
            : "ASIC miner does not support the requested command.";
    }

    /// <summary>
    /// Each backend says whether it claims a command for a miner and, if chosen, runs it through
    /// the bridge client.
    /// </summary>
    private interface IMinerCommandBackend
    {
        bool CanHandle(AsicFleetMinerState miner, string command);
        Task<AsicCommandResult> ExecuteAsync(
            AsicFleetMinerState miner,
            AsicMinerActionRequest request,
            int timeoutMs,
            AsicCredential? credential,
            IReadOnlyList<AsicMinerPoolGroupConfig>? poolGroups,
            CancellationToken cancellationToken);
    }

    private sealed class AsicRsMinerBackend(IAsicBridgeClient bridgeClient) : IMinerCommandBackend
    {
        public bool CanHandle(AsicFleetMinerState miner, string command)
            => string.Equals(command, "set_pools_config", StringComparison.OrdinalIgnoreCase)
                || s_genericCommands.Contains(command);

        public Task<AsicCommandResult> ExecuteAsync(
            AsicFleetMinerState miner,
            AsicMinerActionRequest request,
            int timeoutMs,
            AsicCredential? credential,
            IReadOnlyList<AsicMinerPoolGroupConfig>? poolGroups,
            CancellationToken cancellationToken)
        {
            var command = request.Command;
            // Pool configuration uses its own bridge call, which takes the pool groups instead of
            // the request.
            if (string.Equals(command, "set_pools_config", StringComparison.OrdinalIgnoreCase))
            {
                return bridgeClient.SetPoolsConfigAsync(miner.IpAddress, timeoutMs, poolGroups, credential, cancellationToken);
            }

            return bridgeClient.ExecuteCommandAsync(
                miner.IpAddress,
                command,
                timeoutMs,
                credential,
                string.Equals(command, "set_power_limit", StringComparison.OrdinalIgnoreCase) ? request.PowerLimitWatts : null,
                cancellationToken);
        }
    }

    private sealed class VnishMinerBackend(IAsicBridgeClient bridgeClient) : IMinerCommandBackend
    {
        /// <summary>
        /// Claims every VNish-set command whatever the firmware, plus "restart" only when the
        /// firmware family is VNish, so "restart" on other firmware falls to the generic backend.
        /// </summary>
        public bool CanHandle(AsicFleetMinerState miner, string command)
            => s_vnishCommands.Contains(command)
                || (string.Equals(miner.FirmwareFamily, "VNish", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(command, "restart", StringComparison.OrdinalIgnoreCase));

        public Task<AsicCommandResult> ExecuteAsync(
            AsicFleetMinerState miner,
            AsicMinerActionRequest request,
            int timeoutMs,
            AsicCredential? credential,
            IReadOnlyList<AsicMinerPoolGroupConfig>? poolGroups,
            CancellationToken cancellationToken)
            => bridgeClient.ExecuteVnishCommandAsync(miner.IpAddress, request, timeoutMs, credential, cancellationToken);
    }

    /// <summary>
    /// Commands the generic backend claims for any miner; "restart" here is taken by the VNish
    /// backend first when the firmware is VNish.
    /// </summary>
    private static readonly HashSet<string> s_genericCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "pause",
        "resume",
        "restart",
        "set_power_limit",
        "set_pools_config"
    };

    /// <summary>
    /// Commands that only the VNish backend claims; GetUnsupportedMessage also uses this set to
    /// choose the VNish-specific message.
    /// </summary>
    private static readonly HashSet<string> s_vnishCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "stop",
        "system_reboot",
        "switch_pool",
        "set_throttle",
        "vnish_get_presets",
        "vnish_apply_preset",
        "vnish_reset_presets",
        "vnish_reset_all_presets",
        "vnish_settings_backup",
        "vnish_settings_restore",
        "vnish_read_log"
    };
}
