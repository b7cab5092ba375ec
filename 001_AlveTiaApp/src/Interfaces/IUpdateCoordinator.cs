/*
 * Update-check contract with a check at startup and a manual check against a given feed URL, each
 * optionally owned by a window.
 */
using System.Windows;
using AlveTia.Core.Models;

namespace AlveTia.App.Interfaces;

public interface IUpdateCoordinator
{
    Task CheckForUpdatesOnStartupAsync(Window? owner = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the startup check, this one returns its response to the caller.
    /// </summary>
    Task<UpdateCheckResponse> CheckForUpdatesManuallyAsync(
        string feedUrl,
        Window? owner = null,
        CancellationToken cancellationToken = default);
}
