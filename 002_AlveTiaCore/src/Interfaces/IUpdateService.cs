/*
 * Checks an update feed for a newer version, then downloads it and restarts.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IUpdateService
{
    Task<UpdateCheckResponse?> CheckForUpdatesAsync(string url, string currentVersion);
    Task DownloadAndRestartAsync(UpdateInfo info, IProgress<int>? progress = null);
}
