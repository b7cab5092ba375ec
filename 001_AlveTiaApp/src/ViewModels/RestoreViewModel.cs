/*
 * Drives the cloud restore screen. Construction starts loading the site list, choosing a site
 * loads its backups and selects the first, and changing the backup or restore mode discards any
 * preview. The preview command asks the service whether the chosen backup supports the chosen
 * mode. The restore command refuses to run until that preview is current, then asks for
 * confirmation, restores, relaunches the executable and shuts down. Every async operation shares
 * IsLoading and StatusMessage, so the last one to finish sets the visible state.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlveTia.App.Views;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Services;
using AlveTia.App.Interfaces;
using System.Threading.Tasks;
using System.Windows;

namespace AlveTia.App.ViewModels;

/// <summary>
/// Pairs a restore mode with its labels; Summary joins them, so the second option reads "Settings
/// Only - Restores configuration without historical samples/events."
/// </summary>
public sealed record RestoreModeOption(
    CloudRestoreMode Mode,
    string DisplayName,
    string Description)
{
    public string Summary => $"{DisplayName} - {Description}";
}

public partial class RestoreViewModel : ObservableObject
{
    private readonly RestoreService _restoreService;
    private readonly INotificationService _notificationService;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = "Select a site to restore.";

    [ObservableProperty]
    private ObservableCollection<string> _availableSites = [];

    [ObservableProperty]
    private string? _selectedSite;

    [ObservableProperty]
    private ObservableCollection<BackupInfo> _availableBackups = [];

    [ObservableProperty]
    private BackupInfo? _selectedBackup;

    /// <summary>
    /// Order matters: the constructor selects the first entry as the default, and it matches the
    /// SettingsAndRecentMetrics fallback used when no mode is selected.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<RestoreModeOption> _restoreModes =
    [
        new(
            CloudRestoreMode.SettingsAndRecentMetrics,
            "Settings + Recent Data",
            "Restores configuration and recent supplemental samples/events."),
        new(
            CloudRestoreMode.SettingsOnly,
            "Settings Only",
            "Restores configuration without historical samples/events."),
        new(
            CloudRestoreMode.SettingsAndAllRecordedHistory,
            "Settings + All History",
            "Restores configuration and merges all historical records from the backup snapshot."),
        new(
            CloudRestoreMode.FullDatabase,
            "Full Database",
            "Replaces the local database on restart.")
    ];

    [ObservableProperty]
    private RestoreModeOption? _selectedRestoreMode;

    [ObservableProperty]
    private RestorePreview? _preview;

    /// <summary>
    /// Gate for RestoreAsync: true only after a preview that succeeded and supports the requested
    /// mode, and reset to false whenever the backup or mode changes.
    /// </summary>
    [ObservableProperty]
    private bool _isPreviewCurrent;

    public RestoreViewModel(RestoreService restoreService, INotificationService notificationService)
    {
        _restoreService = restoreService;
        _notificationService = notificationService;
        // Set before any preview exists, so the change handler it triggers only clears values that
        // are already empty.
        SelectedRestoreMode = RestoreModes[0];
        // Not awaited, so the constructor returns while sites load; LoadSitesAsync catches its own
        // exceptions and reports them through StatusMessage.
        LoadSitesAsync();
    }

    private async Task LoadSitesAsync()
    {
        IsLoading = true;
        StatusMessage = "Loading available sites...";
        try
        {
            var sites = await _restoreService.GetAvailableSitesAsync();
            AvailableSites = new ObservableCollection<string>(sites);

            if (AvailableSites.Count == 0)
            {
                StatusMessage = "No sites found in backup storage.";
            }
            else
            {
                StatusMessage = "Please select a site.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error loading sites: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so reselecting the
    /// same site does not reload backups.
    /// </summary>
    partial void OnSelectedSiteChanged(string? value)
    {
        // Trigger backup load fire-and-forget style (handled inside method with exception catch)
        LoadBackupsAsync(value);
    }

    partial void OnSelectedBackupChanged(BackupInfo? value)
    {
        // A preview describes one backup and mode pair; clearing it here keeps a preview of the
        // old selection from unlocking a restore of the new one.
        Preview = null;
        IsPreviewCurrent = false;
    }

    /// <summary>
    /// Same reset as for a backup change, since support for a restore depends on the mode as well.
    /// </summary>
    partial void OnSelectedRestoreModeChanged(RestoreModeOption? value)
    {
        Preview = null;
        IsPreviewCurrent = false;
    }

    private async Task LoadBackupsAsync(string? siteSlug)
    {
        // An empty or null site clears the existing list in place instead of calling the service.
        if (string.IsNullOrEmpty(siteSlug))
        {
            AvailableBackups.Clear();
            return;
        }

        IsLoading = true;
        StatusMessage = $"Loading backups for {siteSlug}...";
        try
        {
            var backups = await _restoreService.GetBackupsForSiteAsync(siteSlug);
            // The collection is replaced rather than refilled, so views bound to AvailableBackups
            // get a property change notification.
            AvailableBackups = new ObservableCollection<BackupInfo>(backups);
            
            if (AvailableBackups.Count > 0)
            {
                // Assigning the first backup fires OnSelectedBackupChanged, which clears any
                // preview left over from the previous site.
                SelectedBackup = AvailableBackups[0];
            }
            
            StatusMessage = $"Found {backups.Count} backups.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error loading backups: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task PreviewRestoreAsync()
    {
        if (SelectedBackup is null)
        {
            StatusMessage = "Select a backup to preview.";
            return;
        }

        IsLoading = true;
        StatusMessage = "Previewing restore impact...";
        try
        {
            // Falls back to the same mode as the default option when nothing is selected.
            var restoreMode = SelectedRestoreMode?.Mode ?? CloudRestoreMode.SettingsAndRecentMetrics;
            Preview = await _restoreService.PreviewBackupAsync(SelectedBackup.RemotePath, restoreMode);
            // The preview is kept even when the mode is unsupported so its details stay visible,
            // but IsPreviewCurrent stays false and restore remains blocked.
            IsPreviewCurrent = Preview.SupportsRequestedRestore;
            StatusMessage = $"Preview ready for {SelectedBackup.DisplayName}.";

            if (!Preview.SupportsRequestedRestore)
            {
                StatusMessage = $"Preview ready, but {Preview.RestoreModeDisplayName} is not supported by this backup.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Preview failed: {ex.Message}";
            // A failed preview must not leave an earlier preview able to unlock restore.
            Preview = null;
            IsPreviewCurrent = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RestoreAsync()
    {
        if (SelectedBackup is null) return;
        // Requires a preview for exactly the current backup and mode, because the change handlers
        // reset this flag.
        if (!IsPreviewCurrent)
        {
            StatusMessage = "Run Preview Restore before applying this backup.";
            return;
        }

        var restoreMode = SelectedRestoreMode?.Mode ?? CloudRestoreMode.SettingsAndRecentMetrics;

        var confirm = new MessageDialog(
            GetRestoreConfirmationMessage(restoreMode),
            "Confirm Restore",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Continues only when the dialog returns true and its Result is Yes; closing the window or
        // choosing No returns without changing the status.
        if (confirm.ShowDialog() != true || confirm.Result != MessageBoxResult.Yes) return;

        IsLoading = true;
        StatusMessage = "Restoring... Please wait.";
        try
        {
            await _restoreService.RestoreBackupAsync(SelectedBackup.RemotePath, restoreMode);

            // Restart the application
            var success = new MessageDialog(
                "Restore complete. The application will now restart.",
                "Success",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            success.ShowDialog();

            // MainModule can be null; in that case the application still shuts down, but it does
            // not relaunch.
            var processPath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(processPath))
            {
                System.Diagnostics.Process.Start(processPath);
            }
            // Runs after Process.Start, so a new instance is launched while this one exits.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // On failure the application stays open, with both the status line and an error dialog
            // showing the exception message.
            StatusMessage = "Restore failed.";
            var error = new MessageDialog(
                $"Restore failed: {ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            error.ShowDialog();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The default arm covers SettingsAndRecentMetrics and any other mode value not listed.
    /// </summary>
    private static string GetRestoreConfirmationMessage(CloudRestoreMode restoreMode)
    {
        return restoreMode switch
        {
            CloudRestoreMode.FullDatabase =>
                "WARNING: You are about to replace the entire local database with the selected backup. " +
                "This cannot be undone.\n\nThe application will restart immediately after restore.",
            CloudRestoreMode.SettingsOnly =>
                "You are about to restore settings and configuration metadata from the selected backup. " +
                "Historical samples and events will not be restored.\n\nThe application will restart immediately after restore.",
            CloudRestoreMode.SettingsAndAllRecordedHistory =>
                "You are about to restore settings and merge all historical records from the selected backup snapshot. " +
                "Current settings will be overwritten.\n\nThe application will restart immediately after restore.",
            _ =>
                "You are about to restore settings and recent supplemental data from the selected backup. " +
                "Current settings will be overwritten.\n\nThe application will restart immediately after restore.",
        };
    }
}
