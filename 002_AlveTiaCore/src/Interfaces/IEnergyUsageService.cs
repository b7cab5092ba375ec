/*
 * Produces a UsageReport for a UsageQuery and supplies the SiteClock. The available local-date
 * range is nullable, so callers must handle having no range.
 */
using AlveTia.Core.Helpers;
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IEnergyUsageService
{
    Task<UsageReport> GetUsageAsync(UsageQuery query, CancellationToken cancellationToken = default);
    Task<SiteClock> GetSiteClockAsync(CancellationToken cancellationToken = default);
    Task<(DateOnly StartLocalDate, DateOnly EndLocalDate)?> GetAvailableRangeAsync(CancellationToken cancellationToken = default);
}
