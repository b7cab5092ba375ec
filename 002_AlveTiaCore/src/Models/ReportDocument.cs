namespace AlveTia.Core.Models;

/// <summary>
/// The first five names match ReportType in the same order, so casts between them hold.
/// </summary>
public enum ReportKind
{
    PowerConsumption,
    PriceAnalysis,
    DevicePerformance,
    EnergySummary,
    CostReport,
    DailyExceptions,
    WeeklyZoneCapacity,
    MiningProfitabilitySummary,
    AnalyticsReport,
    ComparisonReport,
    OperationsExceptions,
    UsageSummary,
    Usage = UsageSummary
}

/// <summary>
/// Bundle modes choose which reports are grouped in one output.
/// </summary>
public enum ReportBundleMode
{
    Standard,
    OperationsBundle,
    ExecutiveBundle
}

/// <summary>
/// A report's content independent of its file format: metrics, tables and attachments, rendered by
/// the IReportDocumentWriter implementations.
/// </summary>
public class ReportDocument
{
    public ReportKind Kind { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    /// <summary>Which part of the program produced the report.</summary>
    public string Source { get; set; } = string.Empty;
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string? SummaryText { get; set; }
    public string HtmlBody { get; set; } = string.Empty;
    public List<ReportMetric> Metrics { get; set; } = [];
    public List<ReportTable> Tables { get; set; } = [];
    public List<ReportAttachment> Attachments { get; set; } = [];
}

/// <summary>A headline figure, shown with its accent color.</summary>
public class ReportMetric
{
    public string Label { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string AccentColor { get; set; } = string.Empty;
}

/// <summary>A named table of text cells; each row has one cell per column.</summary>
public class ReportTable
{
    public string Name { get; set; } = string.Empty;
    public List<string> Columns { get; set; } = [];
    public List<List<string>> Rows { get; set; } = [];
}

/// <summary>A file sent with a report.</summary>
public class ReportAttachment
{
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public byte[] Content { get; set; } = [];
}

/// <summary>What a report should cover.</summary>
public class ReportRequest
{
    public ReportKind Kind { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public ReportBundleMode BundleMode { get; set; }
    public string? RecipientEmails { get; set; }
}

/// <summary>A report generated for display without saving or sending it.</summary>
public class ReportPreview
{
    public ReportDocument Document { get; set; } = new();
    public DateTime NextRunUtc { get; set; }
}

/// <summary>The files written for one report, and whether it was e-mailed.</summary>
public class ReportBundleResult
{
    public bool Success { get; set; }
    public string BundleDirectory { get; set; } = string.Empty;
    public List<string> FilePaths { get; set; } = [];
    public bool EmailSent { get; set; }
    public string? ErrorMessage { get; set; }
}
