/*
 * Property-change hooks that the toolkit's generated setters invoke, plus a messenger callback and
 * a timer handler. Each hook notifies the computed display properties that depend on the changed
 * input, then recalculates the capacity plan or reloads data.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using AlveTia.App.Messages;

namespace AlveTia.App.ViewModels;

public partial class ZoneDetailViewModel : ObservableObject
{
    partial void OnSelectedTimeRangeChanged(TimeRange value)
    {
        // Both titles are rebuilt from the same label before the history reloads and the axis
        // setup run.
        PowerChartTitle = "Power History (" + GetTimeRangeText(value) + ")";
        TemperatureChartTitle = "Temperature History (" + GetTimeRangeText(value) + ")";
        LoadPowerHistoryAsync();
        LoadTemperatureHistoryAsync();
        ConfigureChartAxes();
    }

    partial void OnShowWeatherOverlayChanged(bool value)
    {
        UpdateWeatherOverlayVisibility();
        OnPropertyChanged(nameof(WeatherOverlayToggleText));
    }

    partial void OnLoadAmpsChanged(double value)
    {
        // Load amps only feeds the headroom text, unlike breaker amps below, which also feeds the
        // capacity texts.
        OnPropertyChanged(nameof(HeadroomDisplay));
        RecalculateCapacityPlan();
    }

    partial void OnBreakerAmpsChanged(double value)
    {
        OnPropertyChanged(nameof(HeadroomDisplay));
        OnPropertyChanged(nameof(ConfiguredMaxCapacityDisplay));
        OnPropertyChanged(nameof(SafeContinuousCapacityDisplay));
        OnPropertyChanged(nameof(CapacitySummaryDisplay));
        RecalculateCapacityPlan();
    }

    partial void OnZonePhaseCountChanged(int value)
    {
        // Phase count and nominal voltage affect the capacity texts but not headroom, so headroom
        // is not re-notified here.
        OnPropertyChanged(nameof(ConfiguredMaxCapacityDisplay));
        OnPropertyChanged(nameof(SafeContinuousCapacityDisplay));
        OnPropertyChanged(nameof(CapacitySummaryDisplay));
        RecalculateCapacityPlan();
    }

    partial void OnZoneNominalVoltageChanged(double value)
    {
        OnPropertyChanged(nameof(ConfiguredMaxCapacityDisplay));
        OnPropertyChanged(nameof(SafeContinuousCapacityDisplay));
        OnPropertyChanged(nameof(CapacitySummaryDisplay));
        RecalculateCapacityPlan();
    }

    /// <summary>
    /// Planned inputs have no dependent display properties of their own and only trigger the plan
    /// recalculation.
    /// </summary>
    partial void OnPlannedMinerCountChanged(int value)
    {
        RecalculateCapacityPlan();
    }

    partial void OnPlannedMinerKilowattsChanged(double value)
    {
        RecalculateCapacityPlan();
    }

    partial void OnPlannedInfrastructureKilowattsChanged(double value)
    {
        RecalculateCapacityPlan();
    }

    private void OnMaintenanceChanged(object recipient, MaintenanceChangedMessage message)
    {
        // The message content is ignored; any maintenance change triggers a full refresh.
        RefreshMaintenanceAsync();
    }

    private async void OnLiveUpdateTimerTick(object sender, EventArgs e)
    {
        // The async void form fits the timer's event signature.
        await UpdateLiveValuesAsync();
    }
}
