/*
 * Generates CSV output for an ExportRequest; the task returns no value.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IExportService
{
    Task GenerateCsvAsync(ExportRequest request);
}
