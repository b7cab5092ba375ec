namespace AlveTia.Core.Models;

/// <summary>Sizes of the database file, its write-ahead log and the pages a vacuum would free.</summary>
public class StorageMetrics
{
    public long DatabaseSizeBytes { get; set; }
    public long WalSizeBytes { get; set; }
    /// <summary>Bytes in use: the file size less the free pages.</summary>
    public long LogicalSizeBytes { get; set; }
    public long ReclaimableBytes { get; set; }
}

/// <summary>Growth forecast and retention advice built by StorageForecastAdvisor.</summary>
public class StorageForecast
{
    public double EstimatedGrowthPerDayMb { get; set; }
    public double EstimatedPruneSavingsMb { get; set; }
    public double EstimatedReclaimableNowMb { get; set; }
    public int DaysUntilWarningThreshold { get; set; }
    public int DaysUntilCriticalThreshold { get; set; }
    public string RetentionRecommendation { get; set; } = string.Empty;
    public List<StorageContributor> TopContributors { get; set; } = [];
    public int CloudArchiveEligibleRows { get; set; }
    public DateTime? LastCloudArchiveUtc { get; set; }
    public string CloudArchiveStatusMessage { get; set; } = string.Empty;
    public double ObservedHistoryDays { get; set; }
    public int RetentionDays { get; set; }
    public double WarningThresholdMb { get; set; }
    public double CriticalThresholdMb { get; set; }
    /// <summary>"Healthy", "Watch" or "Critical".</summary>
    public string ForecastStatus { get; set; } = string.Empty;
    public string WarningForecastText { get; set; } = string.Empty;
    public string CriticalForecastText { get; set; } = string.Empty;
    public string RetentionPolicySummary { get; set; } = string.Empty;
    public string SafePrunePlan { get; set; } = string.Empty;
    public string LargestContributorSummary { get; set; } = string.Empty;
    public string RecommendedAction { get; set; } = string.Empty;
}

/// <summary>One table's share of the stored history.</summary>
public class StorageContributor
{
    public string Name { get; set; } = string.Empty;
    public int RecordCount { get; set; }
    public double EstimatedSharePercent { get; set; }
    public int PruneEligibleRows { get; set; }
    public double EstimatedPruneSavingsMb { get; set; }
}
