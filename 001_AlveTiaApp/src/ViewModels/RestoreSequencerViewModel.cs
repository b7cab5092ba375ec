/*
 * Runs a restore through the curtailment service and turns its progress into bindable properties.
 * StartRestorationAsync runs RestoreAllAsync on a thread-pool task under a cancellation token. Two
 * feeds update the state: per-device RestoreProgress reports, applied on the UI dispatcher to
 * Devices, and the service's OperationUpdated event, whose aggregate results overwrite the counts,
 * percentage, status, provider text and failure list. A 500 ms DispatcherTimer recomputes the time
 * remaining while running. Pause cancels the token, and resume calls RestoreAllAsync again with a
 * new one; Dispose cancels, stops the timer and unsubscribes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;

namespace AlveTia.App.ViewModels;

public partial class RestoreSequencerViewModel : ObservableObject, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ICurtailmentService _curtailmentService;
    private readonly ILogger<RestoreSequencerViewModel> _logger;
    /// <summary>
    /// Replaced on every start and resume; pause, cancel and Dispose act on whichever source is
    /// current.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _restorationTask;
    private readonly DispatcherTimer _updateTimer;
    
    [ObservableProperty]
    private ObservableCollection<RestoreProgressItem> _devices = new();
    
    [ObservableProperty]
    private int _currentIndex;
    
    [ObservableProperty]
    private int _totalDevices;
    
    [ObservableProperty]
    private double _progressPercentage;
    
    [ObservableProperty]
    private string _estimatedTimeRemaining = "Calculating...";
    
    /// <summary>
    /// Starts true because UpdateEstimatedTime only produces an estimate while IsRunning is set.
    /// </summary>
    [ObservableProperty]
    private bool _isRunning = true;
    
    [ObservableProperty]
    private bool _isPaused;
    
    [ObservableProperty]
    private bool _isCompleted;
    
    [ObservableProperty]
    private string _statusMessage = "Initializing restoration...";

    [ObservableProperty]
    private string _asicRestoreProgressText = "ASIC Miners: waiting for restore.";

    [ObservableProperty]
    private string _progressCountText = "Targets 0 of 0";

    [ObservableProperty]
    private ObservableCollection<string> _restoreFailureDetails = new();

    [ObservableProperty]
    private bool _hasRestoreFailures;

    /// <summary>
    /// _devicesCompleted counts terminal device reports plus local skips; _deviceDurations feeds
    /// the fallback estimate in UpdateEstimatedTime.
    /// </summary>
    private DateTime _startTime;
    private int _devicesCompleted;
    private readonly List<TimeSpan> _deviceDurations = new();

    public event EventHandler? RestorationCompleted;

    public IAsyncRelayCommand PauseResumeCommand { get; }
    public IAsyncRelayCommand SkipCurrentCommand { get; }
    public IAsyncRelayCommand CancelCommand { get; }

    public RestoreSequencerViewModel(
        IServiceProvider serviceProvider,
        ICurtailmentService curtailmentService,
        ILogger<RestoreSequencerViewModel> logger)
    {
        _serviceProvider = serviceProvider;
        _curtailmentService = curtailmentService;
        _logger = logger;
        
        PauseResumeCommand = new AsyncRelayCommand(PauseResumeAsync);
        SkipCurrentCommand = new AsyncRelayCommand(SkipCurrentAsync);
        CancelCommand = new AsyncRelayCommand(CancelAsync);
        // Removed again in Dispose; while subscribed, the service holds a reference to this view
        // model.
        _curtailmentService.OperationUpdated += OnCurtailmentOperationUpdated;

        _updateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _updateTimer.Tick += (s, e) => UpdateEstimatedTime();
    }
    
    public async Task StartRestorationAsync()
    {
        try
        {
            _startTime = DateTime.Now;
            _cancellationTokenSource = new CancellationTokenSource();
            // TotalDevices is still zero unless something set it before the call, so the generic
            // message is shown in that case.
            StatusMessage = TotalDevices > 0
                ? $"Restoring {TotalDevices} devices..."
                : "Starting restoration...";
            UpdateProgressCountText();
            _updateTimer.Start();
            
            // Progress<T> posts callbacks to the synchronization context captured here;
            // OnProgressUpdate also marshals through the dispatcher, so it works from either
            // thread.
            var progress = new Progress<RestoreProgress>(OnProgressUpdate);
            
            _restorationTask = Task.Run(async () =>
            {
                try
                {
                    await _curtailmentService.RestoreAllAsync(progress, _cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Restoration cancelled by user");
                }
            });
            
            await _restorationTask;
            
            _updateTimer.Stop();
            IsRunning = false;
            IsCompleted = true;
            StatusMessage = "Restoration completed!";
            EstimatedTimeRemaining = "0s";
            RestorationCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during restoration");
            StatusMessage = $"Error: {ex.Message}";
            IsRunning = false;
        }
    }
    
    /// <summary>
    /// Devices are keyed by the pair of name and outlet index; a report for an unknown pair appends
    /// a new item, so the list grows in the order reports arrive.
    /// </summary>
    private void OnProgressUpdate(RestoreProgress progress)
    {
        App.Current.Dispatcher.Invoke(() =>
        {
            var device = Devices.FirstOrDefault(d => d.DeviceName == progress.DeviceName && d.OutletIndex == progress.OutletIndex);
            if (device == null)
            {
                // Add new device if not found
                device = new RestoreProgressItem
                {
                    DeviceName = progress.DeviceName,
                    OutletIndex = progress.OutletIndex,
                    Status = RestoreStatus.Pending
                };
                Devices.Add(device);
            }
            
            if (device != null)
            {
                device.Status = progress.Status;
                device.StartedAt = progress.StartedAt;
                device.CompletedAt = progress.CompletedAt;
                device.ErrorMessage = progress.ErrorMessage;
                device.UpdateDisplay();
                
                if (progress.Status == RestoreStatus.Restoring)
                {
                    // One-based position of the active item, e.g. the third item in the list gives
                    // 3.
                    CurrentIndex = Devices.IndexOf(device) + 1;
                }
                else if (progress.Status == RestoreStatus.Completed || 
                         progress.Status == RestoreStatus.Cancelled || 
                         progress.Status == RestoreStatus.Failed)
                {
                    // Every terminal report counts, including failed and cancelled ones; a
                    // repeated terminal report for the same pair is counted again. A duration is
                    // recorded only when both timestamps are present.
                    _devicesCompleted++;
                    if (progress.StartedAt != null && progress.CompletedAt != null)
                    {
                        _deviceDurations.Add(progress.CompletedAt.Value - progress.StartedAt.Value);
                    }
                }
            }
            
            // Device reports only ever raise the total: it is set when still zero or when the list
            // has outgrown it, e.g. a total of 5 with 6 items becomes 6.
            if (TotalDevices == 0 || Devices.Count > TotalDevices)
            {
                TotalDevices = Devices.Count;
            }
            
            // For example, 3 finished of 8 gives 37.5.
            ProgressPercentage = TotalDevices > 0 ? (_devicesCompleted * 100.0 / TotalDevices) : 0;
            StatusMessage = $"Restoring {CurrentIndex} of {TotalDevices} devices...";
            UpdateProgressCountText("Device");
        });
    }

    private void OnCurtailmentOperationUpdated(object? sender, CurtailmentOperationResult result)
    {
        // Only operations named "Restore" are handled, compared without regard to case.
        if (!string.Equals(result.Operation, "Restore", StringComparison.OrdinalIgnoreCase))
            return;

        var dispatcher = App.Current?.Dispatcher;

        // Runs inline on the UI thread or when there is no application dispatcher; otherwise it is
        // queued without waiting for it.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ApplyProviderProgress(result);
            return;
        }

        _ = dispatcher.InvokeAsync(() => ApplyProviderProgress(result));
    }

    private void ApplyProviderProgress(CurtailmentOperationResult result)
    {
        // Only the provider named "ASIC" feeds this line of text.
        AsicRestoreProgressText = BuildProviderProgressText(result, "ASIC", "ASIC Miners");
        UpdateOperationProgress(result);
        UpdateFailureDetails(result);
    }

    private void UpdateOperationProgress(CurtailmentOperationResult result)
    {
        // Results with no total are ignored, leaving the values set by device reports in place.
        if (result.TotalCount <= 0)
            return;

        TotalDevices = result.TotalCount;
        // Processed counts above the total are capped, e.g. 7 of 5 gives index 5 and 100 percent.
        CurrentIndex = Math.Min(result.ProcessedCount, result.TotalCount);
        ProgressPercentage = result.TotalCount > 0
            ? Math.Clamp(result.ProcessedCount * 100.0 / result.TotalCount, 0, 100)
            : 0;
        StatusMessage = result.IsRunning
            ? $"Restoring {CurrentIndex} of {TotalDevices} targets..."
            : $"Restoration complete. Responded: {result.SuccessCount}, failed: {result.FailedCount}, skipped: {result.SkippedCount}.";
        EstimatedTimeRemaining = EstimateRemaining(result);
        UpdateProgressCountText();
    }

    private void UpdateFailureDetails(CurtailmentOperationResult result)
    {
        // Error messages are gathered from all providers in order, duplicates are removed without
        // regard to case, and the first ten are kept. The list is rebuilt on each update, so it
        // mirrors only the latest result.
        var failures = result.ProviderResults
            .SelectMany(provider => provider.ErrorMessages)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();

        RestoreFailureDetails.Clear();
        foreach (var failure in failures)
        {
            RestoreFailureDetails.Add(failure);
        }

        HasRestoreFailures = RestoreFailureDetails.Count > 0;
    }

    private static string BuildProviderProgressText(CurtailmentOperationResult result, string providerName, string label)
    {
        // Provider names are matched without regard to case. When the provider is missing, the
        // text depends on whether the whole operation is still running.
        var provider = result.ProviderResults.FirstOrDefault(item =>
            string.Equals(item.ProviderName, providerName, StringComparison.OrdinalIgnoreCase));
        if (provider is null)
            return result.IsRunning ? $"{label}: waiting to run..." : $"{label}: no restore command has run yet.";

        var state = provider.IsRunning ? "running" : "complete";
        // Without a total, it falls back to the requested count, e.g. "ASIC Miners: running - 2/5
        // processed, 2 responded, 0 failed, 0 skipped - current X".
        var progress = provider.TotalCount > 0
            ? $"{provider.ProcessedCount}/{provider.TotalCount} processed"
            : $"{provider.RequestedCount} triggered";
        var current = string.IsNullOrWhiteSpace(provider.CurrentTarget)
            ? string.Empty
            : $" - current {provider.CurrentTarget}";

        return $"{label}: {state} - {progress}, {provider.SuccessCount} responded, {provider.FailedCount} failed, {provider.SkippedCount} skipped{current}";
    }

    /// <summary>
    /// Called every 500 ms, so it overwrites any estimate set by UpdateOperationProgress. The first
    /// branch uses time since _startTime divided by CurrentIndex.
    /// </summary>
    private void UpdateEstimatedTime()
    {
        if (TotalDevices > 0 && CurrentIndex > 0 && IsRunning)
        {
            EstimatedTimeRemaining = EstimateRemaining(_startTime, CurrentIndex, TotalDevices);
            return;
        }

        if (_devicesCompleted == 0 || !IsRunning)
        {
            EstimatedTimeRemaining = "Calculating...";
            return;
        }

        // The averaged-duration path runs only while running with at least one finished device but
        // no total or index. With no recorded durations, it assumes 5 seconds per device.
        var avgDuration = _deviceDurations.Count > 0
            ? TimeSpan.FromSeconds(_deviceDurations.Average(d => d.TotalSeconds))
            : TimeSpan.FromSeconds(5); // Default estimate

        // E.g. 4 remaining at 30 s each gives 120 s, shown as "2m 0s"; 3725 s gives "1h 2m".
        var remainingDevices = TotalDevices - _devicesCompleted;
        var remainingTime = remainingDevices * avgDuration.TotalSeconds;

        if (remainingTime < 60)
        {
            EstimatedTimeRemaining = $"{(int)remainingTime}s";
        }
        else if (remainingTime < 3600)
        {
            EstimatedTimeRemaining = $"{(int)(remainingTime / 60)}m {(int)(remainingTime % 60)}s";
        }
        else
        {
            EstimatedTimeRemaining = $"{(int)(remainingTime / 3600)}h {(int)((remainingTime % 3600) / 60)}m";
        }
    }

    /// <summary>
    /// Device reports pass "Device"; every other caller uses the default "Targets".
    /// </summary>
    private void UpdateProgressCountText(string label = "Targets")
    {
        ProgressCountText = $"{label} {CurrentIndex} of {TotalDevices}";
    }

    private static string EstimateRemaining(CurtailmentOperationResult result)
    {
        // Returns "0s" once the operation has stopped, has no total, or has processed everything.
        if (!result.IsRunning || result.TotalCount <= 0 || result.ProcessedCount >= result.TotalCount)
            return "0s";

        if (result.ProcessedCount > 0)
            return EstimateRemaining(result.StartedUtc.ToLocalTime(), result.ProcessedCount, result.TotalCount);

        return "Calculating...";
    }

    /// <summary>
    /// Projects the average time per finished item onto the rest, e.g. 60 s elapsed with 3 of 10
    /// done gives 20 s each times 7, which is "2m 20s".
    /// </summary>
    private static string EstimateRemaining(DateTime startedAt, int completed, int total)
    {
        if (completed <= 0 || total <= 0 || completed >= total)
            return completed < total ? "Calculating..." : "0s";

        var elapsed = DateTime.Now - startedAt;
        // Guards against a start time at or after now, which would make the average meaningless.
        if (elapsed.TotalSeconds <= 0)
            return "Calculating...";

        var remainingCount = total - completed;
        var averageSeconds = elapsed.TotalSeconds / completed;
        var remaining = TimeSpan.FromSeconds(Math.Max(0, averageSeconds * remainingCount));

        return FormatDuration(remaining);
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Under a minute rounds up with a floor of 1 s, e.g. 0.2 s shows "1s"; longer durations
        // truncate, e.g. 90.5 s shows "1m 30s".
        if (duration.TotalSeconds < 60)
            return $"{Math.Max(1, (int)Math.Ceiling(duration.TotalSeconds))}s";

        if (duration.TotalHours < 1)
            return $"{(int)duration.TotalMinutes}m {duration.Seconds}s";

        return $"{(int)duration.TotalHours}h {duration.Minutes}m";
    }
    
    /// <summary>
    /// Resume calls RestoreAllAsync again from the start with a new token and progress object; what
    /// it skips is up to the service. Once that call returns, the view model is marked completed.
    /// </summary>
    private async Task PauseResumeAsync()
    {
        if (IsPaused)
        {
            // Resume
            _cancellationTokenSource = new CancellationTokenSource();
            IsPaused = false;
            IsRunning = true;
            StatusMessage = "Resuming restoration...";
            _updateTimer.Start();
            
            var progress = new Progress<RestoreProgress>(OnProgressUpdate);
            _restorationTask = Task.Run(async () =>
            {
                try
                {
                    await _curtailmentService.RestoreAllAsync(progress, _cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Restoration paused/cancelled");
                }
            });
            
            await _restorationTask;
            _updateTimer.Stop();
            IsRunning = false;
            IsCompleted = true;
            StatusMessage = "Restoration completed!";
            RestorationCompleted?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            // Pause
            _cancellationTokenSource?.Cancel();
            IsPaused = true;
            IsRunning = false;
            StatusMessage = "Paused - Click Resume to continue";
            _updateTimer.Stop();
        }
    }
    
    private async Task SkipCurrentAsync()
    {
        // Acts only while a live, uncancelled token exists. It changes the local item and the
        // completed count; nothing is sent to the service.
        if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
        {
            // Find current device and mark as skipped
            var currentDevice = Devices.FirstOrDefault(d => d.Status == RestoreStatus.Restoring);
            if (currentDevice != null)
            {
                currentDevice.Status = RestoreStatus.Cancelled;
                currentDevice.CompletedAt = DateTime.Now;
                currentDevice.UpdateDisplay();
                _devicesCompleted++;
            }
        }
        // Completes synchronously; the awaited completed task only satisfies the async command
        // signature.
        await Task.CompletedTask;
    }
    
    private async Task CancelAsync()
    {
        // Any restore task stops through the swallowed cancellation; the status text set here may
        // then be replaced by the completion steps after that await.
        _cancellationTokenSource?.Cancel();
        _updateTimer.Stop();
        IsRunning = false;
        StatusMessage = "Cancelled by user";
        await Task.CompletedTask;
    }
    
    public void Dispose()
    {
        // The source is cancelled before it is disposed, so a running restore observes
        // cancellation. Unsubscribing lets the service release this instance.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _updateTimer.Stop();
        _curtailmentService.OperationUpdated -= OnCurtailmentOperationUpdated;
        GC.SuppressFinalize(this);
    }
}
