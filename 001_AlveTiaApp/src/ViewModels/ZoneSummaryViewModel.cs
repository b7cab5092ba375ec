/*
 * Holds the display state of one zone: device counts, power, breaker capacity, load headroom,
 * environment averages and nested sub-zones. Most fields are source-generated observable
 * properties, and the NotifyPropertyChangedFor attributes make bindings re-read the computed
 * strings and flags whenever one of their inputs changes. Capacity text is rebuilt on each read
 * from breaker amps, phase count and voltage. SubZones holds further instances of this type, so
 * zones form a tree.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using AlveTia.Core.Helpers;
using AlveTia.Core.Models;

namespace AlveTia.App.ViewModels;

public partial class ZoneSummaryViewModel : ObservableObject
{
    /// <summary>
    /// These plain properties raise no change notification, so bound views only see values set
    /// before binding.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int TotalDevices { get; set; }
    public int Level { get; set; }

    [ObservableProperty]
    private int _onlineCount;

    [ObservableProperty]
    private int _offlineCount;

    [ObservableProperty]
    private double _rawPower;

    /// <summary>
    /// Nothing here derives this from RawPower, so whoever sets one must also set the other.
    /// </summary>
    [ObservableProperty]
    private string _formattedPower = "0 W";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PowerSourceLabel), nameof(IsEstimatedPower))]
    private PowerSourceKind _powerSourceKind;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaxCapacityDisplay), nameof(SafeCapacityDisplay), nameof(SafeCapacityAmpsDisplay), nameof(CapacitySummary))]
    private double _breakerAmps;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaxCapacityDisplay), nameof(SafeCapacityDisplay), nameof(SafeCapacityAmpsDisplay), nameof(CapacitySummary))]
    private int _phaseCount = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaxCapacityDisplay), nameof(SafeCapacityDisplay), nameof(CapacitySummary))]
    private double _nominalVoltage = 120;

    [ObservableProperty]
    private double _loadAmps;

    [ObservableProperty]
    private double _headroomPercent;

    [ObservableProperty]
    private string _headroomStatus = "Green";

    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedHotTemp), nameof(HasTemps), nameof(HasEnvironmentMetrics))]
    private double? _averageHotTemp;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedColdTemp), nameof(HasTemps), nameof(HasEnvironmentMetrics))]
    private double? _averageColdTemp;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedHotTemp), nameof(FormattedColdTemp))]
    private bool _isImperial;

    public string FormattedHotTemp
    {
        get
        {
            if (AverageHotTemp == null) return "--";
            return IsImperial
                ? $"{AverageHotTemp.Value * 9.0 / 5.0 + 32:F1}°F"
                : $"{AverageHotTemp.Value:F1}°C";
        }
    }

    public string FormattedColdTemp
    {
        get
        {
            if (AverageColdTemp == null) return "--";
            return IsImperial
                ? $"{AverageColdTemp.Value * 9.0 / 5.0 + 32:F1}°F"
                : $"{AverageColdTemp.Value:F1}°C";
        }
    }

    public bool HasTemps => AverageHotTemp.HasValue || AverageColdTemp.HasValue;

    /// <summary>
    /// True for both the AsicEstimate and Mixed kinds, so any reading that includes an ASIC
    /// estimate counts as estimated.
    /// </summary>
    public bool IsEstimatedPower => PowerSourceKind is PowerSourceKind.AsicEstimate or PowerSourceKind.Mixed;

    public string PowerSourceLabel => PowerSourceKind switch
    {
        PowerSourceKind.Measured => "Measured",
        PowerSourceKind.AsicEstimate => "Estimated from ASICs",
        PowerSourceKind.Mixed => "Mixed measured + ASIC estimate",
        _ => "No power source"
    };

    public string MaxCapacityDisplay => "Max " + ElectricalCapacity.MaxKilowattsDisplay;

    public string SafeCapacityDisplay => ElectricalCapacity.IsConfigured
        ? "80% " + SafeCapacityAmpsDisplay + " / " + ElectricalCapacity.SafeContinuousKilowattsDisplay
        : "80% Not configured";

    /// <summary>
    /// Shows 80% of breaker amps rounded to whole amps, so a 30 A breaker displays 24A.
    /// </summary>
    public string SafeCapacityAmpsDisplay => ElectricalCapacity.IsConfigured
        ? $"{ElectricalCapacity.BreakerAmps * 0.8:N0}A"
        : "Not configured";

    public string CapacitySummary => ElectricalCapacity.IsConfigured
        ? MaxCapacityDisplay + " / " + SafeCapacityDisplay
        : "Capacity not configured";

    /// <summary>
    /// Recalculated on every access rather than cached, so each display property reflects the
    /// current inputs without extra state.
    /// </summary>
    private ZoneElectricalCapacity ElectricalCapacity => ZoneElectricalCapacity.Calculate(BreakerAmps, PhaseCount, NominalVoltage);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedFanSpeed), nameof(HasFanSpeed), nameof(HasEnvironmentMetrics), nameof(FanSpeedColor))]
    private double? _averageFanSpeed;

    [ObservableProperty]
    private double? _averagePressure;

    [ObservableProperty]
    private string _pressureUnit = string.Empty;

    public string FormattedFanSpeed => AverageFanSpeed != null ? $"{AverageFanSpeed.Value:F0}%" : "--";
    public bool HasFanSpeed => AverageFanSpeed != null;
    public bool HasEnvironmentMetrics => HasTemps || HasFanSpeed;
    /// <summary>
    /// Patterns are checked top to bottom, so exactly 85 shows orange and exactly 65 shows green.
    /// </summary>
    public string FanSpeedColor => AverageFanSpeed switch
    {
        null => "#888",
        > 85 => "#FF5555", // Red
        > 65 => "#FFA500", // Orange
        _ => "#3C9A28"     // Green
    };

    /// <summary>
    /// Nested zones reuse this view model, so each child carries its own capacity and environment
    /// values.
    /// </summary>
    public ObservableCollection<ZoneSummaryViewModel> SubZones { get; } = new();
}
