/*
 * Polls every enabled mining pool about once a minute as a hosted background service, and can also
 * poll a single pool on demand. For each pool, a source chosen by pool type returns a status. The
 * worker count is compared with the last stored history to raise or resolve dead-miner alerts.
 * Worker details are then synced through the repository, and a history row plus the pool's last
 * hashrate and update time are saved. Each cycle and each alert check runs in its own DI scope,
 * and failures are logged per pool so one bad pool does not stop the rest.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;
using AlveTia.Infrastructure.Services.Miners;
using System.Threading;

namespace AlveTia.Infrastructure.Services;

public class PoolMonitorService : BackgroundService
{
    /// <summary>
    /// A scope is created per cycle, per alert check and per immediate poll, so this long-lived
    /// service never holds the scoped repository or database context across cycles.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PoolMonitorService> _logger;
    /// <summary>
    /// Maps a pool's Type to the source that fetches its status; the loop and the immediate poll
    /// use it the same way.
    /// </summary>
    private readonly MinerSourceFactory _sourceFactory;
    /// <summary>
    /// Finds an active pool maintenance window; when one exists, new dead-miner alerts are stored
    /// as already suppressed and resolved.
    /// </summary>
    private readonly IMaintenanceService _maintenanceService;

    public PoolMonitorService(
        IServiceScopeFactory scopeFactory,
        ILogger<PoolMonitorService> logger,
        MinerSourceFactory sourceFactory,
        IMaintenanceService maintenanceService)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _sourceFactory = sourceFactory;
        _maintenanceService = maintenanceService;
    }

    /// <summary>
    /// Runs until the host stops: a 10 second start delay, then cycles separated by one-minute
    /// waits. A cancellation during either wait throws out of the method, since those waits sit
    /// outside the try block.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("PoolMonitorService started");

        // Wait for system to be fully ready
        await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Any exception from a cycle, including one raised by the token inside it, is logged
            // here and the loop goes on to the wait, so a failing cycle is retried a minute later.
            try
            {
                _logger.LogDebug("Starting pool monitoring cycle");
                
                await CheckPoolsAsync(stoppingToken);

                _logger.LogDebug("Pool monitoring cycle completed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during pool monitoring cycle");
            }
            
            // Wait 1 minute before next check
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }

        _logger.LogInformation("PoolMonitorService stopped");
    }

    private async Task CheckPoolsAsync(CancellationToken ct)
    {
        // One scope covers the whole cycle, so every pool checked in it shares the same repository
        // instance.
        using var scope = _scopeFactory.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IPoolRepository>();

        // All pools are loaded and the disabled ones are filtered out in memory.
        var pools = (await repo.GetPoolsAsync()).Where(p => p.Enabled).ToList();
        
        if (pools.Count == 0)
        {
            _logger.LogDebug("No enabled mining pools to check.");
            return;
        }

        _logger.LogInformation("Checking {Count} enabled pools", pools.Count);

        // Pools are checked one after another; the per-pool catch lets the remaining pools run if
        // one source or save fails.
        foreach (var pool in pools)
        {
            try
            {
                _logger.LogDebug("Checking pool {PoolId} ({Customer}) - Type: {Type}", 
                    pool.Id, pool.CustomerName, pool.Type);

                var source = _sourceFactory.GetSource(pool.Type);
                var status = await source.GetStatusAsync(pool, ct);

                // A null status skips detection, worker sync and history, and leaves LastUpdated
                // unchanged for that pool.
                if (status != null)
                {
                    // The detection call below has to run before AddHistoryAsync, otherwise the
                    // newest stored row would be this cycle's own reading and no change would be
                    // seen.
                    _logger.LogInformation("Pool {Customer}: {Hashrate:F2} TH/s, {Workers} workers", 
                        pool.CustomerName, status.Hashrate, status.ActiveWorkers);

                    // Detect dead miners BEFORE processing (compare with previous worker count)
                    await DetectDeadMinersAsync(repo, pool, status.ActiveWorkers, ct);

                    // A missing worker list only matters for pool types that return per-worker
                    // details; the warning does not stop the history save.
                    if (SupportsWorkerDetails(pool.Type))
                    {
                        if (status.ActiveWorkers > 0
                            && (status.Workers == null || status.Workers.Count == 0))
                        {
                            _logger.LogWarning(
                                "Pool {Customer} ({PoolId}) reported {WorkerCount} active workers but returned zero worker details",
                                pool.CustomerName,
                                pool.Id,
                                status.ActiveWorkers);
                        }
                    }

                    // Process workers if provided
                    if (status.Workers != null && status.Workers.Count > 0)
                    {
                        // Worker sync failures are caught inside ProcessWorkersAsync, so the
                        // history row and pool update below still happen.
                        await ProcessWorkersAsync(
                            repo,
                            pool,
                            status.Workers,
                            ct);
                    }

                    // Record history
                    var history = new PoolHistory
                    {
                        PoolId = pool.Id,
                        Timestamp = DateTime.UtcNow,
                        Hashrate = status.Hashrate,
                        ActiveWorkers = status.ActiveWorkers,
                        Status = status.Status
                    };
                    
                    // This row becomes the previous reading that the next cycle's dead-miner check
                    // compares against.
                    await repo.AddHistoryAsync(history);

                    // Update pool LastUpdated
                    pool.LastHashrate = status.Hashrate;
                    pool.LastUpdated = DateTime.UtcNow;
                    // LastHashrate and LastUpdated change only when the source returned a non-null
                    // status.
                    await repo.UpdatePoolAsync(pool);
                    
                    _logger.LogDebug("Pool {PoolId} updated successfully", pool.Id);
                }
                else
                {
                    _logger.LogWarning("Pool {PoolId} ({Customer}) returned null status", pool.Id, pool.CustomerName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check pool {PoolId} ({Customer})", pool.Id, pool.CustomerName);
            }
        }
    }

    /// <summary>
    /// Compares the current active worker count with the first stored history row for the pool. A
    /// drop of 2 or more, e.g. 10 -&gt; 7 (drop 3), looks up an enabled pool-scoped DeadMiner rule
    /// and stores an alert; a drop of 1, e.g. 10 -&gt; 9, or an unchanged count does nothing. Any
    /// rise, e.g. 7 -&gt; 8, sets ResolvedAt on every unresolved DeadMiner event for the pool.
    /// Errors are logged and swallowed so the caller's pool processing continues.
    /// </summary>
    private async Task DetectDeadMinersAsync(IPoolRepository repo, MiningPool pool, int currentWorkers, CancellationToken ct)
    {
        try
        {
            // Get previous history record to compare worker count
            var recentHistory = await repo.GetRecentHistoryAsync(pool.Id, 2);
            // With no history, as on a pool's first successful poll, there is nothing to compare
            // against.
            if (recentHistory.Count == 0)
            {
                _logger.LogDebug("No historical data for pool {PoolId}, skipping dead miner detection", pool.Id);
                return;
            }

            // Up to two rows are requested, but only the first one returned is used as the
            // previous reading.
            var previousRecord = recentHistory.First();
            int previousWorkers = previousRecord.ActiveWorkers;

            // Check if workers went offline
            if (currentWorkers < previousWorkers && previousWorkers - currentWorkers >= 2)
            {
                int workerDrop = previousWorkers - currentWorkers;
                
                _logger.LogWarning(
                    "Pool {Customer} ({PoolId}): {WorkerDrop} workers went offline ({Previous} -> {Current})",
                    pool.CustomerName, pool.Id, workerDrop, previousWorkers, currentWorkers);

                // Check if there's an active DeadMiner alert rule for this pool
                using var alertScope = _scopeFactory.CreateScope();
                // Alerts are read and written through a separate scope and database context, not
                // the repository passed in, and are saved on their own.
                var db = alertScope.ServiceProvider.GetRequiredService<TalraRaDbContext>();

                var rule = await db.AlertRules
                    .FirstOrDefaultAsync(r => 
                        r.Enabled && 
                        r.Type == AlertType.DeadMiner && 
                        r.Scope == RuleScope.Pool && 
                        r.TargetId == pool.Id, ct);

                // Without a matching rule the drop is only logged and no event is stored.
                if (rule != null)
                {
                    var activeMaintenance = await _maintenanceService.FindActiveWindowAsync(
                        MaintenanceScope.Pool,
                        pool.Id,
                        ct);
                    // With an active maintenance window the event is stored with IsSuppressed set,
                    // ResolvedAt equal to TriggeredAt, a "Suppressed:" message prefix and the
                    // window's name and reason; otherwise ResolvedAt stays null and the reason is
                    // empty.
                    var now = DateTime.UtcNow;

                    // Create alert event
                    var alert = new AlertEvent
                    {
                        RuleId = rule.Id,
                        TriggeredAt = now,
                        ResolvedAt = activeMaintenance == null ? null : now,
                        Message = activeMaintenance == null
                            ? $"{workerDrop} miner(s) went offline in pool '{pool.CustomerName}' ({previousWorkers} -> {currentWorkers} workers)"
                            : $"Suppressed: {workerDrop} miner(s) went offline in pool '{pool.CustomerName}' ({previousWorkers} -> {currentWorkers} workers)",
                        TriggerValue = workerDrop,
                        Scope = RuleScope.Pool,
                        TargetId = pool.Id,
                        Type = AlertType.DeadMiner,
                        IsSuppressed = activeMaintenance != null,
                        MaintenanceWindowId = activeMaintenance?.Id,
                        SuppressionReason = activeMaintenance == null
                            ? string.Empty
                            : $"{activeMaintenance.TargetName}: {activeMaintenance.Reason}",
                    };

                    db.AlertEvents.Add(alert);
                    await db.SaveChangesAsync(ct);

                    _logger.LogInformation(
                        "DeadMiner alert created for pool {Customer}: {WorkerDrop} workers offline",
                        pool.CustomerName, workerDrop);
                }
                else
                {
                    _logger.LogDebug("No DeadMiner alert rule configured for pool {Customer}", pool.CustomerName);
                }
            }
            else if (currentWorkers > previousWorkers)
            {
                // Workers came back online - resolve any existing DeadMiner alerts
                using var alertScope = _scopeFactory.CreateScope();
                // A rise of any size resolves events, and no rule lookup is made here, so events
                // are closed whether or not a rule is still enabled.
                var db = alertScope.ServiceProvider.GetRequiredService<TalraRaDbContext>();

                var activeAlerts = await db.AlertEvents
                    .Where(e => 
                        !e.IsResolved &&
                        e.Type == AlertType.DeadMiner && 
                        e.Scope == RuleScope.Pool && 
                        e.TargetId == pool.Id)
                    .ToListAsync(ct);

                // One log line is written per resolved event, each with the same counts.
                foreach (var alert in activeAlerts)
                {
                    alert.ResolvedAt = DateTime.UtcNow;
                    
                    _logger.LogInformation(
                        "DeadMiner alert resolved for pool {Customer}: workers recovered ({Previous} -> {Current})",
                        pool.CustomerName, previousWorkers, currentWorkers);
                }

                // The save is skipped when no unresolved event matched.
                if (activeAlerts.Count > 0)
                {
                    await db.SaveChangesAsync(ct);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting dead miners for pool {PoolId}", pool.Id);
        }
    }

    /// <summary>
    /// Polls one pool right away, outside the loop, with its own scope and no cancellation. It
    /// follows the loop's steps for status, warning, worker sync, history and pool update, but
    /// makes no dead-miner comparison; its history row then becomes the previous reading for the
    /// next cycle. A missing or disabled pool only logs and returns, and all errors are logged
    /// rather than thrown to the caller.
    /// </summary>
    public async Task PollSinglePoolAsync(int poolId)
    {
        _logger.LogInformation("Immediately polling pool {PoolId}", poolId);

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IPoolRepository>();

            var pool = await repo.GetPoolAsync(poolId);
            if (pool == null)
            {
                _logger.LogWarning("Pool {PoolId} not found for immediate poll", poolId);
                return;
            }

            if (!pool.Enabled)
            {
                _logger.LogDebug("Pool {PoolId} is disabled, skipping immediate poll", poolId);
                return;
            }

            _logger.LogDebug("Immediately checking pool {PoolId} ({Customer}) - Type: {Type}", 
                pool.Id, pool.CustomerName, pool.Type);

            var source = _sourceFactory.GetSource(pool.Type);
            // Passing CancellationToken.None means host shutdown cannot cut short a slow source
            // call here.
            var status = await source.GetStatusAsync(pool, CancellationToken.None);

            if (status != null)
            {
                _logger.LogInformation("Pool {Customer} immediate poll: {Hashrate:F2} TH/s, {Workers} workers", 
                    pool.CustomerName, status.Hashrate, status.ActiveWorkers);

                if (SupportsWorkerDetails(pool.Type))
                {
                    if (status.ActiveWorkers > 0
                        && (status.Workers == null || status.Workers.Count == 0))
                    {
                        _logger.LogWarning(
                            "Pool {Customer} ({PoolId}) immediate poll reported {WorkerCount} active workers but returned zero worker details",
                            pool.CustomerName,
                            pool.Id,
                            status.ActiveWorkers);
                    }
                }

                // Process workers if provided
                if (status.Workers != null && status.Workers.Count > 0)
                {
                    await ProcessWorkersAsync(
                        repo,
                        pool,
                        status.Workers,
                        CancellationToken.None);
                }

                // Record history
                var history = new PoolHistory
                {
                    PoolId = pool.Id,
                    Timestamp = DateTime.UtcNow,
                    Hashrate = status.Hashrate,
                    ActiveWorkers = status.ActiveWorkers,
                    Status = status.Status
                };
                
                await repo.AddHistoryAsync(history);

                // Update pool LastUpdated
                pool.LastHashrate = status.Hashrate;
                pool.LastUpdated = DateTime.UtcNow;
                await repo.UpdatePoolAsync(pool);
                
                _logger.LogDebug("Pool {PoolId} updated successfully via immediate poll", pool.Id);
            }
            else
            {
                _logger.LogWarning("Pool {PoolId} ({Customer}) returned null status on immediate poll", pool.Id, pool.CustomerName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to immediately poll pool {PoolId}", poolId);
        }
    }

    /// <summary>
    /// Hands the fetched workers to the repository's sync with one UTC timestamp for the whole
    /// batch and logs how long the call took. Errors are logged and swallowed so the caller still
    /// saves history and updates the pool.
    /// </summary>
    private async Task ProcessWorkersAsync(IPoolRepository repo, MiningPool pool, 
        List<WorkerDto> currentWorkers, CancellationToken ct)
    {
        try
        {
            var syncStopwatch = System.Diagnostics.Stopwatch.StartNew();
            var fetchedAt = DateTime.UtcNow;
            await repo.SyncWorkersAsync(pool, currentWorkers, fetchedAt, ct);
            syncStopwatch.Stop();

            _logger.LogDebug(
                "Worker sync request finished for pool {PoolId} ({Customer}) with {WorkerCount} workers in {ElapsedMs} ms",
                pool.Id,
                pool.CustomerName,
                currentWorkers.Count,
                syncStopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing workers for pool {PoolId}", pool.Id);
        }
    }
    /// <summary>
    /// Lists the four pool types expected to return per-worker details; the result only decides
    /// whether an empty worker list triggers a warning.
    /// </summary>
    private static bool SupportsWorkerDetails(MiningPoolType type)
    {
        return type == MiningPoolType.Antpool 
            || type == MiningPoolType.ViaBtc 
            || type == MiningPoolType.F2pool
            || type == MiningPoolType.Crusio;
    }
}
