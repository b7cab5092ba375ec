/*
 * Builds a ReportDocument from a ReportRequest asynchronously.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IReportContentService
{
    Task<ReportDocument> GenerateAsync(ReportRequest request, CancellationToken cancellationToken = default);
}
