using CommunityToolkit.Mvvm.ComponentModel;
using AlveTia.Core.Models;

namespace AlveTia.App.ViewModels;

/// <summary>
/// Lightweight observable row for the device table.
/// Only the affected properties fire PropertyChanged when a value changes.
/// </summary>
public partial class DeviceRowViewModel : ObservableObject
{
    /// <summary>
    /// Each field becomes a generated public property whose setter raises PropertyChanged only when
    /// the value actually changes.
    /// </summary>
    [ObservableProperty] private int _id;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _ipAddress = string.Empty;
    [ObservableProperty] private string _zoneName = string.Empty;
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private DeviceType _deviceType;

    public bool IsGigaAir => DeviceType == DeviceType.GigaAir;
    /// <summary>
    /// Covers GigaAir and GigaPlug, so every row where IsGigaAir is true also qualifies here.
    /// </summary>
    public bool IsGigaTelemetryDevice => DeviceType == DeviceType.GigaAir || DeviceType == DeviceType.GigaPlug;
}
