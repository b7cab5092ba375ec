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
