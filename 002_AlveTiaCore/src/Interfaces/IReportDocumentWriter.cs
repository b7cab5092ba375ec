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

/// <summary>
/// The spreadsheet writer: one summary sheet and one sheet per report table.
/// </summary>
public interface IXlsxReportWriter : IReportDocumentWriter
{
}

/// <summary>
/// The PDF writer: the report laid out on printable pages.
/// </summary>
public interface IPdfReportWriter : IReportDocumentWriter
{
}
