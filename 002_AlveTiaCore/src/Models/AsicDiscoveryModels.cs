namespace AlveTia.Core.Models;

/// <summary>
/// Error codes are stable strings shown to users and logs; changing one breaks matching on them.
/// </summary>
public static class AsicErrorCodes
{
    /// <summary>
    /// Raised when an address range to scan cannot be parsed or is empty.
    /// </summary>
    public const string InvalidRange = "ASIC-SCAN-001";
    public const string ScanFailed = "ASIC-SCAN-002";
    public const string NetworkUnavailable = "ASIC-NET-001";
    public const string AuthenticationFailed = "ASIC-AUTH-001";
    public const string DataReadFailed = "ASIC-DATA-001";
    public const string CommandRejected = "ASIC-CMD-001";
    /// <summary>
    /// Bridge errors are kept apart from network errors so the user can tell which link failed.
    /// </summary>
    public const string BridgeUnavailable = "ASIC-BRIDGE-001";
    public const string CurtailmentFailed = "ASIC-CURT-001";
    public const string Unknown = "ASIC-UNKNOWN-001";
}

/// <summary>
/// Family names are compared as text; ePIC keeps its mixed case, so comparisons must use the exact
/// value.
/// </summary>
public static class AsicMinerFirmwareFamilies
{
    public const string Unknown = "Unknown";
    public const string Antminer = "Antminer";
    public const string Auradine = "Auradine";
    public const string AvalonMiner = "AvalonMiner";
    public const string Braiins = "Braiins";
    public const string Bitaxe = "Bitaxe";
    public const string EPic = "ePIC";
    public const string FutureBit = "FutureBit";
    public const string LuxMiner = "LuxMiner";
    public const string Marathon = "Marathon";
    public const string NerdAxe = "NerdAxe";
    public const string Proto = "Proto";
    public const string SealMiner = "SealMiner";
    public const string VNish = "VNish";
    public const string VolcMiner = "VolcMiner";
    public const string WhatsMiner = "WhatsMiner";
}

/// <summary>
/// Command names are sent as wire strings; they must stay in snake case and unchanged.
/// </summary>
public static class AsicMinerCommandNames
{
    public const string Refresh = "refresh";
    public const string Pause = "pause";
    public const string Resume = "resume";
    public const string Stop = "stop";
    public const string SetPowerLimit = "set_power_limit";
    public const string Restart = "restart";
    public const string SetPoolsConfig = "set_pools_config";
    public const string SystemReboot = "system_reboot";
    public const string SwitchPool = "switch_pool";
    public const string SetThrottle = "set_throttle";
    /// <summary>
    /// The Vnish commands only apply to miners of the VNish family.
    /// </summary>
    public const string VnishGetPresets = "vnish_get_presets";
    public const string VnishApplyPreset = "vnish_apply_preset";
    public const string VnishResetPresets = "vnish_reset_presets";
    public const string VnishResetAllPresets = "vnish_reset_all_presets";
    public const string VnishSettingsBackup = "vnish_settings_backup";
    public const string VnishSettingsRestore = "vnish_settings_restore";
    public const string VnishReadLog = "vnish_read_log";
}

