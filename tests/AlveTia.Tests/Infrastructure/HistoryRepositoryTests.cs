/*
 * Exercises HistoryRepository against a TestDatabase seeded for each test. The constructor sets up
 * a three-level zone chain, a separate root zone and one device in each. Each test then adds
 * Sample5s or Rollup1m rows timed as offsets from a fixed UTC instant. Power and voltage queries
 * are checked as lists of timestamp and value pairs, and energy queries as totals. Deletion is
 * checked by reading the tables back through a new context.
 */
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Tests.Infrastructure;

public class HistoryRepositoryTests : IDisposable
{
    /// <summary>
    /// Fixed UTC origin, so every seeded timestamp and every expected point is an exact offset from
    /// it.
    /// </summary>
    private static readonly DateTime s_t0 = new(2024, 5, 30, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own database
    /// and seeds never carry over.
    /// </summary>
    private readonly TestDatabase _database = new();

    /// <summary>
    /// Device 10 sits in root zone 1, device 11 in the deepest zone 3 and device 12 in the
    /// unrelated zone 4, so zone queries show whether descendant zones are included.
    /// </summary>
    public HistoryRepositoryTests()
    {
        // Zone 3 sits below zone 2, which sits below zone 1; zone 4 is a separate root.
        _database.Seed(
            new Zone { Id = 1, Name = "Hall" },
            new Zone { Id = 2, Name = "Row", ParentZoneId = 1 },
            new Zone { Id = 3, Name = "Rack", ParentZoneId = 2 },
            new Zone { Id = 4, Name = "Office" },
            new Device { Id = 10, Name = "A", ZoneId = 1 },
            new Device { Id = 11, Name = "B", ZoneId = 3 },
            new Device { Id = 12, Name = "C", ZoneId = 4 });
    }

    public void Dispose() => _database.Dispose();

    private HistoryRepository Repository => _database.Get<HistoryRepository>();

    /// <summary>
    /// Builds a sample offset in seconds from the origin; the three phase voltages default to zero,
    /// which the voltage queries treat as absent.
    /// </summary>
    private static Sample5s Sample(int deviceId, double seconds, double watts, double va = 0, double vb = 0, double vc = 0)
        => new() { DeviceId = deviceId, Timestamp = s_t0.AddSeconds(seconds), WattsTotal = watts, VoltsA = va, VoltsB = vb, VoltsC = vc };

    private static Rollup1m Rollup(int deviceId, int minute, double wh)
        => new() { DeviceId = deviceId, Timestamp = s_t0.AddMinutes(minute), WhTotal = wh };

    /// <summary>
    /// Flattens points into tuples so Assert.Equal compares whole sequences by value.
    /// </summary>
    private static (DateTime, double)[] Points(List<DataPoint> points)
        => points.Select(p => (p.Timestamp, p.Value)).ToArray();

    [Fact]
    public async Task History_CoversTheDeviceTheZoneTreeAndTheSiteWithinTheRange()
    {
        // Device 10 has 999 W samples 5 s before and 5 s after the range that must not appear,
        // while the samples at 0 and 10 s show that both ends are inclusive.
        _database.Seed(
            Sample(10, 10, 100), Sample(10, -5, 999), Sample(10, 15, 999),
            Sample(10, 0, 100), Sample(11, 0, 20), Sample(12, 0, 3));
        var end = s_t0.AddSeconds(10);

        Assert.Equal(new[] { (s_t0, 100.0), (end, 100.0) }, Points(await Repository.GetDeviceHistoryAsync(10, s_t0, end)));
        // Zone 1 sums device 10 with device 11 from zone 3, two levels down: 100 + 20 = 120 at the
        // origin, but only 100 at the end, where device 11 has no sample.
        Assert.Equal(new[] { (s_t0, 120.0), (end, 100.0) }, Points(await Repository.GetZoneHistoryAsync(1, s_t0, end)));
        // Zone 2 reaches only device 11 through zone 3, so device 10 in its parent zone is left
        // out.
        Assert.Equal(new[] { (s_t0, 20.0) }, Points(await Repository.GetZoneHistoryAsync(2, s_t0, end)));
        // The site adds device 12 from the separate root: 100 + 20 + 3 = 123.
        Assert.Equal(new[] { (s_t0, 123.0), (end, 100.0) }, Points(await Repository.GetSiteHistoryAsync(s_t0, end)));
    }

    [Fact]
    public async Task SlotSums_AddEachDevicesLastSampleInTheFiveSecondSlot()
    {
        // Slot 0 to 5 s holds device 10 at 0.4 s and 3 s and device 11 at 1.2 s; slot 5 to 10 s
        // holds device 10 at 5.1 s and device 12 at 9.9 s.
        _database.Seed(
            Sample(10, 0.4, 100), Sample(10, 3, 150), Sample(11, 1.2, 50),
            Sample(10, 5.1, 300), Sample(12, 9.9, 7));

        // Device 10's 150 W replaces its earlier 100 W, so slot 0 is 150 + 50 = 200 and slot 5 is
        // 300 + 7 = 307, each stamped at the slot start.
        var expected = new[] { (s_t0, 200.0), (s_t0.AddSeconds(5), 307.0) };
        Assert.Equal(expected, Points(await Repository.GetSiteHistoryAsync(s_t0, s_t0.AddMinutes(1))));
        // Zone 1 ending at 4 s gets only slot 0, with the same 200, because device 12 is outside
        // the zone.
        Assert.Equal(expected.Take(1), Points(await Repository.GetZoneHistoryAsync(1, s_t0, s_t0.AddSeconds(4))));
    }

    [Fact]
    public async Task Voltage_AveragesNonZeroPhasesAndSkipsSamplesWithNone()
    {
        // Device 10's second sample has every phase at zero and is skipped; device 11 has two
        // non-zero phases and device 12 has three, all inside one 5-second slot.
        _database.Seed(
            Sample(10, 0, 0, 240), Sample(10, 1, 0), Sample(11, 2, 0, 230, 0, 232), Sample(12, 3, 0, 200, 200, 200));
        var end = s_t0.AddSeconds(4);

        Assert.Equal(new[] { (s_t0, 240.0) }, Points(await Repository.GetDeviceVoltageHistoryAsync(10, s_t0, end)));
        // Each sample is averaged over its non-zero phases first, then the samples are averaged:
        // (240 + 231) / 2 = 235.5, not the pooled 234.
        Assert.Equal(new[] { (s_t0, 235.5) }, Points(await Repository.GetZoneVoltageHistoryAsync(1, s_t0, end)));
        // The site brings in device 12's 200: (240 + 231 + 200) / 3.
        Assert.Equal(new[] { (s_t0, 671.0 / 3) }, Points(await Repository.GetSiteVoltageHistoryAsync(s_t0, end)));
    }

    [Fact]
    public async Task Energy_SumsRollupWattHoursOverAnInclusiveRange()
    {
        // The rollups at minutes -1 and 2 carry 1000 Wh each and lie just outside the range;
        // minutes 0 and 1 are its two ends.
        _database.Seed(Rollup(10, -1, 1000), Rollup(10, 0, 10), Rollup(10, 1, 20), Rollup(10, 2, 1000), Rollup(11, 1, 5));
        var end = s_t0.AddMinutes(1);

        // Device 10 gives 10 + 20 = 30 Wh, compared to six decimals; the site adds device 11's 5
        // Wh for 35.
        Assert.Equal(30, await Repository.GetTotalEnergyAsync(10, s_t0, end), 6);
        Assert.Equal(35, await Repository.GetSiteEnergyAsync(s_t0, end), 6);
        // A range with no rollups gives zero.
        Assert.Equal(0, await Repository.GetSiteEnergyAsync(s_t0.AddHours(1), s_t0.AddHours(2)));
    }

    [Fact]
    public async Task DeleteDeviceHistory_RemovesOnlyThatDevicesSamplesAndRollups()
    {
        _database.Seed(Sample(10, 0, 1), Sample(11, 0, 2), Rollup(10, 0, 1), Rollup(11, 0, 2));

        await Repository.DeleteDeviceHistoryAsync(10);

        // Reads the tables back through a new context after the delete.
        using var db = _database.CreateContext();
        Assert.Equal(11, Assert.Single(db.Samples5s).DeviceId);
        Assert.Equal(11, Assert.Single(db.Rollups1m).DeviceId);
    }
}
