using AlveTia.Core.Interfaces;

namespace AlveTia.Core.Models;

/// <summary>
/// The running or finished state of one curtail or restore pass across every provider.
/// </summary>
public class CurtailmentOperationResult
{
    /// <summary>"Curtail", "Restore" or "PriceAutomation".</summary>
    public string Operation { get; set; } = string.Empty;
    public bool IsRunning { get; set; }
    /// <summary>True while some load is still cut after the operation.</summary>
    public bool HasActiveCurtailments { get; set; }
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
    public int TotalCount { get; set; }
    public int RequestedCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public int SkippedCount { get; set; }
    public int ProcessedCount => SuccessCount + FailedCount + SkippedCount;
    public bool HasFailures => FailedCount > 0;
    public List<CurtailmentProviderResult> ProviderResults { get; set; } = [];
}

/// <summary>
/// One provider's part of a curtail or restore pass; sent as progress while it runs.
/// </summary>
public class CurtailmentProviderResult
{
    public string ProviderName { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public bool IsRunning { get; set; }
    public int TotalCount { get; set; }
    public int RequestedCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public int SkippedCount { get; set; }
    public int ProcessedCount => SuccessCount + FailedCount + SkippedCount;
    public string Message { get; set; } = string.Empty;
    /// <summary>The device or outlet being worked on.</summary>
    public string CurrentTarget { get; set; } = string.Empty;
    public List<string> ErrorMessages { get; set; } = [];
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>The price data a price-aware provider decides on.</summary>
public class CurtailmentPriceAutomationContext
{
    public double PriceMwh { get; set; }
    public PriceStatus Status { get; set; }
    public double CurtailThreshold { get; set; }
    public double ResumeThreshold { get; set; }
}

/// <summary>The restore step of one device outlet.</summary>
public class RestoreProgress
{
    public string DeviceName { get; set; } = string.Empty;
    public int OutletIndex { get; set; }
    public RestoreStatus Status { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
}
