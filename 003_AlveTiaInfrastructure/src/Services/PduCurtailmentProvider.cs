/*
 * Switches non-essential PDU outlets of enabled devices off and back on, sending each command
 * through the device driver whose SupportedType matches the device. Each operation opens its own
 * DI scope for a database context and the registered drivers, loads enabled devices and every
 * outlet config, then sends one command per outlet while tallying counts on a working result.
 * Progress listeners get snapshots made by CloneResult, so later changes to the working result do
 * not alter what was already reported. Curtail walks outlets grouped by device, while restore
 * walks configs directly, reports per-outlet RestoreProgress and pauses five seconds after each
 * successful power-on.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

public sealed class PduCurtailmentProvider : ICurtailmentProvider
{
    /// <summary>
    /// Only the scope factory is held, so each call resolves a fresh database context and driver
    /// set, and the using scope disposes them when the method returns.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PduCurtailmentProvider> _logger;

    public PduCurtailmentProvider(IServiceScopeFactory scopeFactory, ILogger<PduCurtailmentProvider> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public string Name => "PDU";

    /// <summary>
    /// No setup is needed, so this completes at once.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public async Task<CurtailmentProviderResult> CurtailAsync(
        IProgress<CurtailmentProviderResult>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new CurtailmentProviderResult
        {
            ProviderName = Name,
            Operation = "Curtail",
            IsRunning = true
        };

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var drivers = scope.ServiceProvider.GetServices<IDeviceDriver>();
        // Outlets belonging to disabled devices are never sent a command because those devices
        // never enter the loop.
        var devices = await db.Devices.Where(d => d.Enabled).ToListAsync(cancellationToken);
        var configs = await db.PduOutletConfigs.ToListAsync(cancellationToken);
        // Counts every non-essential config, including those on disabled or driverless devices, so
        // RequestedCount can end below TotalCount; for example, with 5 non-essential configs of
        // which 2 sit on a disabled device, TotalCount is 5 but at most 3 are requested.
        result.TotalCount = configs.Count(config => !config.IsEssential);
        progress?.Report(CloneResult(result));

        foreach (var device in devices)
        {
            // Takes the first driver with a matching type; devices with no driver are passed over
            // without touching any counter, so curtail never changes SkippedCount.
            var driver = drivers.FirstOrDefault(d => d.SupportedType == device.DeviceType);
            if (driver == null) continue;

            var outlets = configs.Where(c => c.DeviceId == device.Id).ToList();
            if (outlets.Count == 0) continue;

            foreach (var config in outlets)
            {
                if (config.IsEssential) continue;
                result.RequestedCount++;
                result.CurrentTarget = $"{device.Name} outlet {config.OutletIndex}";
                result.Message = $"Sending off command to {result.CurrentTarget}.";
                progress?.Report(CloneResult(result));

                // A failing outlet is caught, logged and recorded so the remaining outlets still
                // get their off command; afterwards SuccessCount plus FailedCount equals
                // RequestedCount.
                try
                {
                    await driver.ControlOutletAsync(device, config.OutletIndex, PduControlAction.Off);
                    result.SuccessCount++;
                    result.Message = $"{result.CurrentTarget} responded to off command.";
                    progress?.Report(CloneResult(result));
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.ErrorMessages.Add($"{device.Name} outlet {config.OutletIndex}: {ex.Message}");
                    result.Message = $"{result.CurrentTarget} failed to respond to off command.";
                    _logger.LogError(ex, "Failed to curtail device {DeviceName} outlet {Index}", device.Name, config.OutletIndex);
                    progress?.Report(CloneResult(result));
                }
            }
        }

        // Final snapshot marks the run as finished and clears the target so listeners can tell the
        // operation has ended.
        result.IsRunning = false;
        result.CurrentTarget = string.Empty;
        result.Message = $"PDU curtailment complete. Triggered: {result.RequestedCount}, responded: {result.SuccessCount}, failed: {result.FailedCount}, skipped: {result.SkippedCount}.";
        progress?.Report(CloneResult(result));
        return result;
    }

    public async Task<CurtailmentProviderResult> RestoreAsync(
        IProgress<RestoreProgress>? progress = null,
        IProgress<CurtailmentProviderResult>? operationProgress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new CurtailmentProviderResult
        {
            ProviderName = Name,
            Operation = "Restore",
            IsRunning = true
        };

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TalraRaDbContext>();
        var drivers = scope.ServiceProvider.GetServices<IDeviceDriver>();
        
        var devices = await db.Devices.Where(d => d.Enabled).ToListAsync(cancellationToken);
        var configs = await db.PduOutletConfigs.ToListAsync(cancellationToken);

        // Filter non-essential outlets (essential ones are never powered off)
        var nonEssentialConfigs = configs.Where(c => !c.IsEssential).ToList();
        // Here TotalCount matches the loop size, so every config ends up either requested or
        // skipped unless the loop stops early.
        result.TotalCount = nonEssentialConfigs.Count;
        operationProgress?.Report(CloneResult(result));

        foreach (var config in nonEssentialConfigs)
        {
            // Cancellation is checked only between outlets; breaking here still builds the summary
            // and returns normally.
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("PDU restoration cancelled by user");
                break;
            }

            // The lookup only sees enabled devices, so a null here means the device is disabled or
            // absent, and the outlet counts as skipped.
            var device = devices.FirstOrDefault(d => d.Id == config.DeviceId);
            if (device == null)
            {
                result.SkippedCount++;
                operationProgress?.Report(CloneResult(result));
                continue;
            }

            var driver = drivers.FirstOrDefault(d => d.SupportedType == device.DeviceType);
            if (driver == null)
            {
                result.SkippedCount++;
                operationProgress?.Report(CloneResult(result));
                continue;
            }

            result.RequestedCount++;
            result.CurrentTarget = $"{device.Name} outlet {config.OutletIndex}";
            result.Message = $"Sending on command to {result.CurrentTarget}.";
            operationProgress?.Report(CloneResult(result));

            // The same RestoreProgress instance is reported twice, first as Waiting and then with
            // its final status, so a listener holding the reference sees it change.
            var progressItem = new RestoreProgress
            {
                DeviceName = device.Name,
                OutletIndex = config.OutletIndex,
                Status = RestoreStatus.Waiting,
                StartedAt = DateTime.Now
            };
            progress?.Report(progressItem);

            try
            {
                await driver.ControlOutletAsync(device, config.OutletIndex, PduControlAction.On);

                result.SuccessCount++;
                result.Message = $"{result.CurrentTarget} responded to on command.";
                progressItem.Status = RestoreStatus.Completed;
                progressItem.CompletedAt = DateTime.Now;
                progress?.Report(progressItem);
                operationProgress?.Report(CloneResult(result));

                // The pause honours the token; a cancellation here reaches the handler below after
                // SuccessCount was already incremented, so that outlet is counted as both
                // succeeded and skipped and marked Cancelled.
                await Task.Delay(5000, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Rethrowing means no summary message is built and no result is returned; the
                // caller only gets the exception.
                result.SkippedCount++;
                result.Message = $"{result.CurrentTarget} restore was cancelled.";
                progressItem.Status = RestoreStatus.Cancelled;
                progressItem.CompletedAt = DateTime.Now;
                progress?.Report(progressItem);
                operationProgress?.Report(CloneResult(result));
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are recorded and the loop moves on at once, without the
                // five-second pause that follows a success.
                result.FailedCount++;
                result.ErrorMessages.Add($"{device.Name} outlet {config.OutletIndex}: {ex.Message}");
                result.Message = $"{result.CurrentTarget} failed to respond to on command.";
                _logger.LogError(ex, "Failed to restore device {DeviceName} outlet {Index}", device.Name, config.OutletIndex);
                progressItem.Status = RestoreStatus.Failed;
                progressItem.CompletedAt = DateTime.Now;
                progressItem.ErrorMessage = ex.Message;
                progress?.Report(progressItem);
                operationProgress?.Report(CloneResult(result));
            }
        }

        result.IsRunning = false;
        result.CurrentTarget = string.Empty;
        result.Message = $"PDU restore complete. Triggered: {result.RequestedCount}, responded: {result.SuccessCount}, failed: {result.FailedCount}, skipped: {result.SkippedCount}.";
        operationProgress?.Report(CloneResult(result));
        return result;
    }

    /// <summary>
    /// ErrorMessages is copied into a new list, so an earlier snapshot does not grow as errors are
    /// added later; TimestampUtc is copied as it is, not refreshed.
    /// </summary>
    private static CurtailmentProviderResult CloneResult(CurtailmentProviderResult result)
    {
        return new CurtailmentProviderResult
        {
            ProviderName = result.ProviderName,
            Operation = result.Operation,
            IsRunning = result.IsRunning,
            TotalCount = result.TotalCount,
            RequestedCount = result.RequestedCount,
            SuccessCount = result.SuccessCount,
            FailedCount = result.FailedCount,
            SkippedCount = result.SkippedCount,
            Message = result.Message,
            CurrentTarget = result.CurrentTarget,
            ErrorMessages = result.ErrorMessages.ToList(),
            TimestampUtc = result.TimestampUtc
        };
    }
}
