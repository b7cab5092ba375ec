using Microsoft.EntityFrameworkCore;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;

namespace AlveTia.Infrastructure.Data;

/// <summary>
/// Stored telemetry and market history: device samples and minute rollups, the zone and site
/// series built from them, weather, environment, prices and negative price events. Each call
/// opens its own short-lived context, and reads are not tracked. Every range is inclusive at both
/// ends, and timestamps are compared as stored (UTC by convention), with no conversion.
/// </summary>
public class HistoryRepository : IHistoryRepository
{
    /// <summary>Samples of different devices never share exact timestamps, so zone and site
    /// series line them up in slots of this length.</summary>
    private static readonly long s_slotTicks = TimeSpan.FromSeconds(5).Ticks;

    private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;

    public HistoryRepository(IDbContextFactory<TalraRaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>The device's power (WattsTotal) per 5-second sample, in time order.</summary>
    public async Task<List<DataPoint>> GetDeviceHistoryAsync(int deviceId, DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await SamplesInRange(context, start, endTime)
            .Where(s => s.DeviceId == deviceId)
            .Select(s => new DataPoint { Timestamp = s.Timestamp, Value = s.WattsTotal })
            .ToListAsync();
    }

    /// <summary>
    /// The power of the zone and of all its sub-zones, at any depth: per 5-second slot, the sum of
    /// each device's last sample in that slot.
    /// </summary>
    public async Task<List<DataPoint>> GetZoneHistoryAsync(int zoneId, DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var deviceIds = await ZoneDeviceIdsAsync(context, zoneId);
        var readings = await PowerReadingsAsync(SamplesInRange(context, start, endTime).Where(s => deviceIds.Contains(s.DeviceId)));
        return CombineBySlot(readings, values => values.Sum());
    }

    /// <summary>The site's power: per 5-second slot, the sum of each device's last sample in it.</summary>
    public async Task<List<DataPoint>> GetSiteHistoryAsync(DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var readings = await PowerReadingsAsync(SamplesInRange(context, start, endTime));
        return CombineBySlot(readings, values => values.Sum());
    }

    public async Task AddSamplesBatchAsync(IEnumerable<Sample5s> samples, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        context.Samples5s.AddRange(samples);
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task AddEffectivePowerSamplesBatchAsync(IEnumerable<EffectivePowerSample> samples, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        context.EffectivePowerSamples.AddRange(samples);
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task AddSampleAsync(Sample5s sample)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.Samples5s.Add(sample);
        await context.SaveChangesAsync();
    }

    public async Task AddRollupAsync(Rollup1m rollup)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.Rollups1m.Add(rollup);
        await context.SaveChangesAsync();
    }

    public async Task<List<Sample5s>> GetRawSamplesAsync(int deviceId, DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await SamplesInRange(context, start, endTime)
            .Where(s => s.DeviceId == deviceId)
            .ToListAsync();
    }

    public async Task<List<Rollup1m>> GetRollupsAsync(int deviceId, DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await RollupsInRange(context, start, endTime)
            .Where(r => r.DeviceId == deviceId)
            .OrderBy(r => r.Timestamp)
            .ThenBy(r => r.Id)
            .ToListAsync();
    }

    /// <summary>The device's energy in Wh: the sum of its minute rollups' WhTotal in the range.</summary>
    public async Task<double> GetTotalEnergyAsync(int deviceId, DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await RollupsInRange(context, start, endTime)
            .Where(r => r.DeviceId == deviceId)
            .SumAsync(r => r.WhTotal);
    }

    /// <summary>The site's energy in Wh: the sum of every device's minute rollups in the range.</summary>
    public async Task<double> GetSiteEnergyAsync(DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await RollupsInRange(context, start, endTime).SumAsync(r => r.WhTotal);
    }

    /// <summary>
    /// Per sample, the average of the phase voltages that are not zero, since a single- or
    /// two-phase device reports its unused phases as zero; samples with no voltage are left out.
    /// </summary>
    public async Task<List<DataPoint>> GetDeviceVoltageHistoryAsync(int deviceId, DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var readings = await VoltageReadingsAsync(SamplesInRange(context, start, endTime).Where(s => s.DeviceId == deviceId));
        return readings.Select(r => new DataPoint { Timestamp = r.Timestamp, Value = r.Value }).ToList();
    }

    /// <summary>
    /// The voltage of the zone and its sub-zones: per 5-second slot, the average over devices of
    /// each device's last sample voltage (as for a device) in that slot.
    /// </summary>
    public async Task<List<DataPoint>> GetZoneVoltageHistoryAsync(int zoneId, DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var deviceIds = await ZoneDeviceIdsAsync(context, zoneId);
        var readings = await VoltageReadingsAsync(SamplesInRange(context, start, endTime).Where(s => deviceIds.Contains(s.DeviceId)));
        return CombineBySlot(readings, values => values.Average());
    }

    /// <summary>The site's voltage: per 5-second slot, the average over all devices, as for a zone.</summary>
    public async Task<List<DataPoint>> GetSiteVoltageHistoryAsync(DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        var readings = await VoltageReadingsAsync(SamplesInRange(context, start, endTime));
        return CombineBySlot(readings, values => values.Average());
    }

    /// <summary>The outside temperature from the stored weather readings.</summary>
    public async Task<List<DataPoint>> GetWeatherHistoryAsync(DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.WeatherSamples
            .AsNoTracking()
            .Where(w => w.TimestampUtc >= start && w.TimestampUtc <= endTime)
            .OrderBy(w => w.TimestampUtc)
            .Select(w => new DataPoint { Timestamp = w.TimestampUtc, Value = w.Temperature })
            .ToListAsync();
    }

    /// <summary>The zone's own environment temperature readings (not its sub-zones'), skipping
    /// readings without a temperature.</summary>
    public async Task<List<DataPoint>> GetZoneEnvironmentHistoryAsync(int zoneId, DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.EnvironmentalSamples
            .AsNoTracking()
            .Where(e => e.ZoneId == zoneId && e.Temperature != null && e.Timestamp >= start && e.Timestamp <= endTime)
            .OrderBy(e => e.Timestamp)
            .Select(e => new DataPoint { Timestamp = e.Timestamp, Value = e.Temperature!.Value })
            .ToListAsync();
    }

    /// <summary>Electricity prices (USD per MWh) of one pricing zone, such as LZ_NORTH.</summary>
    public async Task<List<DataPoint>> GetPriceHistoryAsync(string zone, DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.PriceSamples
            .AsNoTracking()
            .Where(p => p.Zone == zone && p.TimestampUtc >= start && p.TimestampUtc <= endTime)
            .OrderBy(p => p.TimestampUtc)
            .Select(p => new DataPoint { Timestamp = p.TimestampUtc, Value = p.Price })
            .ToListAsync();
    }

    /// <summary>The hash price (USD per TH/s per day).</summary>
    public async Task<List<DataPoint>> GetBtcHashPriceHistoryAsync(DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.BtcPriceSamples
            .AsNoTracking()
            .Where(b => b.TimestampUtc >= start && b.TimestampUtc <= endTime)
            .OrderBy(b => b.TimestampUtc)
            .Select(b => new DataPoint { Timestamp = b.TimestampUtc, Value = b.HashPrice })
            .ToListAsync();
    }

    /// <summary>
    /// Deletes the device's samples and minute rollups in one transaction, so a failure leaves
    /// both in place. Energy rollups already aggregated from them are kept.
    /// </summary>
    public async Task DeleteDeviceHistoryAsync(int deviceId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        await using var transaction = await context.Database.BeginTransactionAsync();
        await context.Samples5s.Where(s => s.DeviceId == deviceId).ExecuteDeleteAsync();
        await context.Rollups1m.Where(r => r.DeviceId == deviceId).ExecuteDeleteAsync();
        await transaction.CommitAsync();
    }

    public async Task<List<NegativePriceEvent>> GetNegativePriceEventsAsync(DateTime start, DateTime endTime)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        return await context.NegativePriceEvents
            .AsNoTracking()
            .Where(e => e.Timestamp >= start && e.Timestamp <= endTime)
            .OrderBy(e => e.Timestamp)
            .ThenBy(e => e.Id)
            .ToListAsync();
    }