/// <summary>An inclusive IPv4 range that the miner scan probes.</summary>
public class AsicScanRange
{
    public string Label { get; set; } = string.Empty;
    public string StartIp { get; set; } = string.Empty;
    public string EndIp { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}

/// <summary>Login used for a miner's web or API interface.</summary>
public class AsicCredential
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>A named credential that miners are assigned by id.</summary>
public class AsicCredentialProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>A failure of a miner operation, with what to try next.</summary>
public class AsicOperationError
{
    public string Code { get; set; } = AsicErrorCodes.Unknown;
    public string Message { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string RetryGuidance { get; set; } = string.Empty;
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>What one poll of a miner read, with the operator's choices copied on.</summary>
public class AsicMinerSnapshot
{
    public string IpAddress { get; set; } = string.Empty;
    public DateTime LastSeenUtc { get; set; }
    public string FirmwareFamily { get; set; } = AsicMinerFirmwareFamilies.Unknown;
    public bool IsMining { get; set; }
    public string MiningState { get; set; } = string.Empty;
    public double? HashrateThs { get; set; }
    public double? Wattage { get; set; }
    public TimeSpan? Uptime { get; set; }
    public string MiningProfileCode { get; set; } = "BTC";
    public string? CredentialProfileId { get; set; }
    public bool CurtailmentEnabled { get; set; }
    public double CurtailPowerLimitWatts { get; set; }
    public List<AsicOperationError> Errors { get; set; } = [];
}

/// <summary>A snapshot read from one miner; Miner is null when it did not answer.</summary>
public class AsicSnapshotResult
{
    public AsicMinerSnapshot? Miner { get; set; }
    public List<AsicOperationError> Errors { get; set; } = [];
}

/// <summary>The miners found by a scan and the errors met on the way.</summary>
public class AsicScanResult
{
    public List<AsicMinerSnapshot> Miners { get; set; } = [];
    public List<AsicOperationError> Errors { get; set; } = [];
    public int ProbedHosts { get; set; }
}

/// <summary>How far a scan has got.</summary>
public class AsicScanProgress
{
    public int ProbedHosts { get; set; }
    public int TotalHosts { get; set; }
    public int FoundMiners { get; set; }
    public string CurrentIp { get; set; } = string.Empty;
}

/// <summary>The answer of a miner to one command.</summary>
public class AsicCommandResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public AsicOperationError? Error { get; set; }
    /// <summary>Command output such as presets, a log or a settings backup.</summary>
    public string? Details { get; set; }
}

/// <summary>A pool in a group given to a miner.</summary>
public class AsicMinerPoolConfig
{
    public string Url { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string? Password { get; set; }
}

/// <summary>A group of pools with its share of the miner's time.</summary>
public class AsicMinerPoolGroupConfig
{
    public string Name { get; set; } = string.Empty;
    public int Quota { get; set; } = 1;
    public List<AsicMinerPoolConfig> Pools { get; set; } = [];
}

/// <summary>A command for one miner, with the values the command takes.</summary>
public class AsicMinerActionRequest
{
    public string Command { get; set; } = string.Empty;
    public double? PowerLimitWatts { get; set; }
    public IEnumerable<AsicMinerPoolGroupConfig>? PoolGroups { get; set; }
    public string? PresetName { get; set; }
    public List<string>? PresetNames { get; set; }
    public bool RestartAfterApply { get; set; }
    public int? ThrottlePercent { get; set; }
    public int? PoolId { get; set; }
    public string? LogType { get; set; }
    public string? SettingsRestoreBase64 { get; set; }
}

/// <summary>The outcome of a command on one miner.</summary>
public class AsicMinerActionResult
{
    public bool Success { get; set; }
    public string Command { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? ErrorCode { get; set; }
    public string? Details { get; set; }
    public AsicFleetMinerState? Miner { get; set; }
}

/// <summary>One command, with its values, for several miners.</summary>
public class AsicMinerBulkActionRequest : AsicMinerActionRequest
{
    public List<string> IpAddresses { get; set; } = [];
}

public class AsicMinerBulkActionResult
{
    public string Command { get; set; } = string.Empty;
    public int RequestedCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<AsicMinerActionResult> Results { get; set; } = [];
}

/// <summary>The operator's stored choices for one miner, kept apart from what polls report.</summary>
public class AsicMinerSelection
{
    public string IpAddress { get; set; } = string.Empty;
    public int? ZoneId { get; set; }
    public string MiningProfileCode { get; set; } = "BTC";
    public bool CurtailmentEnabled { get; set; }
    public double CurtailPowerLimitWatts { get; set; }
    public string? CredentialProfileId { get; set; }
}

/// <summary>
/// A miner of the fleet: its last snapshot, connection state, what its firmware supports, and the
/// operator's choices.
/// </summary>
public class AsicFleetMinerState
{
    public string IpAddress { get; set; } = string.Empty;
    public string FirmwareFamily { get; set; } = AsicMinerFirmwareFamilies.Unknown;
    public AsicMinerConnectionState ConnectionState { get; set; }
    public bool IsMining { get; set; }
    public string MiningState { get; set; } = string.Empty;
    public double? HashrateThs { get; set; }
    public double? Wattage { get; set; }
    public TimeSpan? Uptime { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public DateTime LastSuccessfulSeenUtc { get; set; }
    public DateTime LastPollAttemptUtc { get; set; }
    public int MissedPollCount { get; set; }
    public AsicOperationError? LatestError { get; set; }
    public string? LatestErrorCode { get; set; }
    public AsicMinerSnapshot Snapshot { get; set; } = new();
    public string? CredentialProfileId { get; set; }
    public string MiningProfileCode { get; set; } = "BTC";
    public int? ZoneId { get; set; }
    public bool CurtailmentEnabled { get; set; }
    public double CurtailPowerLimitWatts { get; set; }
    /// <summary>Why commands are refused, shown in place of the generic message.</summary>
    public string? UnsupportedReason { get; set; }
    public bool SupportsPause { get; set; }
    public bool SupportsResume { get; set; }
    public bool SupportsStop { get; set; }
    public bool SupportsSetPowerLimit { get; set; }
    public bool SupportsRestart { get; set; }
    public bool SupportsPoolConfiguration { get; set; }
    public bool SupportsSystemReboot { get; set; }
    public bool SupportsSwitchPool { get; set; }
    public bool SupportsThrottle { get; set; }
    public bool SupportsAutotunePresets { get; set; }
    public bool SupportsAutotuneReset { get; set; }
    public bool SupportsSettingsBackup { get; set; }
    public bool SupportsSettingsRestore { get; set; }
    public bool SupportsLogs { get; set; }
}

/// <summary>The miner tester's saved state: fleet, selections, credentials, ranges and timing.</summary>
public class AsicTesterSettings
{
    public List<AsicFleetMinerState> FleetMiners { get; set; } = [];
    public List<AsicMinerSelection> MinerSelections { get; set; } = [];
    public List<AsicCredentialProfile> CredentialProfiles { get; set; } = [];
    public string? DefaultCredentialProfileId { get; set; }
    public List<AsicScanRange> ScanRanges { get; set; } = [];
    public List<AsicOperationError> RecentErrors { get; set; } = [];
    public int TimeoutMs { get; set; } = 3000;
    public int PollingIntervalSeconds { get; set; } = 30;
}
