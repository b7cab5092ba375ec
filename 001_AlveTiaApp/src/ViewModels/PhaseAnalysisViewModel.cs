/*
 * Keeps a live phase-balance view of devices up to date for the UI. Every two seconds it takes the
 * current readings from the device state service and scores each one with PhaseBalanceAnalyzer. It
 * then sorts the items worst-first and publishes them as bindable properties, together with
 * counts, a summary and planner recommendations. Device names and zones are read once from the
 * database, and the timer starts only after that load task completes, whether or not it succeeded.
 * A ten-minute in-memory history of imbalance per device is passed to
 * PhaseBalanceRecommendationPlanner on every refresh.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AlveTia.App.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Infrastructure.Data;

namespace AlveTia.App.ViewModels;

public partial class PhaseAnalysisViewModel : ObservableObject
{
    private readonly IDeviceStateService _stateService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly DispatcherTimer _timer;
    [ObservableProperty] private ObservableCollection<PhaseBalanceItem> _items = new();
    [ObservableProperty] private string _summaryText = "Waiting for phase telemetry...";
    [ObservableProperty] private int _devicesNeedingAttention;
    [ObservableProperty] private double _averageQualityScore;
    [ObservableProperty] private ObservableCollection<PhaseBalanceRecommendation> _recommendations = new();
    [ObservableProperty] private string _recommendationSummary = "Recommendations will appear after live phase telemetry is available.";
    /// <summary>
    /// Both lookups are replaced whole by LoadDeviceNamesAsync. Until it finishes, lookups miss and
    /// fall back to "Device {id}" and "Unassigned".
    /// </summary>
    private Dictionary<int, string> _deviceNames = new();
    private Dictionary<int, string> _deviceZones = new();
    /// <summary>
    /// Keyed by device id, with one point appended per refresh. A device's list is trimmed only on
    /// a refresh in which that device reports.
    /// </summary>
    private readonly Dictionary<int, List<PhaseBalanceTrendPoint>> _trendHistory = new();

    public PhaseAnalysisViewModel(IDeviceStateService stateService, IServiceScopeFactory scopeFactory)
    {
        _stateService = stateService;
        _scopeFactory = scopeFactory;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => UpdateReadings();

        // The continuation runs on the constructor's synchronization context once the load task
        // ends, even if it faulted. It starts the timer and refreshes at once rather than waiting
        // for the first two-second tick.
        _ = LoadDeviceNamesAsync().ContinueWith(_ =>
        {
            _timer.Start();
            UpdateReadings();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async Task LoadDeviceNamesAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        // Include loads Zone so each zone name can be read; a device with no zone maps to
        // "Unassigned".
        var devices = await context.Devices.Include(d => d.Zone).ToListAsync();
        _deviceNames = devices.ToDictionary(d => d.Id, d => d.Name);
        _deviceZones = devices.ToDictionary(d => d.Id, d => d.Zone?.Name ?? "Unassigned");
    }

    private void UpdateReadings()
    {
        var readings = _stateService.GetAllReadings().ToList();
        // The sort puts the lowest QualityScore first. Ties go to the higher imbalance, then to
        // the device name alphabetically.
        var nextItems = readings
            .Select(reading =>
            {
                var assessment = PhaseBalanceAnalyzer.Evaluate(reading);
                // A device with id 42 that is missing from the loaded names shows as "Device 42".
                var name = _deviceNames.TryGetValue(reading.DeviceId, out var knownName) ? knownName : $"Device {reading.DeviceId}";
                var zone = _deviceZones.TryGetValue(reading.DeviceId, out var knownZone) ? knownZone : "Unassigned";
                return new PhaseBalanceItem
                {
                    DeviceId = reading.DeviceId,
                    DeviceName = name,
                    ZoneName = zone,
                    PhaseA = reading.AmpsA,
                    PhaseB = reading.AmpsB,
                    PhaseC = reading.AmpsC,
                    ImbalancePercent = assessment.ImbalancePercent,
                    IsImbalanced = assessment.ImbalancePercent > 10,
                    LastSeen = reading.Timestamp,
                    VoltageSpread = assessment.VoltageSpread,
                    AverageCurrent = assessment.AverageCurrent,
                    PowerFactor = assessment.PowerFactor,
                    QualityScore = assessment.QualityScore,
                    QualityLabel = assessment.QualityLabel,
                    QualityColor = assessment.QualityColor,
                    Recommendation = assessment.Recommendation,
                    HeaviestPhase = assessment.HeaviestPhase,
                    LightestPhase = assessment.LightestPhase
                };
            })
            .OrderBy(item => item.QualityScore)
            .ThenByDescending(item => item.ImbalancePercent)
            .ThenBy(item => item.DeviceName)
            .ToList();

        // The trend is recorded before Build, so the planner sees the point from this refresh in
        // each device's history.
        RecordTrend(nextItems);
        var recommendations = PhaseBalanceRecommendationPlanner.Build(
            nextItems,
            _trendHistory.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<PhaseBalanceTrendPoint>)pair.Value),
            topCount: 8);
        // A device counts if it is over 10% imbalance or scores under 75. For example, 8%
        // imbalance with a score of 70 still counts.
        var attentionCount = nextItems.Count(item => item.IsImbalanced || item.QualityScore < 75);
        // The guard is needed because Average throws on an empty sequence; with no readings the
        // average is shown as 0.
        var avgQuality = nextItems.Count > 0 ? nextItems.Average(item => item.QualityScore) : 0;
        var summary = nextItems.Count == 0
            ? "No live phase telemetry is available yet."
            : attentionCount == 0
                ? $"All {nextItems.Count} live devices look balanced right now."
                : $"{attentionCount} of {nextItems.Count} live devices need balancing review.";

        // Timer ticks already run on the dispatcher thread, so the first branch is the usual one.
        // Otherwise Invoke marshals the update synchronously. If Application.Current is null,
        // nothing is published.
        if (System.Windows.Application.Current?.Dispatcher?.CheckAccess() == true)
        {
            // New collections replace the old ones instead of changing them in place, so each
            // binding sees a single property change per refresh.
            Items = new ObservableCollection<PhaseBalanceItem>(nextItems);
            Recommendations = new ObservableCollection<PhaseBalanceRecommendation>(recommendations);
            DevicesNeedingAttention = attentionCount;
            AverageQualityScore = avgQuality;
            SummaryText = summary;
            RecommendationSummary = BuildRecommendationSummary(recommendations);
        }
        else
        {
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                Items = new ObservableCollection<PhaseBalanceItem>(nextItems);
                Recommendations = new ObservableCollection<PhaseBalanceRecommendation>(recommendations);
                DevicesNeedingAttention = attentionCount;
                AverageQualityScore = avgQuality;
                SummaryText = summary;
                RecommendationSummary = BuildRecommendationSummary(recommendations);
            });
        }
    }

    private void RecordTrend(IEnumerable<PhaseBalanceItem> items)
    {
        var now = DateTime.UtcNow;
        foreach (var item in items)
        {
            if (!_trendHistory.TryGetValue(item.DeviceId, out var points))
            {
                points = new List<PhaseBalanceTrendPoint>();
                _trendHistory[item.DeviceId] = points;
            }

            points.Add(new PhaseBalanceTrendPoint(now, item.ImbalancePercent));
            // Trimming runs after the append and uses the same now. A point stamped 10:00:00 is
            // dropped on the refresh at 10:10:01.
            points.RemoveAll(point => point.TimestampUtc < now.AddMinutes(-10));
        }
    }

    private static string BuildRecommendationSummary(IReadOnlyList<PhaseBalanceRecommendation> recommendations)
    {
        if (recommendations.Count == 0)
        {
            return "No phase-balance moves are recommended right now.";
        }

        // These are exact string matches. For example, 3 recommendations with 1 "High" and 2
        // "Persistent" produce "3 recommendation(s): 1 high-priority, 2 persistent device
        // issue(s)."
        var persistentCount = recommendations.Count(item => item.PersistenceLabel == "Persistent");
        var highPriorityCount = recommendations.Count(item => item.Severity == "High");
        return $"{recommendations.Count} recommendation(s): {highPriorityCount} high-priority, {persistentCount} persistent device issue(s).";
    }
}
