/*
 * Checks PoolRepository on a TestDatabase. It covers syncing a pool's worker list, newest-first
 * pool history, the summed hashrate of enabled pools, and rules that assign workers to a zone by a
 * name range or an address range. Writes go through the repository, and StoredWorkers reads the
 * outcome back with a new context. The rule theory runs preview and then apply on the same rule
 * and data. Preview must leave the table untouched while reporting the same names and counts that
 * apply then saves.
 */
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Tests.Infrastructure;

public class PoolRepositoryTests : IDisposable
{
    private static readonly DateTime s_t0 = new(2024, 5, 30, 12, 0, 0, DateTimeKind.Utc);
    private readonly TestDatabase _database = new();

    public void Dispose() => _database.Dispose();

    private PoolRepository Repository => _database.Get<PoolRepository>();

    /// <summary>
    /// Keyed by name; ToDictionary throws on a repeated name, so a duplicate row from the sync
    /// would fail the test.
    /// </summary>
    private Dictionary<string, Worker> StoredWorkers()
    {
        using var db = _database.CreateContext();
        return db.Workers.ToDictionary(worker => worker.Name);
    }

    [Fact]
    public async Task SyncWorkers_AddsNewUpdatesSeenByNameAnyCaseAndMarksMissingOffline()
    {
        _database.Seed(
            new MiningPool { Id = 1, CustomerName = "Acme" },
            new Worker { PoolId = 1, Name = "rig-a", Hashrate = 100, Status = WorkerStatus.Online, LastSeen = s_t0 },
            new Worker { PoolId = 1, Name = "rig-b", Hashrate = 100, Status = WorkerStatus.Online, LastSeen = s_t0 });
        var observedAt = s_t0.AddMinutes(1);

        // Only the pool's Id is set on the argument, and "RIG-A" differs from the stored name only
        // in case.
        await Repository.SyncWorkersAsync(
            new MiningPool { Id = 1 },
            [
                new WorkerDto { Name = "RIG-A", Hashrate = 110, Status = WorkerStatus.Online },
                new WorkerDto { Name = "rig-c", Hashrate = 90, Status = WorkerStatus.Dead },
            ],
            observedAt,
            CancellationToken.None);

        var workers = StoredWorkers();
        Assert.Equal(["rig-a", "rig-b", "rig-c"], workers.Keys.Order());
        // rig-a keeps its stored lower-case name but takes the new hashrate and the observation
        // time.
        Assert.Equal((110d, WorkerStatus.Online, observedAt), (workers["rig-a"].Hashrate, workers["rig-a"].Status, workers["rig-a"].LastSeen));
        // rig-b is missing from the list, so it goes Offline and keeps its old LastSeen.
        Assert.Equal((WorkerStatus.Offline, s_t0), (workers["rig-b"].Status, workers["rig-b"].LastSeen));
        // rig-c is added under pool 1 with its reported status.
        Assert.Equal((1, 90d, WorkerStatus.Dead, observedAt), (workers["rig-c"].PoolId, workers["rig-c"].Hashrate, workers["rig-c"].Status, workers["rig-c"].LastSeen));
    }

    [Fact]
    public async Task RecentAndLatestHistory_TakeTheNewestRowsOfThePoolNewestFirst()
    {
        // Seeded out of order, with pool 2's row newer than any of pool 1's.
        _database.Seed(
            new PoolHistory { PoolId = 1, Timestamp = s_t0.AddMinutes(2) },
            new PoolHistory { PoolId = 1, Timestamp = s_t0 },
            new PoolHistory { PoolId = 1, Timestamp = s_t0.AddMinutes(3) },
            new PoolHistory { PoolId = 1, Timestamp = s_t0.AddMinutes(1) },
            new PoolHistory { PoolId = 2, Timestamp = s_t0.AddMinutes(9) });

        var recent = await Repository.GetRecentHistoryAsync(1, 2);
        var latest = await Repository.GetLatestHistoryAsync(1);

        // The newest two rows of pool 1 are minutes 3 and 2; pool 2's minute 9 is ignored.
        Assert.Equal([s_t0.AddMinutes(3), s_t0.AddMinutes(2)], recent.Select(history => history.Timestamp));
        Assert.Equal(s_t0.AddMinutes(3), latest?.Timestamp);
    }

