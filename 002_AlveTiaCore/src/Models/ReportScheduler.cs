namespace AlveTia.Core.Models;

/// <summary>
/// Drives the next run time: one day, one week or one month on.
/// </summary>
public enum ReportScheduleFrequency
{
    Daily,
    Weekly,
    Monthly
}

public enum ReportRunStatus
{
    Pending,
    Succeeded,
    Failed
}

/// <summary>A report that runs on a schedule and is mailed to its recipients.</summary>
public class ScheduledReport
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ReportKind Kind { get; set; }
    public ReportScheduleFrequency Frequency { get; set; }
    /// <summary>Local time of day of the run.</summary>
    public TimeSpan TimeOfDay { get; set; }
    /// <summary>Comma- or semicolon-separated e-mail addresses.</summary>
    public string RecipientEmails { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public DateTime? LastRunUtc { get; set; }
    public DateTime? NextRunUtc { get; set; }
}

/// <summary>One run of a report, scheduled or one-off.</summary>
public class ReportRunRecord
{
    public int Id { get; set; }
    public int? ScheduledReportId { get; set; }
    public string ReportName { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public ReportRunStatus Status { get; set; }
    public string? OutputPath { get; set; }
    public string? ErrorMessage { get; set; }
}
