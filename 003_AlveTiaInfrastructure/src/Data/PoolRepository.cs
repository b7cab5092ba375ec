using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using AlveTia.Core.Helpers;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.Infrastructure.Data;

/// <summary>
/// Pool repository backed by Entity Framework Core. Every call opens its own short-lived context,
/// so returned entities are detached; reads do not track. Names of workers and zones are matched
/// case-insensitively on the client (OrdinalIgnoreCase), because SQLite's own case folding covers
/// ASCII only.
/// </summary>
public class PoolRepository : IPoolRepository
{
    // An IPv4 address written with x for the dots, as in "10x0x1x25" or "rig-10x0x1x25"; the
    // digit look-arounds stop a longer digit run from being cut into an octet.
    private static readonly Regex s_compactIp = new(
        @"(?<![0-9])([0-9]{1,3})x([0-9]{1,3})x([0-9]{1,3})x([0-9]{1,3})(?![0-9])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;

    public PoolRepository(IDbContextFactory<TalraRaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<List<MiningPool>> GetPoolsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.MiningPools.AsNoTracking()
            .OrderBy(pool => pool.CustomerName)
            .ThenBy(pool => pool.Id)
            .ToListAsync();
    }

    public async Task<MiningPool?> GetPoolAsync(int id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.MiningPools.AsNoTracking().FirstOrDefaultAsync(pool => pool.Id == id);
    }

    public async Task AddPoolAsync(MiningPool pool)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.MiningPools.Add(pool);
        await context.SaveChangesAsync();
    }

