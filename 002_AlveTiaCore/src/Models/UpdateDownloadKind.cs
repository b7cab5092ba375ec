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