    [Fact]
    public async Task TotalHashrate_SumsLastHashrateOfEnabledPoolsOnly()
    {
        _database.Seed(
            new MiningPool { CustomerName = "A", LastHashrate = 100, Enabled = true },
            new MiningPool { CustomerName = "B", LastHashrate = 50.5, Enabled = true },
            new MiningPool { CustomerName = "C", LastHashrate = 1000, Enabled = false });

        // 100 + 50.5; the disabled pool's 1000 is left out.
        Assert.Equal(150.5, await Repository.GetTotalHashrateAsync());
    }

    /// <summary>
    /// Pool 1 holds names for both presets. Zone 1 is the rule's zone; rig10 and rig-10x0x1x25
    /// already sit in zone 2, rig5 already in zone 1. Natural order puts rig10 after rig9 and
    /// address order puts 10.0.1.9 before 10.0.1.30, where plain string order would not.
    /// </summary>
    [Theory]
    [InlineData(WorkerZoneParserPreset.RawNameRange, "rig2", "rig10", WorkerZoneConflictBehavior.AssignUnassignedOnly,
        "rig2,rig5,rig9,rig10", "rig2,rig9", 1)]
    [InlineData(WorkerZoneParserPreset.RawNameRange, "rig2", "rig10", WorkerZoneConflictBehavior.OverwriteExisting,
        "rig2,rig5,rig9,rig10", "rig2,rig9,rig10", 0)]
    [InlineData(WorkerZoneParserPreset.CompactIpWithX, "10.0.1.5", "10.0.1.30", WorkerZoneConflictBehavior.AssignUnassignedOnly,
        "10x0x1x9,rig-10x0x1x25", "10x0x1x9", 1)]
    [InlineData(WorkerZoneParserPreset.CompactIpWithX, "10.0.1.5", "10.0.1.30", WorkerZoneConflictBehavior.OverwriteExisting,
        "10x0x1x9,rig-10x0x1x25", "10x0x1x9,rig-10x0x1x25", 0)]
    public async Task ZoneRule_PreviewReportsWithoutSavingAndApplySavesTheSame(
        WorkerZoneParserPreset preset, string start, string end, WorkerZoneConflictBehavior behavior,
        string matched, string assigned, int skipped)
    {
        // Names map to their starting ZoneId; rig1, rig11, 10x0x1x4 and 10x0x1x200 lie outside
        // both ranges and must stay unmatched.
        var seeded = new Dictionary<string, int?>
        {
            ["rig1"] = null, ["rig2"] = null, ["rig5"] = 1, ["rig9"] = null, ["rig10"] = 2, ["rig11"] = null,
            ["10x0x1x9"] = null, ["rig-10x0x1x25"] = 2, ["10x0x1x200"] = null, ["10x0x1x4"] = null,
        };
        _database.Seed(seeded.Select(pair => (object)new Worker { PoolId = 1, Name = pair.Key, ZoneId = pair.Value }).ToArray());
        var rule = new WorkerZoneAssignmentRule
        {
            PoolId = 1, ZoneId = 1, ParserPreset = preset, RangeStart = start, RangeEnd = end, ConflictBehavior = behavior,
        };
        var assignedNames = assigned.Split(',');

        var preview = await Repository.PreviewWorkerZoneAssignmentRuleAsync(rule);
        // Preview must leave every ZoneId as seeded.
        Assert.Equal(seeded, StoredWorkers().ToDictionary(pair => pair.Key, pair => pair.Value.ZoneId));
        var applied = await Repository.ApplyWorkerZoneAssignmentRuleAsync(rule);

        foreach (var result in new[] { preview, applied })
        {
            // Matched names come back in the natural or address order listed in the case.
            Assert.Equal(matched.Split(','), result.MatchedWorkerNames);
            // In the first case rig2, rig5, rig9 and rig10 match. rig5 is already in zone 1, so it
            // is neither assigned nor skipped, and rig10 in zone 2 is skipped: 4 matched, 2
            // assigned, 1 skipped. Overwriting moves rig10 as well: 3 assigned, 0 skipped.
            Assert.Equal((matched.Split(',').Length, assignedNames.Length, skipped), (result.MatchedCount, result.AssignedCount, result.SkippedCount));
        }

        // Only the assigned names move to zone 1; all others, skipped or unmatched, keep their
        // seeded zone.
        var expected = seeded.ToDictionary(pair => pair.Key, pair => assignedNames.Contains(pair.Key) ? 1 : pair.Value);
        Assert.Equal(expected, StoredWorkers().ToDictionary(pair => pair.Key, pair => pair.Value.ZoneId));
    }
}
