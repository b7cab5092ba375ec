namespace AlveTia.Core.Models;

/// <summary>
/// None means no download exists for this platform.
/// </summary>
public enum UpdateDownloadKind
{
    None,
    Portable,
    Installer,
    Msi
}

/// <summary>The answer of an update feed to the running version.</summary>
public class UpdateCheckResponse
{
    public bool IsUpdateAvailable { get; set; }
    public string LatestVersion { get; set; } = string.Empty;
    /// <summary>Null when no newer download exists for this platform.</summary>
    public UpdateInfo? Update { get; set; }
    public string? Message { get; set; }
}

/// <summary>A downloadable release.</summary>
public class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public UpdateDownloadKind DownloadKind { get; set; }
    public string ReleaseNotes { get; set; } = string.Empty;
}
