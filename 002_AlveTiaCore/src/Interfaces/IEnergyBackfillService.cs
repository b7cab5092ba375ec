/*
 * Runs an EnergyBackfillRequest with optional progress reporting. It also lists missing local
 * dates between two bounds, so a caller can choose what to backfill.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IEnergyBackfillService
{
    Task<EnergyBackfillResult> RunAsync(
        EnergyBackfillRequest request,
        IProgress<EnergyBackfillProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DateOnly>> GetMissingDatesAsync(
        DateOnly startLocalDate,
        DateOnly endLocalDate,
        CancellationToken cancellationToken = default);
}
