/*
 * Aggregates energy data over a UTC window or a single local date and returns an int. The second
 * local-date overload takes EnergyBackfillSources and returns an EnergyAggregationOutcome instead.
 */
namespace AlveTia.Core.Interfaces;

public interface IEnergyAggregationService
{
    Task<int> AggregateWindowAsync(
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken = default);

    Task<int> AggregateLocalDateAsync(
        DateOnly localDate,
        CancellationToken cancellationToken = default);

    Task<Models.EnergyAggregationOutcome> AggregateLocalDateAsync(
        DateOnly localDate,
        Models.EnergyBackfillSources sources,
        CancellationToken cancellationToken = default);
}
