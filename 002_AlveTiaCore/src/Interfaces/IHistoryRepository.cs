/*
 * Declares the contract for storing and reading historical telemetry at device, zone and site
 * level. Every read takes a start and end time and returns either DataPoint lists or the stored
 * record types. Writes accept single records or batches, and only the batch writes take a
 * cancellation token.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

// ---------------------------------------------------------------------------
// Focused interface for historical data queries and storage.
// ---------------------------------------------------------------------------
public interface IHistoryRepository
{
    Task<List<DataPoint>> GetDeviceHistoryAsync(int deviceId, DateTime start, DateTime endTime);
    Task<List<DataPoint>> GetZoneHistoryAsync(int zoneId, DateTime start, DateTime endTime);
    /// <summary>
    /// Site-level queries take no id, so the range alone selects the data.
    /// </summary>
    Task<List<DataPoint>> GetSiteHistoryAsync(DateTime start, DateTime endTime);
    /// <summary>
    /// The cancellation token defaults, so callers may omit it.
    /// </summary>
    Task AddSamplesBatchAsync(IEnumerable<Sample5s> samples, CancellationToken cancellationToken = default);
    Task AddEffectivePowerSamplesBatchAsync(IEnumerable<EffectivePowerSample> samples, CancellationToken cancellationToken = default);
    /// <summary>
    /// Single-record write with no cancellation token, unlike the batch form above.
    /// </summary>
    Task AddSampleAsync(Sample5s sample);
    Task AddRollupAsync(Rollup1m rollup);
    Task<List<Sample5s>> GetRawSamplesAsync(int deviceId, DateTime start, DateTime endTime);
    Task<List<Rollup1m>> GetRollupsAsync(int deviceId, DateTime start, DateTime endTime);
    /// <summary>
    /// Returns one aggregated double for the range rather than a series.
    /// </summary>
    Task<double> GetTotalEnergyAsync(int deviceId, DateTime start, DateTime endTime);
    Task<double> GetSiteEnergyAsync(DateTime start, DateTime endTime);

    // Input voltage history queries (device, zone, site)
    Task<List<DataPoint>> GetDeviceVoltageHistoryAsync(int deviceId, DateTime start, DateTime endTime);
    Task<List<DataPoint>> GetZoneVoltageHistoryAsync(int zoneId, DateTime start, DateTime endTime);
    Task<List<DataPoint>> GetSiteVoltageHistoryAsync(DateTime start, DateTime endTime);

    // Environmental sensor telemetry (weather station + zone environment)
    Task<List<DataPoint>> GetWeatherHistoryAsync(DateTime start, DateTime endTime);
    Task<List<DataPoint>> GetZoneEnvironmentHistoryAsync(int zoneId, DateTime start, DateTime endTime);

    // Market & network price history
    Task<List<DataPoint>> GetPriceHistoryAsync(string zone, DateTime start, DateTime endTime);
    Task<List<DataPoint>> GetBtcHashPriceHistoryAsync(DateTime start, DateTime endTime);

    // Delete historical telemetry for a device
    Task DeleteDeviceHistoryAsync(int deviceId);

    // Negative Price Events
    Task<List<NegativePriceEvent>> GetNegativePriceEventsAsync(DateTime start, DateTime endTime);
    Task AddNegativePriceEventAsync(NegativePriceEvent negativePriceEvent);
}
