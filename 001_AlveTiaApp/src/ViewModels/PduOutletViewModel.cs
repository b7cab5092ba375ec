/*
 * Represents one PDU outlet in the UI. The constructor copies a snapshot of the outlet's state,
 * its readings and an optional saved custom name. Toggle, TurnOn, TurnOff and Cycle send requests
 * through the device driver for this outlet's index. The local IsOn changes only after the driver
 * reports success, and StatusColor and ControlButtonText are then raised by hand because they are
 * computed from IsOn. TurnOn, TurnOff and Cycle show a message box when the driver returns false
 * or throws; Toggle shows none. Renaming through DisplayName reports back to the owner through a
 * callback.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlveTia.App.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.App.ViewModels;

public partial class PduOutletViewModel : ObservableObject
{
    private readonly Device _device;
    private readonly IDeviceDriver _driver;
    /// <summary>
    /// Invoked after a rename made through DisplayName; when null, renames are not reported to
    /// anyone.
    /// </summary>
    private readonly Action<PduOutletViewModel>? _onSaveName;

    [ObservableProperty] private int _index;
    [ObservableProperty] private string _originalName = string.Empty;
    /// <summary>
    /// Backing field shared by CustomName and DisplayName; both setters write it directly and raise
    /// DisplayName themselves.
    /// </summary>
    private string _customName = string.Empty;

    /// <summary>
    /// Setting CustomName updates the shown name but never invokes the save callback, unlike
    /// setting DisplayName.
    /// </summary>
    public string CustomName
    {
        get => _customName;
        set
        {
            if (SetProperty(ref _customName, value))
            {
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string DisplayName
    {
        // An empty custom name falls back to the device-reported OriginalName; a whitespace-only
        // name is not treated as empty and is shown as is.
        get => string.IsNullOrEmpty(CustomName) ? OriginalName : CustomName;
        set
        {
            // Writes the custom name, so setting empty text reverts the shown name to
            // OriginalName; the callback fires only when the stored value actually changed.
            if (SetProperty(ref _customName, value))
            {
                OnPropertyChanged(nameof(DisplayName));
                _onSaveName?.Invoke(this);
            }
        }
    }

    [ObservableProperty] private bool _isOn;
    /// <summary>
    /// These readings are copied once in the constructor; none of the shown commands refreshes
    /// them.
    /// </summary>
    [ObservableProperty] private double _currentAmps;
    [ObservableProperty] private double _powerWatts;
    [ObservableProperty] private double _energyKwh;
    [ObservableProperty] private double _powerFactor;

    public string StatusColor => IsOn ? "#3C9A28" : "#555555";
    public string ControlButtonText => IsOn ? "OFF" : "ON";

    /// <summary>
    /// A saved custom name from config is assigned straight to the field, so no notification or
    /// save callback runs during construction.
    /// </summary>
    public PduOutletViewModel(PduOutlet outlet, PduOutletConfig? config, Device device, IDeviceDriver driver, Action<PduOutletViewModel>? onSaveName)
    {
        _device = device;
        _driver = driver;
        _onSaveName = onSaveName;

        Index = outlet.Index;
        OriginalName = outlet.Name;
        IsOn = outlet.IsOn;
        CurrentAmps = outlet.CurrentAmps;
        PowerWatts = outlet.PowerWatts;
        EnergyKwh = outlet.EnergyKwh;
        PowerFactor = outlet.PowerFactor;
        if (config != null) _customName = config.CustomName;
    }

    [RelayCommand]
    private async Task Toggle()
    {
        // The action is chosen from the locally held IsOn, not from a fresh read of the device.
        var action = IsOn ? PduControlAction.TurnOff : PduControlAction.TurnOn;
        var success = await _driver.ControlOutletAsync(_device, Index, action);
        if (success)
        {
            // Set from the action that was sent rather than by negating IsOn, so the state matches
            // the request.
            IsOn = action == PduControlAction.TurnOn;
            OnPropertyChanged(nameof(StatusColor));
            OnPropertyChanged(nameof(ControlButtonText));
        }
    }

    [RelayCommand]
    private async Task TurnOn()
    {
        try
        {
            var success = await _driver.ControlOutletAsync(_device, Index, PduControlAction.TurnOn);
            if (success)
            {
                IsOn = true;
                OnPropertyChanged(nameof(StatusColor));
                OnPropertyChanged(nameof(ControlButtonText));
            }
            else
            {
                // The driver's runtime type name is included so the message shows which driver
                // implementation returned failure.
                var driverType = _driver.GetType().Name;
                CustomMessageBox.Show($"Failed to turn ON outlet {Index} using {driverType}.\n\nDevice IP: {_device.IpAddress}\nCheck logs for HTTP response details.",
                    "Control Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // An exception from the driver call is caught here and shown with its message, so it
            // does not leave this command.
            var driverType = _driver.GetType().Name;
            CustomMessageBox.Show($"Error turning ON outlet {Index} ({driverType}):\n{ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task TurnOff()
    {
        try
        {
            var success = await _driver.ControlOutletAsync(_device, Index, PduControlAction.TurnOff);
            if (success)
            {
                IsOn = false;
                OnPropertyChanged(nameof(StatusColor));
                OnPropertyChanged(nameof(ControlButtonText));
            }
            else
            {
                var driverType = _driver.GetType().Name;
                CustomMessageBox.Show($"Failed to turn OFF outlet {Index} using {driverType}.\n\nDevice IP: {_device.IpAddress}\nCheck logs for HTTP response details.",
                    "Control Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            var driverType = _driver.GetType().Name;
            CustomMessageBox.Show($"Error turning OFF outlet {Index} ({driverType}):\n{ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task Cycle()
    {
        try
        {
            var success = await _driver.ControlOutletAsync(_device, Index, PduControlAction.Cycle);
            if (success)
            {
                // After a successful cycle the outlet is taken to be on; the state is not read
                // back from the device.
                IsOn = true;
                OnPropertyChanged(nameof(StatusColor));
                OnPropertyChanged(nameof(ControlButtonText));
            }
            else
            {
                var driverType = _driver.GetType().Name;
                CustomMessageBox.Show($"Failed to cycle outlet {Index} using {driverType}. Check configuration.",
                    "Control Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            var driverType = _driver.GetType().Name;
            CustomMessageBox.Show($"Error cycling outlet {Index} ({driverType}): {ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