    public async Task AddNegativePriceEventAsync(NegativePriceEvent negativePriceEvent)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        context.NegativePriceEvents.Add(negativePriceEvent);
        await context.SaveChangesAsync();
    }

    /// <summary>Untracked samples in the range, in time order (then insertion order).</summary>
    private static IQueryable<Sample5s> SamplesInRange(TalraRaDbContext context, DateTime start, DateTime endTime)
        => context.Samples5s
            .AsNoTracking()
            .Where(s => s.Timestamp >= start && s.Timestamp <= endTime)
            .OrderBy(s => s.Timestamp)
            .ThenBy(s => s.Id);

    private static IQueryable<Rollup1m> RollupsInRange(TalraRaDbContext context, DateTime start, DateTime endTime)
        => context.Rollups1m
            .AsNoTracking()
            .Where(r => r.Timestamp >= start && r.Timestamp <= endTime);

    /// <summary>
    /// The ids of the devices in the zone or in any zone below it. The zone tree is walked in
    /// memory; the visited set stops a ParentZoneId cycle from looping.
    /// </summary>
    private static async Task<List<int>> ZoneDeviceIdsAsync(TalraRaDbContext context, int zoneId)
    {
        var zones = await context.Zones
            .AsNoTracking()
            .Select(z => new { z.Id, z.ParentZoneId })
            .ToListAsync();
        var childrenByParent = zones
            .Where(z => z.ParentZoneId != null)
            .ToLookup(z => z.ParentZoneId!.Value, z => z.Id);

        var zoneIds = new HashSet<int> { zoneId };
        var pending = new Queue<int>(zoneIds);
        while (pending.Count > 0)
        {
            foreach (var childId in childrenByParent[pending.Dequeue()])
            {
                if (zoneIds.Add(childId))
                {
                    pending.Enqueue(childId);
                }
            }
        }

        var ids = zoneIds.ToList();
        return await context.Devices
            .AsNoTracking()
            .Where(d => d.ZoneId != null && ids.Contains(d.ZoneId.Value))
            .Select(d => d.Id)
            .ToListAsync();
    }

    private static Task<List<Reading>> PowerReadingsAsync(IQueryable<Sample5s> samples)
        => samples.Select(s => new Reading(s.DeviceId, s.Timestamp, s.WattsTotal)).ToListAsync();

    /// <summary>Each sample with any phase voltage, valued at the average of its non-zero phases.</summary>
    private static Task<List<Reading>> VoltageReadingsAsync(IQueryable<Sample5s> samples)
        => samples
            .Where(s => s.VoltsA != 0 || s.VoltsB != 0 || s.VoltsC != 0)
            .Select(s => new Reading(s.DeviceId, s.Timestamp, AverageOfNonZero(s.VoltsA, s.VoltsB, s.VoltsC)))
            .ToListAsync();

    private static double AverageOfNonZero(double a, double b, double c)
    {
        var count = (a != 0 ? 1 : 0) + (b != 0 ? 1 : 0) + (c != 0 ? 1 : 0);
        return (a + b + c) / count;
    }

    /// <summary>
    /// Groups time-ordered readings into 5-second slots (timestamp floored to a multiple of five
    /// seconds), keeps each device's last reading in a slot, and combines those into one point
    /// per slot stamped with the slot start.
    /// </summary>
    private static List<DataPoint> CombineBySlot(List<Reading> readings, Func<IEnumerable<double>, double> combine)
        => readings
            .GroupBy(r => new DateTime(r.Timestamp.Ticks - r.Timestamp.Ticks % s_slotTicks, r.Timestamp.Kind))
            .OrderBy(slot => slot.Key)
            .Select(slot => new DataPoint
            {
                Timestamp = slot.Key,
                Value = combine(slot.GroupBy(r => r.DeviceId).Select(device => device.Last().Value)),
            })
            .ToList();

    private readonly record struct Reading(int DeviceId, DateTime Timestamp, double Value);
}
