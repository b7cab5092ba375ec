/*
 * Writes a ReportDocument as a bundle and prunes old bundles using a retention period given in
 * days.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IReportBundleService
{
    Task<ReportBundleResult> WriteBundleAsync(ReportDocument document, CancellationToken cancellationToken = default);
    Task PruneOldBundlesAsync(int retentionDays, CancellationToken cancellationToken = default);
}