    public async Task UpdatePoolAsync(MiningPool pool)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Update marks every column as modified, so the whole pool row is written.
        context.MiningPools.Update(pool);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Deletes the pool together with its history, workers and zone rules, in one transaction.
    /// An unknown id deletes nothing.
    /// </summary>
    public async Task DeletePoolAsync(int id)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        await using var transaction = await context.Database.BeginTransactionAsync();
        await context.PoolHistories.Where(history => history.PoolId == id).ExecuteDeleteAsync();
        await context.Workers.Where(worker => worker.PoolId == id).ExecuteDeleteAsync();
        await context.WorkerZoneAssignmentRules.Where(rule => rule.PoolId == id).ExecuteDeleteAsync();
        await context.MiningPools.Where(pool => pool.Id == id).ExecuteDeleteAsync();
        await transaction.CommitAsync();
    }

    public async Task AddHistoryAsync(PoolHistory history)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.PoolHistories.Add(history);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Returns the pool's hashrate points with start &lt;= Timestamp &lt;= endTime, oldest first.
    /// </summary>
    public async Task<List<DataPoint>> GetPoolHashrateHistoryAsync(int poolId, DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.PoolHistories.AsNoTracking()
            .Where(history => history.PoolId == poolId && history.Timestamp >= start && history.Timestamp <= endTime)
            .OrderBy(history => history.Timestamp)
            .ThenBy(history => history.Id)
            .Select(history => new DataPoint { Timestamp = history.Timestamp, Value = history.Hashrate })
            .ToListAsync();
    }

    public async Task<PoolHistory?> GetLatestHistoryAsync(int poolId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await NewestFirst(context, poolId).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Returns the newest count entries, newest first (callers take First() as the latest
    /// reading). A count of zero or less returns an empty list.
    /// </summary>
    public async Task<List<PoolHistory>> GetRecentHistoryAsync(int poolId, int count)
    {
        if (count <= 0)
        {
            // A negative Take would become SQLite's LIMIT -1, which means no limit at all.
            return [];
        }

        await using var context = await _contextFactory.CreateDbContextAsync();
        return await NewestFirst(context, poolId).Take(count).ToListAsync();
    }

    /// <summary>Sums LastHashrate over enabled pools; disabled pools are left out.</summary>
    public async Task<double> GetTotalHashrateAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.MiningPools.Where(pool => pool.Enabled).SumAsync(pool => pool.LastHashrate);
    }

    /// <summary>
    /// Matches the pool's stored workers to the reported ones by name, ignoring case. Reported
    /// workers not yet stored are added; matched ones take the reported hashrate and status with
    /// LastSeen = observedAt; stored workers missing from the report become Offline and keep their
    /// LastSeen. Everything is saved in one SaveChanges.
    /// </summary>
    public async Task SyncWorkersAsync(MiningPool pool, IReadOnlyList<WorkerDto> workers, DateTime observedAt, CancellationToken ct)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var stored = await context.Workers.Where(worker => worker.PoolId == pool.Id).ToListAsync(ct);
        var byName = new Dictionary<string, Worker>(StringComparer.OrdinalIgnoreCase);
        foreach (var worker in stored)
        {
            // Should two stored workers differ only by case, the first one takes the updates.
            byName.TryAdd(worker.Name, worker);
        }

        var seen = new HashSet<Worker>();
        foreach (var dto in workers)
        {
            if (!byName.TryGetValue(dto.Name, out var worker))
            {
                // Kept in the map, so a name reported twice adds one worker, not two.
                worker = new Worker { PoolId = pool.Id, Name = dto.Name };
                context.Workers.Add(worker);
                byName.Add(dto.Name, worker);
            }

            worker.Hashrate = dto.Hashrate;
            worker.Status = dto.Status;
            worker.LastSeen = observedAt;
            seen.Add(worker);
        }

        foreach (var worker in stored.Where(worker => !seen.Contains(worker)))
        {
            worker.Status = WorkerStatus.Offline;
        }

        await context.SaveChangesAsync(ct);
    }

    public async Task<List<Worker>> GetWorkersAsync(int poolId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Workers.AsNoTracking()
            .Where(worker => worker.PoolId == poolId)
            .OrderBy(worker => worker.Name)
            .ToListAsync();
    }

    /// <summary>Finds a worker of the pool by name, ignoring case; null when there is none.</summary>
    public async Task<Worker?> GetWorkerAsync(int poolId, string name)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var workers = await context.Workers.AsNoTracking().Where(worker => worker.PoolId == poolId).ToListAsync();
        return workers.FirstOrDefault(worker => string.Equals(worker.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public async Task AddWorkerAsync(Worker worker)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.Workers.Add(worker);
        await context.SaveChangesAsync();
    }

    public async Task UpdateWorkerAsync(Worker worker)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.Workers.Update(worker);
        await context.SaveChangesAsync();
    }

    public async Task<List<WorkerZoneAssignmentRule>> GetWorkerZoneAssignmentRulesAsync(int poolId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.WorkerZoneAssignmentRules.AsNoTracking()
            .Where(rule => rule.PoolId == poolId)
            .OrderBy(rule => rule.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Inserts the rule when its Id is 0 and updates it otherwise; returns the same rule, which
    /// carries its generated Id after an insert.
    /// </summary>
    public async Task<WorkerZoneAssignmentRule> SaveWorkerZoneAssignmentRuleAsync(WorkerZoneAssignmentRule rule)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        if (rule.Id == 0)
        {
            context.WorkerZoneAssignmentRules.Add(rule);
        }
        else
        {
            context.WorkerZoneAssignmentRules.Update(rule);
        }

        await context.SaveChangesAsync();
        return rule;
    }

    public async Task DeleteWorkerZoneAssignmentRuleAsync(int ruleId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        await context.WorkerZoneAssignmentRules.Where(rule => rule.Id == ruleId).ExecuteDeleteAsync();
    }

    /// <summary>
    /// Reports, without saving, which of the rule's pool workers it matches and which would move
    /// to rule.ZoneId. Workers already in that zone count as matched but not assigned; with
    /// AssignUnassignedOnly, matched workers in another zone are skipped.
    /// </summary>
    /// <exception cref="ArgumentException">A CompactIpWithX bound is not an IPv4 address.</exception>
    public async Task<WorkerZoneAssignmentPreview> PreviewWorkerZoneAssignmentRuleAsync(WorkerZoneAssignmentRule rule)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var workers = await context.Workers.AsNoTracking().Where(worker => worker.PoolId == rule.PoolId).ToListAsync();
        return Evaluate(rule, workers, out _);
    }

    /// <summary>
    /// Makes the change PreviewWorkerZoneAssignmentRuleAsync reports and returns the same figures.
    /// </summary>
    /// <exception cref="ArgumentException">A CompactIpWithX bound is not an IPv4 address.</exception>
    public async Task<WorkerZoneAssignmentPreview> ApplyWorkerZoneAssignmentRuleAsync(WorkerZoneAssignmentRule rule)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var workers = await context.Workers.Where(worker => worker.PoolId == rule.PoolId).ToListAsync();
        var preview = Evaluate(rule, workers, out var toAssign);
        foreach (var worker in toAssign)
        {
            worker.ZoneId = rule.ZoneId;
        }

        await context.SaveChangesAsync();
        return preview;
    }

    public async Task<List<Worker>> GetAllWorkersAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Workers.AsNoTracking()
            .OrderBy(worker => worker.PoolId)
            .ThenBy(worker => worker.Name)
            .ToListAsync();
    }

    public async Task<List<Zone>> GetAllZonesAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var zones = await context.Zones.AsNoTracking().ToListAsync();
        return ZoneOrdering.SortForDisplay(zones).ToList();
    }

    /// <summary>Finds a zone by name, ignoring case; null when there is none.</summary>
    public async Task<Zone?> GetZoneByNameAsync(string name)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var zones = await context.Zones.AsNoTracking().OrderBy(zone => zone.Id).ToListAsync();
        return zones.FirstOrDefault(zone => string.Equals(zone.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private static IQueryable<PoolHistory> NewestFirst(TalraRaDbContext context, int poolId)
        => context.PoolHistories.AsNoTracking()
            .Where(history => history.PoolId == poolId)
            .OrderByDescending(history => history.Timestamp)
            .ThenByDescending(history => history.Id);

    /// <summary>
    /// Works out what the rule does to the given workers; toAssign holds the workers whose ZoneId
    /// would change. Names are listed in natural order.
    /// </summary>
    private static WorkerZoneAssignmentPreview Evaluate(
        WorkerZoneAssignmentRule rule,
        IEnumerable<Worker> workers,
        out List<Worker> toAssign)
    {
        Func<string, bool> matches = rule.ParserPreset switch
        {
            WorkerZoneParserPreset.RawNameRange => name =>
                ZoneOrdering.CompareNaturalNames(name, rule.RangeStart) >= 0
                && ZoneOrdering.CompareNaturalNames(name, rule.RangeEnd) <= 0,
            WorkerZoneParserPreset.CompactIpWithX => CompactIpMatcher(rule),
            _ => throw new ArgumentOutOfRangeException(nameof(rule), rule.ParserPreset, "Unknown parser preset."),
        };

        var preview = new WorkerZoneAssignmentPreview();
        toAssign = [];
        var matched = workers
            .Where(worker => matches(worker.Name))
            .OrderBy(worker => worker.Name, Comparer<string>.Create(ZoneOrdering.CompareNaturalNames));
        foreach (var worker in matched)
        {
            preview.MatchedWorkerNames.Add(worker.Name);
            if (worker.ZoneId == rule.ZoneId)
            {
                continue;
            }

            if (worker.ZoneId is not null && rule.ConflictBehavior == WorkerZoneConflictBehavior.AssignUnassignedOnly)
            {
                preview.SkippedCount++;
                continue;
            }

            toAssign.Add(worker);
        }

        preview.MatchedCount = preview.MatchedWorkerNames.Count;
        preview.AssignedCount = toAssign.Count;
        return preview;
    }

    private static Func<string, bool> CompactIpMatcher(WorkerZoneAssignmentRule rule)
    {
        var start = ParseIpv4(rule.RangeStart, nameof(rule.RangeStart));
        var end = ParseIpv4(rule.RangeEnd, nameof(rule.RangeEnd));
        return name =>
        {
            // The first run of four octets that are each at most 255 is the worker's address.
            foreach (Match match in s_compactIp.Matches(name))
            {
                if (TryToAddress(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value, match.Groups[4].Value, out var address))
                {
                    return address >= start && address <= end;
                }
            }

            return false;
        };
    }

    /// <summary>Reads a dotted IPv4 address such as 10.0.1.25 as a number, for range checks.</summary>
    private static uint ParseIpv4(string value, string boundName)
    {
        var parts = value.Trim().Split('.');
        if (parts.Length == 4
            && parts.All(part => part.Length is > 0 and <= 3 && part.All(char.IsAsciiDigit))
            && TryToAddress(parts[0], parts[1], parts[2], parts[3], out var address))
        {
            return address;
        }

        throw new ArgumentException($"{boundName} '{value}' is not an IPv4 address such as 10.0.1.25.", boundName);
    }

    private static bool TryToAddress(string a, string b, string c, string d, out uint address)
    {
        address = 0;
        foreach (var octet in new[] { a, b, c, d })
        {
            var number = int.Parse(octet, System.Globalization.CultureInfo.InvariantCulture);
            if (number > 255)
            {
                return false;
            }

            address = (address << 8) | (uint)number;
        }

        return true;
    }
}
