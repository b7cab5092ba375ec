/*
 * Holds the bindable state for a zone's detail view: sensor and fan readings, mining figures,
 * electrical load and headroom, a capacity planner's inputs and results, and flags for which
 * device types are present. Each [ObservableProperty] field gets a generated public property that
 * raises change notification when assigned, so any change must go through that property and not
 * the field, or bound controls will not refresh. Display strings begin with placeholder text until
 * something assigns them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlveTia.App.Helpers;
using AlveTia.Core.Models.Alerts;
using AlveTia.Core.Models.Devices;
using AlveTia.Infrastructure.Electrical;
using AlveTia.Infrastructure.Persistence;
using System.Threading.Tasks;
using WinTask = System.Threading.Tasks.Task;

namespace AlveTia.App.ViewModels;

public partial class ZoneDetailViewModel
{
    [ObservableProperty] private bool _hasExternalSensor;
    [ObservableProperty] private string _formattedFanSpeed = "N/A";
    /// <summary>
    /// Colour values are #AARRGGBB hex strings with full opacity, so the view can bind them
    /// directly as brushes.
    /// </summary>
    [ObservableProperty] private string _fanSpeedColor = "#FF9E9E9E";
    [ObservableProperty] private string _formattedPressure = "N/A";
    [ObservableProperty] private string _pressureUnit = "psi";
    /// <summary>
    /// Mining text fields start as an unavailable notice, so the view shows that message until they
    /// are assigned.
    /// </summary>
    [ObservableProperty] private string _formattedHashrate = "Feed unavailable";
    [ObservableProperty] private string _formattedDailyRevenue = "Feed unavailable";
    [ObservableProperty] private string _formattedProfit = "Feed unavailable";
    [ObservableProperty] private string _formattedProfitColor = "#FFE53935";
    [ObservableProperty] private bool _hasMiningData;
    /// <summary>
    /// Load, breaker and headroom figures stay as doubles, and the view formats them.
    /// </summary>
    [ObservableProperty] private double _loadAmps;
    [ObservableProperty] private double _breakerAmps;
    [ObservableProperty] private double _headroomPercent;
    [ObservableProperty] private string _headroomStatus = "";
    [ObservableProperty] private int _zonePhaseCount;
    [ObservableProperty] private double _zoneNominalVoltage;
    [ObservableProperty] private int _plannedMinerCount;
    [ObservableProperty] private double _plannedMinerKilowatts;
    [ObservableProperty] private double _plannedInfrastructureKilowatts;
    /// <summary>
    /// Planner results are stored as text with their units already attached, and the view shows
    /// them unchanged; the starting values describe an empty plan.
    /// </summary>
    [ObservableProperty] private string _plannerAddedLoad = "0.0 kW";
    [ObservableProperty] private string _plannerProjectedLoad = "0.0 kW";
    [ObservableProperty] private string _plannerProjectedPeakAmps = "0.0 A";
    [ObservableProperty] private string _plannerRemainingHeadroom = "0.0 kW";
    [ObservableProperty] private string _plannerStatusLabel = "Idle";
    [ObservableProperty] private string _plannerStatusColor = "#FF9E9E9E";
    [ObservableProperty] private string _plannerRecommendation = "Enter a planned load to estimate fit";
    [ObservableProperty] private string _plannerEstimateBasis = "Advisory only";
    [ObservableProperty] private string _plannerTargetSummary = "Uses automated 80% practical loading";
    /// <summary>
    /// Assigning a new collection raises a property change, while adding or removing items is
    /// reported by ObservableCollection itself, so either way keeps the view in step.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ZoneCapacityTargetSuggestion> _plannerTargetSuggestions = [];
    [ObservableProperty] private bool _hasGigaAirDevices;
    [ObservableProperty] private bool _hasGigaHydroDevices;
    [ObservableProperty] private bool _hasGigaTelemetryDevices;
    [ObservableProperty] private string _airSummaryTemp1 = "N/A";
}
