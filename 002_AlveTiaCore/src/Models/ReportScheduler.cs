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
