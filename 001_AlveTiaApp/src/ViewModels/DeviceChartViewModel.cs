/*
 * Loads power or voltage history for a device, a zone or the whole site over a named time range
 * and turns it into LiveCharts series and axes through the charting service. For power charts, it
 * can add an outdoor temperature overlay on a secondary axis. The Load*HistoryAsync methods set
 * the scope fields and range, then call LoadDataAsync. LoadDataAsync computes the time window and
 * queries the repository, removes duplicate timestamps and loads weather for the same window, then
 * applies everything on the UI dispatcher. Changing the metric or the extended range selection
 * triggers a reload. A shared CancellationTokenSource makes a newer load discard the results of an
 * older one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using AlveTia.Core.Interfaces;
using AlveTia.App.Services;
using AlveTia.App.Enums;
using AlveTia.App.Interfaces;
using SkiaSharp;

namespace AlveTia.App.ViewModels;

public partial class DeviceChartViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Serves every history query, both the metric data and the stored weather samples.
    /// </summary>
    private readonly IHistoryRepository _historyRepository;
    /// <summary>
    /// Optional; when null, GetWeatherUnavailableReason reports weather collection as disabled and
    /// no weather is fetched.
    /// </summary>
    private readonly IWeatherService? _weatherService;
    private readonly IChartingService _chartingService;
    /// <summary>
    /// Together with _zoneId and _isSiteView this picks one scope: site when _isSiteView is set,
    /// else zone when _zoneId has a value, else device by this id. Each Load*HistoryAsync sets all
    /// three.
    /// </summary>
    private int _deviceId;
    private int? _zoneId;
    private bool _isSiteView;
    /// <summary>
    /// Set at the start of each LoadDataAsync and read by LoadWeatherOverlayAsync and Update, so
    /// weather is fetched and axes are drawn for the same window as the metric data.
    /// </summary>
    private DateTime _rangeStart;
    private DateTime _rangeEnd;
    
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _chartTitle = "Power Usage";

    [ObservableProperty]
    private bool _hasWeatherOverlay;

    [ObservableProperty]
    private bool _showWeatherOverlay = true;

    [ObservableProperty]
    private string _weatherOverlayStatus = "Weather overlay unavailable";

    [ObservableProperty]
    private string _weatherOverlayDetail = "No stored weather samples are plotted for this chart.";

    [ObservableProperty]
    private int _weatherOverlaySampleCount;

    [ObservableProperty]
    private int _weatherOverlayAlignedSampleCount;
    
    /// <summary>
    /// Computed rather than generated, so OnShowWeatherOverlayChanged raises its change
    /// notification by hand.
    /// </summary>
    public string WeatherOverlayToggleText => ShowWeatherOverlay ? "Hide Weather" : "Show Weather";

    [ObservableProperty]
    private ChartMetric _selectedMetric = ChartMetric.Power;
    
    /// <summary>
    /// Lists every ChartMetric value for the metric picker.
    /// </summary>
    public ChartMetric[] AvailableMetrics { get; } = Enum.GetValues<ChartMetric>();
    
    [ObservableProperty]
    private KeyValuePair<string, string>? _selectedExtendedRange;

    /// <summary>
    /// Only shows or hides the existing weather series; no data is reloaded.
    /// </summary>
    partial void OnShowWeatherOverlayChanged(bool value)
    {
        UpdateWeatherOverlayVisibility();
        OnPropertyChanged(nameof(WeatherOverlayToggleText));
    }

    partial void OnSelectedMetricChanged(ChartMetric value)
    {
        // Swaps in Y axes for the new metric and clears the series, so lines of the old metric are
        // not drawn against the new axes while the reload runs.
        void Reset()
        {
            YAxes = new ObservableCollection<Axis>(_chartingService.CreateYAxes(value));
            Series = [];
        }

        // Runs on the WPF UI thread when an application with a dispatcher exists; otherwise the
        // reset runs directly on the calling thread.
        if (System.Windows.Application.Current?.Dispatcher != null)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(Reset);
        }
        else
        {
            Reset();
        }

        // Clears the overlay counts and status at once, before the reload also reports the same
        // reason.
        if (value != ChartMetric.Power)
        {
            ResetWeatherOverlay("Weather overlay is available for power charts only.");
        }

        // Reloads with the current range; the task is not awaited, so the handler returns before
        // the data arrives.
        LoadDataAsync(_currentRange);
    }

    /// <summary>
    /// Loads the picked extended range by its key, for example "7d". A null selection does nothing,
    /// so SetRangeAsync clearing the selection does not trigger a second load.
    /// </summary>
    partial void OnSelectedExtendedRangeChanged(KeyValuePair<string, string>? value)
    {
        if (value.HasValue)
        {
            SetRangeAsync(value.Value.Key).ConfigureAwait(false);
        }
    }

    [ObservableProperty]
    private ObservableCollection<ISeries> _series = [];

    [ObservableProperty]
    private ObservableCollection<Axis> _xAxes = [];

    [ObservableProperty]
    private ObservableCollection<Axis> _yAxes = [];
    
    /// <summary>
    /// Keys are range codes understood by LoadDataAsync; values are the labels shown in the picker.
    /// </summary>
    public Dictionary<string, string> ExtendedRanges { get; } = new()
    {
        { "2d", "2 Days" },
        { "7d", "7 Days" },
        { "14d", "14 Days" },
        { "30d", "30 Days" }
    };

    /// <summary>
    /// Default one-hour range, reused by RefreshAsync and metric changes.
    /// </summary>
    private string _currentRange = "1h";
    /// <summary>
    /// Belongs to the most recent load; each LoadDataAsync cancels the previous source before
    /// creating its own.
    /// </summary>
    private CancellationTokenSource? _cts;

    public DeviceChartViewModel(IHistoryRepository historyRepository, IChartingService chartingService, IWeatherService? weatherService = null)
    {
        _historyRepository = historyRepository;
        _chartingService = chartingService;
        _weatherService = weatherService;
        
        // Gives the chart a one-hour X axis and metric Y axes before any data has been loaded.
        InitializeAxes();
    }

    private void InitializeAxes()
    {
        var now = DateTime.UtcNow;
        var xAxes = _chartingService.CreateXAxes("1h", now.AddHours(-1), now);
        XAxes.Clear();
        // Fills the existing collections in place instead of replacing them.
        foreach (var axis in xAxes) XAxes.Add(axis);

        var yAxes = _chartingService.CreateYAxes(SelectedMetric);
        YAxes.Clear();
        foreach (var axis in yAxes) YAxes.Add(axis);
    }

    public async Task LoadHistoryAsync(int deviceId, string range = "1h")
    {
        // Device scope: clearing the zone and site markers keeps later refreshes and metric
        // changes on this device.
        _deviceId = deviceId;
        _zoneId = null;
        _isSiteView = false;
        _currentRange = range;
        UpdateChartTitle();
        await LoadDataAsync(range);
    }

    public async Task LoadZoneHistoryAsync(int zoneId, string zoneName, string range = "1h")
    {
        // Zone scope; the device id is reset so only _zoneId selects the data.
        _deviceId = 0;
        _zoneId = zoneId;
        _isSiteView = false;
        _currentRange = range;
        ChartTitle = $"{zoneName} - {(SelectedMetric == ChartMetric.Power ? "Power" : "Voltage")}";
        await LoadDataAsync(range);
    }

    public async Task LoadSiteHistoryAsync(string range = "1h")
    {
        // Site scope needs no id; _isSiteView takes priority over the other scope fields.
        _deviceId = 0;
        _zoneId = null;
        _isSiteView = true;
        _currentRange = range;
        UpdateChartTitle();
        await LoadDataAsync(range);
    }

    private void UpdateChartTitle()
    {
        // Checks scopes in the same order as LoadDataAsync: site, then zone, then device.
        var type = SelectedMetric == ChartMetric.Power ? "Power" : "Voltage";
        if (_isSiteView)
        {
            ChartTitle = $"Whole Site {type}";
        }
        else if (_zoneId.HasValue)
        {
            ChartTitle = $"Zone {type}";
        }
        else
        {
            ChartTitle = $"Device {type}";
        }
    }

    public async Task RefreshAsync() => await LoadDataAsync(_currentRange);

    [RelayCommand]
    public async Task SetRangeAsync(string range)
    {
        _currentRange = range;
        // A short range such as "6h" clears the extended picker so it does not show a stale
        // choice; extended codes keep their selection.
        if (!ExtendedRanges.ContainsKey(range))
        {
            SelectedExtendedRange = null;
        }
        await LoadDataAsync(range);
    }

    [RelayCommand]
    private void ToggleWeatherOverlay()
    {
        // Flipping the flag runs OnShowWeatherOverlayChanged, which applies the new visibility.
        ShowWeatherOverlay = !ShowWeatherOverlay;
    }

    private async Task LoadDataAsync(string range)
    {
        // Cancelling first means a slower earlier load stops at its token checks and cannot
        // overwrite the newer chart.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            IsLoading = true;
            var now = DateTime.UtcNow;
            _rangeEnd = now;
            // Unknown codes, including "1h", fall back to one hour. Example: "7d" at 12:00 UTC
            // gives a start of 12:00 seven days earlier.
            _rangeStart = range switch
            {
                "5m" => now.AddMinutes(-5),
                "15m" => now.AddMinutes(-15),
                "30m" => now.AddMinutes(-30),
                "6h" => now.AddHours(-6),
                "12h" => now.AddHours(-12),
                "24h" => now.AddHours(-24),
                "2d" => now.AddDays(-2),
                "7d" => now.AddDays(-7),
                "14d" => now.AddDays(-14),
                "30d" => now.AddDays(-30),
                _ => now.AddHours(-1)
            };
            
            List<DataPoint> data;
            // Picks one of six repository queries from the scope and the metric.
            if (_isSiteView)
            {
                data = SelectedMetric == ChartMetric.Voltage
                    ? await _historyRepository.GetSiteVoltageHistoryAsync(_rangeStart, _rangeEnd)
                    : await _historyRepository.GetSiteHistoryAsync(_rangeStart, _rangeEnd);
            }
            else if (_zoneId.HasValue)
            {
                data = SelectedMetric == ChartMetric.Voltage
                    ? await _historyRepository.GetZoneVoltageHistoryAsync(_zoneId.Value, _rangeStart, _rangeEnd)
                    : await _historyRepository.GetZoneHistoryAsync(_zoneId.Value, _rangeStart, _rangeEnd);
            }
            else
            {
                data = SelectedMetric == ChartMetric.Voltage
                    ? await _historyRepository.GetDeviceVoltageHistoryAsync(_deviceId, _rangeStart, _rangeEnd)
                    : await _historyRepository.GetDeviceHistoryAsync(_deviceId, _rangeStart, _rangeEnd);
            }

            // A newer load may have started during the query; its results win, so these are
            // dropped.
            if (token.IsCancellationRequested) return;

            // Group by timestamp and take the first one so each timestamp appears once
            var distinctData = data.GroupBy(d => d.Timestamp)
                                   .Select(g => g.First())
                                   .OrderBy(d => d.Timestamp)
                                   .ToList();

            // Weather is fetched before switching to the UI thread, so Update only does
            // synchronous work.
            var loadedWeather = await LoadWeatherOverlayAsync(distinctData, token);
            var weatherData = loadedWeather.WeatherData;
            var weatherImpact = loadedWeather.WeatherImpact;
            var weatherUnavailableReason = loadedWeather.UnavailableReason;
            
            void Update()
            {
                // Checked again because cancellation can happen while Update waits for the
                // dispatcher.
                if (token.IsCancellationRequested) return;

                var xAxes = _chartingService.CreateXAxes(range, _rangeStart, _rangeEnd);
                var yAxes = _chartingService.CreateYAxes(SelectedMetric).ToList();
                UpdateChartTitle();
                var seriesList = _chartingService.CreateSeries(distinctData, SelectedMetric).ToList();

                // Only line series from the charting service get the time-series settings; other
                // series types pass through unchanged.
                foreach (var lineSeries in seriesList.OfType<LineSeries<DataPoint>>())
                {
                    ChartRenderStabilizer.ConfigureTimeSeries(lineSeries);
                }
                
                // Add Weather overlay for power views.
                if (weatherData.Count > 0)
                {
                    // The overlay uses ScalesYAt = 1, the Y axis at index 1; the weather axis is
                    // appended after the metric axes below.
                    seriesList.Add(CreateWeatherOverlaySeries(weatherData));

                    var markerPoints = BuildWeatherEventMarkers(weatherData);
                    if (markerPoints.Count > 0)
                    {
                        seriesList.Add(CreateWeatherMarkerSeries(markerPoints));
                    }
                    
                    yAxes.Add(CreateWeatherAxis());
                }

                // Whole new collections are assigned so the generated property notifications fire
                // and the chart rebinds.
                XAxes = new ObservableCollection<Axis>(xAxes);
                YAxes = new ObservableCollection<Axis>(yAxes);
                Series = new ObservableCollection<ISeries>(seriesList);
                // Runs after Series is replaced, so the visibility update acts on the new weather
                // series.
                UpdateWeatherOverlayState(distinctData, weatherData, weatherImpact, weatherUnavailableReason);
            }

            if (System.Windows.Application.Current?.Dispatcher != null)
                System.Windows.Application.Current.Dispatcher.Invoke(Update);
            else
                Update();
        }
        catch (Exception)
        {
        }
        finally
        {
            // Only the latest load clears the flag; a cancelled load leaves IsLoading to the newer
            // one.
            if (!token.IsCancellationRequested) IsLoading = false;
        }
    }

    private async Task<(List<DataPoint> WeatherData, WeatherImpactAnalysis? WeatherImpact, string? UnavailableReason)> LoadWeatherOverlayAsync(List<DataPoint> powerData, CancellationToken token)
    {
        // Weather data comes back non-empty exactly when the reason is null; every other return
        // path supplies an empty list and a message.
        var unavailableReason = GetWeatherUnavailableReason(powerData);

        if (unavailableReason != null)
        {
            return ([], null, unavailableReason);
        }

        try
        {
            // A null result from the repository is treated as an empty list.
            var rawWeatherData = await _historyRepository.GetWeatherHistoryAsync(_rangeStart, _rangeEnd) ?? [];
            if (token.IsCancellationRequested) return ([], null, "Weather overlay load was cancelled.");

            var weatherData = NormalizeWeatherData(rawWeatherData);
            if (weatherData.Count == 0) return (weatherData, null, "No stored weather samples are available for this range.");

            // Passes a copy of the power list to the analysis.
            var weatherImpact = AnalyticsService.AnalyzeWeatherImpact(powerData.ToList(), weatherData);
            return (weatherData, weatherImpact, null);
        }
        catch
        {
            return ([], null, "Weather overlay could not load stored weather history for this range.");
        }
    }

    private string? GetWeatherUnavailableReason(List<DataPoint> powerData)
    {
        // Conditions are checked in order and the first that fails supplies the reason.
        if (SelectedMetric != ChartMetric.Power)
        {
            return "Weather overlay is available for power charts only.";
        }

        if (_weatherService?.IsEnabled != true)
        {
            return "Weather overlay is off because weather collection is disabled.";
        }

        if (powerData.Count == 0)
        {
            return "No power samples are available to align with weather.";
        }

        return null;
    }

    private static List<DataPoint> NormalizeWeatherData(IEnumerable<DataPoint> rawWeatherData)
    {
        // Drops samples with a default timestamp, keeps the first sample per timestamp and sorts
        // by time. It then builds new points, in Fahrenheit when imperial units are on, without
        // changing the repository's objects.
        return rawWeatherData
            .Where(point => point.Timestamp != default)
            .GroupBy(point => point.Timestamp)
            .Select(group => group.First())
            .OrderBy(point => point.Timestamp)
            .Select(point => new DataPoint
            {
                Timestamp = point.Timestamp,
                Value = App.IsImperial ? ConvertCelsiusToFahrenheit(point.Value) : point.Value
            })
            .ToList();
    }

    private static LineSeries<DataPoint> CreateWeatherOverlaySeries(List<DataPoint> weatherData)
    {
        // Orange temperature line on the secondary axis; ZIndex 20 draws it above lower series.
        var series = new LineSeries<DataPoint>
        {
            Name = $"Outdoor Temperature ({WeatherTemperatureUnit})",
            Values = weatherData.ToList(),
            Mapping = (p, _) => new Coordinate(p.Timestamp.Ticks, p.Value),
            Stroke = new SolidColorPaint(new SKColor(255, 165, 0)) { StrokeThickness = 2 },
            Fill = null,
            GeometrySize = 3,
            GeometryFill = new SolidColorPaint(new SKColor(255, 165, 0)),
            GeometryStroke = new SolidColorPaint(new SKColor(255, 165, 0)),
            ScalesYAt = 1,
            ZIndex = 20
        };

        return ChartRenderStabilizer.ConfigureTimeSeries(series);
    }

    private static LineSeries<DataPoint> CreateWeatherMarkerSeries(List<DataPoint> markerPoints)
    {
        // No stroke, so only dots are drawn; ZIndex 30 puts them above the temperature line.
        var markerSeries = new LineSeries<DataPoint>
        {
            Name = "Weather Markers",
            Values = markerPoints.ToList(),
            Mapping = (p, _) => new Coordinate(p.Timestamp.Ticks, p.Value),
            Stroke = null,
            Fill = null,
            GeometrySize = 8,
            GeometryFill = new SolidColorPaint(new SKColor(255, 209, 102)),
            GeometryStroke = new SolidColorPaint(new SKColor(255, 165, 0)) { StrokeThickness = 2 },
            ScalesYAt = 1,
            ZIndex = 30
        };

        return ChartRenderStabilizer.ConfigureTimeSeries(markerSeries);
    }

    private static Axis CreateWeatherAxis()
    {
        // Placed at the End position with whole-degree labels, for example "21°C".
        return new Axis
        {
            Name = $"Outdoor Temp ({WeatherTemperatureUnit})",
            Position = LiveChartsCore.Measure.AxisPosition.End,
            Labeler = value => $"{value:F0}{WeatherTemperatureUnit}",
            LabelsPaint = new SolidColorPaint(new SKColor(224, 224, 224)),
            SeparatorsPaint = new SolidColorPaint(new SKColor(136, 136, 136, 32))
        };
    }

    private static List<DataPoint> BuildWeatherEventMarkers(List<DataPoint> weatherData)
    {
        if (weatherData.Count == 0)
        {
            return [];
        }

        var markers = new List<DataPoint>();
        // The coldest and warmest samples are always candidates.
        AddUniqueMarker(markers, weatherData.MinBy(point => point.Value));
        AddUniqueMarker(markers, weatherData.MaxBy(point => point.Value));

        // Roughly the same step in either unit, since 4.5°C × 9/5 = 8.1°F. Example: 10.0°C
        // followed by 15.0°C differs by 5.0, so the later sample is marked.
        var transitionThreshold = App.IsImperial ? 8d : 4.5d;
        for (var i = 1; i < weatherData.Count; i++)
        {
            if (Math.Abs(weatherData[i].Value - weatherData[i - 1].Value) >= transitionThreshold)
            {
                AddUniqueMarker(markers, weatherData[i]);
            }
        }

        // Sorting by time before Take(8) keeps the earliest eight markers, so a late minimum or
        // maximum can be left out.
        return markers
            .OrderBy(point => point.Timestamp)
            .Take(8)
            .ToList();
    }

    private static void AddUniqueMarker(List<DataPoint> markers, DataPoint? point)
    {
        // Skips null points and any timestamp already marked, so a maximum that is also a
        // transition appears once.
        if (point == null || markers.Any(existing => existing.Timestamp == point.Timestamp))
        {
            return;
        }

        markers.Add(point);
    }

    private void UpdateWeatherOverlayState(List<DataPoint> powerData, List<DataPoint> weatherData, WeatherImpactAnalysis? weatherImpact, string? unavailableReason)
    {
        // The overlay counts as present whenever any weather samples were normalized, even with no
        // aligned samples.
        HasWeatherOverlay = weatherData.Count > 0;
        WeatherOverlaySampleCount = weatherData.Count;
        WeatherOverlayAlignedSampleCount = weatherImpact?.AlignedSampleCount ?? 0;

        if (!HasWeatherOverlay)
        {
            WeatherOverlayDetail = unavailableReason ?? "No stored weather samples are available for this range.";
            UpdateWeatherOverlayVisibility();
            return;
        }

        if (weatherImpact != null && weatherImpact.AlignedSampleCount > 0)
        {
            // The format shows the sign explicitly: 0.42 becomes "+0.42" and -0.3 becomes "-0.30".
            WeatherOverlayDetail = $"{weatherImpact.AlignedSampleCount} aligned weather samples are plotted against {powerData.Count} power samples; correlation {weatherImpact.CorrelationCoefficient:+0.00;-0.00;0.00}. {weatherImpact.Summary}";
        }
        else
        {
            // Weather is still plotted when too few samples overlap for a correlation.
            WeatherOverlayDetail = $"{weatherData.Count} weather samples are plotted on the secondary axis, but the selected range has too little overlap for a reliable correlation.";
        }

        UpdateWeatherOverlayVisibility();
    }

    private void ResetWeatherOverlay(string detail)
    {
        // Clears every overlay field so the status shows unavailable until the next load.
        HasWeatherOverlay = false;
        WeatherOverlaySampleCount = 0;
        WeatherOverlayAlignedSampleCount = 0;
        WeatherOverlayDetail = detail;
        UpdateWeatherOverlayVisibility();
    }

    private void UpdateWeatherOverlayVisibility()
    {
        // Weather series are found by name among all current series.
        foreach (var series in Series.Where(IsWeatherOverlaySeries))
        {
            series.IsVisible = HasWeatherOverlay && ShowWeatherOverlay;
        }

        // Status has three states: unavailable without data, otherwise visible or hidden by the
        // toggle.
        WeatherOverlayStatus = !HasWeatherOverlay
            ? "Weather unavailable"
            : ShowWeatherOverlay
                ? "Weather visible"
                : "Weather hidden";
    }

    private static bool IsWeatherOverlaySeries(ISeries series)
    {
        // Must match the names set in CreateWeatherOverlaySeries and CreateWeatherMarkerSeries;
        // renaming either series breaks visibility toggling.
        return series.Name == "Weather Markers"
               || (series.Name?.StartsWith("Outdoor Temperature", StringComparison.Ordinal) ?? false);
    }

    private static double ConvertCelsiusToFahrenheit(double celsius)
        => (celsius * 9d / 5d) + 32d;

    /// <summary>
    /// Read at series and axis creation, so a unit switch shows after the next load.
    /// </summary>
    private static string WeatherTemperatureUnit => App.IsImperial ? "°F" : "°C";

    public void Dispose()
    {
        // Cancels any running load so it stops at its next token check.
        _cts?.Cancel();
        _cts?.Dispose();
        GC.SuppressFinalize(this);
    }
}
