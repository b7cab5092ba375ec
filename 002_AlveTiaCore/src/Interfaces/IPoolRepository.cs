/*
 * Stores mining pools, pool history, workers, zones and worker-zone assignment rules. Pools and
 * workers have add, update and lookup methods. History feeds hashrate queries and latest-state
 * lookups. SyncWorkersAsync takes a fetched worker list together with the time it was observed.
 * Assignment rules can be previewed or applied, and both return a WorkerZoneAssignmentPreview.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IPoolRepository
{
    // Pool Management
    Task<List<MiningPool>> GetPoolsAsync();
    Task<MiningPool?> GetPoolAsync(int id);
    Task AddPoolAsync(MiningPool pool);
    Task UpdatePoolAsync(MiningPool pool);
    Task DeletePoolAsync(int id);

    // State & History
    Task AddHistoryAsync(PoolHistory history);
    Task<List<DataPoint>> GetPoolHashrateHistoryAsync(int poolId, DateTime start, DateTime endTime);
    
    // Latest State
    Task<PoolHistory?> GetLatestHistoryAsync(int poolId);
    Task<List<PoolHistory>> GetRecentHistoryAsync(int poolId, int count);

    // Aggregates
    Task<double> GetTotalHashrateAsync();

    /// <summary>
    /// The caller supplies observedAt alongside the pool and the worker list.
    /// </summary>
    Task SyncWorkersAsync(MiningPool pool, IReadOnlyList<WorkerDto> workers, DateTime observedAt, CancellationToken ct);

    // Worker Management
    Task<List<Worker>> GetWorkersAsync(int poolId);
    /// <summary>
    /// A single worker is identified by its pool id plus its name.
    /// </summary>
    Task<Worker?> GetWorkerAsync(int poolId, string name);
    Task AddWorkerAsync(Worker worker);
    Task UpdateWorkerAsync(Worker worker);
    Task<List<WorkerZoneAssignmentRule>> GetWorkerZoneAssignmentRulesAsync(int poolId);
    /// <summary>
    /// Saving returns a WorkerZoneAssignmentRule, so the stored form of the rule is handed back to
    /// the caller.
    /// </summary>
    Task<WorkerZoneAssignmentRule> SaveWorkerZoneAssignmentRuleAsync(WorkerZoneAssignmentRule rule);
    Task DeleteWorkerZoneAssignmentRuleAsync(int ruleId);
    /// <summary>
    /// Preview and apply share the same input and result types, so a preview can be shown before
    /// the same rule is applied.
    /// </summary>
    Task<WorkerZoneAssignmentPreview> PreviewWorkerZoneAssignmentRuleAsync(WorkerZoneAssignmentRule rule);
    Task<WorkerZoneAssignmentPreview> ApplyWorkerZoneAssignmentRuleAsync(WorkerZoneAssignmentRule rule);
    Task<List<Worker>> GetAllWorkersAsync();

    // Zones
    Task<List<Zone>> GetAllZonesAsync();
    Task<Zone?> GetZoneByNameAsync(string name);
}
