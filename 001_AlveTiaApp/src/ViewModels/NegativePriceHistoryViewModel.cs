/*
 * Loads a lookback window of zone price history and site power history, runs the grid bonus
 * calculation over the full window and again over the last 24 hours, and publishes the results as
 * bindable text and an event collection. The constructor normalizes its settings and sets the
 * window labels once. LoadDataAsync first shows "Loading..." placeholders, then fetches,
 * calculates and refills the event list, or shows "Error" text if anything throws. The fallback
 * wattage passed to the calculator comes from the effective power service when one is supplied,
 * otherwise from summed device readings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlveTia.App.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.App.ViewModels;

public partial class NegativePriceHistoryViewModel : ObservableObject
{
    private readonly IHistoryRepository _historyRepository;
    private readonly IDeviceStateService _stateService;
    /// <summary>
    /// Optional; when null, GetCurrentFallbackWattsAsync sums readings from _stateService instead.
    /// </summary>
    private readonly IEffectivePowerService? _effectivePowerService;
    private readonly string _zoneId;
    private readonly int _lookbackDays;
    private readonly double _negativePriceThresholdMwh;
    private readonly double _fallbackPollIntervalMinutes;

    /// <summary>
    /// The generated NegativePriceEvents property keeps this one collection instance, and loads
    /// replace its contents, so bound views get Clear and Add notifications.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<NegativePriceEvent> _negativePriceEvents = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isHistoryStatusVisible = true;

    [ObservableProperty]
    private string _historyStatusText = "Loading grid bonus history...";

    [ObservableProperty]
    private string _totalHoursText = string.Empty;

    [ObservableProperty]
    private string _totalEarningsText = string.Empty;

    [ObservableProperty]
    private string _eventCountText = string.Empty;

    [ObservableProperty]
    private string _last24HoursEarningsText = string.Empty;

    [ObservableProperty]
    private string _windowDescriptionText = string.Empty;

    [ObservableProperty]
    private string _totalEarningsLabelText = string.Empty;

    public NegativePriceHistoryViewModel(
        IHistoryRepository historyRepository,
        IDeviceStateService stateService,
        string zoneId,
        int lookbackDays = 30,
        double negativePriceThresholdMwh = 0,
        double fallbackPollIntervalMinutes = 2.5,
        IEffectivePowerService? effectivePowerService = null)
    {
        _historyRepository = historyRepository;
        _stateService = stateService;
        _effectivePowerService = effectivePowerService;
        // A null, empty or whitespace zone falls back to LZ_HOUSTON.
        _zoneId = string.IsNullOrWhiteSpace(zoneId) ? "LZ_HOUSTON" : zoneId;
        // Non-positive values become 30, so -5 yields a 30-day window.
        _lookbackDays = lookbackDays > 0 ? lookbackDays : 30;
        _negativePriceThresholdMwh = negativePriceThresholdMwh;
        _fallbackPollIntervalMinutes = fallbackPollIntervalMinutes > 0 ? fallbackPollIntervalMinutes : 2.5;

        // Set once here, not per load; zone LZ_NORTH with 7 days gives "Zone LZ_NORTH - Last 7
        // days".
        WindowDescriptionText = $"Zone {_zoneId} - Last {_lookbackDays} days";
        TotalEarningsLabelText = $"Total Earnings ({_lookbackDays}d)";
    }

    public async Task LoadDataAsync()
    {
        // Placeholders are reset on every call so values from a previous load don't show while the
        // awaits run.
        IsLoading = true;
        IsHistoryStatusVisible = true;
        HistoryStatusText = "Loading grid bonus history...";
        Last24HoursEarningsText = "Loading...";
        TotalEarningsText = "Loading...";
        TotalHoursText = "Loading...";
        EventCountText = "Loading...";

        try
        {
            // One shared end instant makes both calculation windows end at the same moment.
            DateTime end = DateTime.UtcNow;
            DateTime start = end.AddDays(-_lookbackDays);
            DateTime last24Start = end.AddHours(-24);

            // Fetched once for the full lookback; the 24-hour calculation reuses these lists,
            // since a lookback of at least one day always covers the last 24 hours.
            List<DataPoint> history = await _historyRepository.GetPriceHistoryAsync(_zoneId, start, end);
            List<DataPoint> powerHistory = await _historyRepository.GetSiteHistoryAsync(start, end);
            // Read once and shared by both calculations.
            double currentFallbackWatts = await GetCurrentFallbackWattsAsync();

            GridBonusCalculationResult result = GridBonusCalculator.Calculate(
                history,
                powerHistory,
                start,
                end,
                _negativePriceThresholdMwh,
                currentFallbackWatts,
                _fallbackPollIntervalMinutes,
                _zoneId);

            GridBonusCalculationResult last24Result = GridBonusCalculator.Calculate(
                history,
                powerHistory,
                last24Start,
                end,
                _negativePriceThresholdMwh,
                currentFallbackWatts,
                _fallbackPollIntervalMinutes,
                _zoneId);

            // Reached only after both fetches and calculations succeed, so a failure there leaves
            // the previous event list in place.
            NegativePriceEvents.Clear();
            foreach (NegativePriceEvent evt in result.Events)
            {
                NegativePriceEvents.Add(evt);
            }

            // For example, 12.345 hours shows as "12.3 hours" and a bonus of 4.5 shows as "$4.50".
            TotalHoursText = $"{result.NegativeHours:F1} hours";
            TotalEarningsText = $"${result.GridBonusUsd:F2}";
            Last24HoursEarningsText = $"${last24Result.GridBonusUsd:F2}";
            EventCountText = $"{result.Events.Count} events";

            // An empty result keeps the status visible with an explanation instead of leaving a
            // blank list.
            if (NegativePriceEvents.Count == 0)
            {
                IsHistoryStatusVisible = true;
                HistoryStatusText = $"No grid bonus events found in the last {_lookbackDays} days.";
            }
            else
            {
                IsHistoryStatusVisible = false;
                HistoryStatusText = string.Empty;
            }
        }
        catch (Exception)
        {
            TotalHoursText = "Error";
            TotalEarningsText = "Error";
            EventCountText = "Error";
            Last24HoursEarningsText = "Error";
            IsHistoryStatusVisible = true;
            HistoryStatusText = "Unable to load grid bonus history.";
        }
        finally
        {
            // Runs on both paths so the loading flag never stays set.
            IsLoading = false;
        }
    }

    private async Task<double> GetCurrentFallbackWattsAsync()
    {
        if (_effectivePowerService is not null)
        {
            return (await _effectivePowerService.GetSnapshotAsync()).SiteWatts;
        }

        // Sums WattsTotal across all current readings; no readings gives 0.
        return _stateService.GetAllReadings().Sum(r => r.WattsTotal);
    }

    /// <summary>
    /// The toolkit generates a CloseCommand property from this method.
    /// </summary>
    [RelayCommand]
    private static void Close()
    {
    }
}
