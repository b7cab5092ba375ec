using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

/// <summary>
/// Renders a report in one format; FileExtension and ContentType describe the bytes produced by
/// Render.
/// </summary>
public interface IReportDocumentWriter
{
    string FileExtension { get; }
    string ContentType { get; }

    byte[] Render(ReportDocument document);
}
