/*
 * Archives older history to cloud storage and answers history queries over a start and end time.
 * Each query returns a HistoryQueryResult of one sample type. Some queries also take an optional
 * device id or a price zone. ArchiveEligibleDataAsync takes an explicit UTC cutoff instead of
 * computing one, and GetStatusAsync reports archive state.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface ICloudHistoryArchiveService
{
    /// <summary>
    /// This constant is declared on the interface and holds one day. As an example, a caller at
    /// 12:00 UTC that subtracts 1 day gets 12:00 UTC on the previous day as the cutoff.
    /// </summary>
    const int LocalHistoryRetentionDays = 1;

    Task<CloudHistoryArchiveStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<CloudHistoryArchiveResult> ArchiveEligibleDataAsync(DateTime retentionCutoffUtc, CancellationToken cancellationToken = default);

    /// <summary>
    /// deviceId is optional. GetRollups1mAsync takes the same parameters for Rollup1m data.
    /// </summary>
    Task<HistoryQueryResult<Sample5s>> GetSamples5sAsync(DateTime start, DateTime endTime, int? deviceId = null, CancellationToken cancellationToken = default);

    Task<HistoryQueryResult<Rollup1m>> GetRollups1mAsync(DateTime start, DateTime endTime, int? deviceId = null, CancellationToken cancellationToken = default);

    Task<HistoryQueryResult<WeatherSample>> GetWeatherSamplesAsync(DateTime start, DateTime endTime, CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the price-sample query is scoped by a zone string.
    /// </summary>
    Task<HistoryQueryResult<PriceSample>> GetPriceSamplesAsync(string zone, DateTime start, DateTime endTime, CancellationToken cancellationToken = default);

    Task<HistoryQueryResult<BtcPriceSample>> GetBtcPriceSamplesAsync(DateTime start, DateTime endTime, CancellationToken cancellationToken = default);

    Task<HistoryQueryResult<NegativePriceEvent>> GetNegativePriceEventsAsync(DateTime start, DateTime endTime, CancellationToken cancellationToken = default);

    Task<HistoryQueryResult<EffectivePowerSample>> GetEffectivePowerSamplesAsync(DateTime start, DateTime endTime, CancellationToken cancellationToken = default);
}
