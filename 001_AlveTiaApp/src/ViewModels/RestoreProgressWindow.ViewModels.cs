/*
 * Holds the restore state of one device outlet for a progress window and turns it into a display
 * name, status text, an icon and a hex color. The generated change hooks on DeviceName,
 * OutletIndex, Status and CompletedAt each call UpdateDisplay, so the computed properties follow
 * those four fields. ErrorMessage has no hook, so it is read only when UpdateDisplay next runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlveTia.Core.Models;
using System;

namespace AlveTia.App.ViewModels;
public partial class RestoreProgressItem : ObservableObject
{
    [ObservableProperty]
    private string _deviceName = string.Empty;

    [ObservableProperty]
    private int _outletIndex;

    [ObservableProperty]
    private RestoreStatus _status = RestoreStatus.Pending;

    [ObservableProperty]
    private DateTime? _startedAt;

    [ObservableProperty]
    private DateTime? _completedAt;

    [ObservableProperty]
    private string? _errorMessage;

    // Computed properties
    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _statusIcon = "⏸";

    [ObservableProperty]
    private string _statusColor = "#888888";

    partial void OnDeviceNameChanged(string value) => UpdateDisplay();

    partial void OnOutletIndexChanged(int value) => UpdateDisplay();

    partial void OnStatusChanged(RestoreStatus value) => UpdateDisplay();

    partial void OnCompletedAtChanged(DateTime? value) => UpdateDisplay();

    public void UpdateDisplay()
    {
        // Outlet 0 of a name starting with "ASIC " keeps the bare name; otherwise the outlet is
        // appended, so "PDU A" with outlet 2 gives "PDU A - Outlet 2".
        DisplayName = OutletIndex == 0 && DeviceName.StartsWith("ASIC ", StringComparison.OrdinalIgnoreCase)
            ? DeviceName
            : $"{DeviceName} - Outlet {OutletIndex}";

        (StatusIcon, StatusColor, StatusText) = Status switch
        {
            RestoreStatus.Pending => ("⏸", "#888888", "Pending"),
            RestoreStatus.Restoring => ("⏳", "#0078D4", "Restoring..."),
            RestoreStatus.Completed => ("✅", "#3C9A28", $"Completed {GetTimeAgo()}"),
            RestoreStatus.Skipped => ("⏭", "#FFC107", "Skipped"),
            RestoreStatus.Failed => ("❌", "#E81123", $"Failed: {ErrorMessage}"),
            _ => ("?", "#888888", "Unknown")
        };
    }

    private string GetTimeAgo()
    {
        // With no completion time, the Completed text gets an empty suffix.
        if (!CompletedAt.HasValue) return "";
        // This is measured against the local clock when UpdateDisplay runs, so the text does not
        // advance on its own; the casts truncate, so 90 seconds gives "1m ago".
        var elapsed = DateTime.Now - CompletedAt.Value;
        if (elapsed.TotalSeconds < 60) return $"{(int)elapsed.TotalSeconds}s ago";
        if (elapsed.TotalMinutes < 60) return $"{(int)elapsed.TotalMinutes}m ago";
        return $"{(int)elapsed.TotalHours}h ago";
    }
}
