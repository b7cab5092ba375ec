/*
 * Contract for scheduled and one-off reports: storing ScheduledReport definitions, switching them
 * on or off, running or previewing them, writing report bundles, keeping run records, and a
 * processing pass that can be stopped by its cancellation token.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IReportSchedulerService
{
    Task<IEnumerable<ScheduledReport>> GetAllScheduledReportsAsync();
    Task<ScheduledReport?> GetScheduledReportByIdAsync(int id);
    Task<ScheduledReport> CreateScheduledReportAsync(ScheduledReport report);
    Task<ScheduledReport> UpdateScheduledReportAsync(ScheduledReport report);
    Task DeleteScheduledReportAsync(int id);
    /// <summary>
    /// Enable and disable give their outcome as a bool, which callers should check for each id.
    /// </summary>
    Task<bool> EnableScheduledReportAsync(int id);
    Task<bool> DisableScheduledReportAsync(int id);
    Task<ReportRunRecord> RunReportNowAsync(int id);
    Task<ReportPreview> GeneratePreviewAsync(ScheduledReport report);
    Task<ReportBundleResult> GenerateOneOffReportAsync(ReportRequest request);
    Task<ReportBundleResult?> SaveReportBundleAsync(
        ReportDocument document,
        string? recipientEmails = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// take caps how many run records come back, 100 by default.
    /// </summary>
    Task<IReadOnlyList<ReportRunRecord>> GetRecentReportRunsAsync(int take = 100);
    Task DeleteReportRunAsync(int id);
    DateTime CalculateNextRunTime(ScheduledReport report);
    Task ProcessScheduledReportsAsync(CancellationToken cancellationToken = default);
}
