/*
 * Checks the storage forecast built from database size, per-table row counts, prune-eligible rows,
 * observed days and retention. It covers daily growth, days until the warning and critical sizes,
 * and prune savings. It also covers each table's share and the status, texts and action chosen
 * from them, along with the cloud archive fields.
 */
using AlveTia.Core.Helpers;
using AlveTia.Core.Models;

namespace AlveTia.Tests.Core;

public class StorageForecastAdvisorTests
{
    /// <summary>
    /// One mebibyte in bytes; the sizes below are multiples of it.
    /// </summary>
    private const long Mb = 1024 * 1024;

    [Fact]
    public void Build_ForecastsGrowthAndTheDaysLeftBeforeEachThreshold()
    {
        // 512 MB over 51.2 days is 10 MB a day: 52 days to 1024 MB and 154 days to 2048 MB.
        var metrics = new StorageMetrics { LogicalSizeBytes = 512 * Mb };
        var counts = new Dictionary<string, int> { ["Samples5s"] = 800, ["Rollups1m"] = 200 };
        var eligible = new Dictionary<string, int> { ["Samples5s"] = 100 };

        // The counts add up to 1000 rows, which the share and savings figures below divide by.
        var forecast = StorageForecastAdvisor.Build(metrics, counts, eligible, observedDays: 51.2, retentionDays: 0);

        Assert.Equal(10, forecast.EstimatedGrowthPerDayMb, 6);
        Assert.Equal(52, forecast.DaysUntilWarningThreshold);
        Assert.Equal(154, forecast.DaysUntilCriticalThreshold);
        // Savings take the eligible share of rows times the size: 100 of 1000 rows is 10% of 512
        // MB, or 51.2 MB.
        Assert.Equal(51.2, forecast.EstimatedPruneSavingsMb, 6);
        Assert.Equal("Healthy", forecast.ForecastStatus);
        // A retention of 0 days is reported as 1.
        Assert.Equal(1, forecast.RetentionDays);
        Assert.Equal("Samples5s", forecast.TopContributors[0].Name);
        // Shares go by row count, and Samples5s holds 800 of the 1000 rows, so it takes 80%.
        Assert.Equal(80, forecast.TopContributors[0].EstimatedSharePercent, 6);
        // With no archive status passed, the forecast carries the unavailable message.
        Assert.Equal("Cloud history archive service is unavailable.", forecast.CloudArchiveStatusMessage);
    }

    [Fact]
    public void Build_RaisesCriticalAndAsksForAPruneOnceTheCriticalSizeIsReached()
    {
        var metrics = new StorageMetrics { LogicalSizeBytes = 2048 * Mb };
        var archive = new CloudHistoryArchiveStatus { EligibleRows = 3, StatusMessage = "ok" };

        // Nothing was observed and the tables are empty, so the 2048 MB size alone makes the
        // status Critical. The archive's eligible rows are copied through.
        var forecast = StorageForecastAdvisor.Build(metrics, new Dictionary<string, int>(), new Dictionary<string, int>(), 0, 1, archive);

        Assert.Equal("Critical", forecast.ForecastStatus);
        Assert.Equal("Critical threshold already reached.", forecast.CriticalForecastText);
        Assert.Equal("Schedule Archive & Prune now, then vacuum after the prune completes.", forecast.RecommendedAction);
        Assert.Equal(3, forecast.CloudArchiveEligibleRows);
    }

    [Fact]
    public void Build_WatchesForReclaimablePagesWhenGrowthIsFlat()
    {
        // 10 MB in use with 65 MB reclaimable and no observed growth gives a Watch status, with
        // vacuum as the recommended action.
        var metrics = new StorageMetrics { LogicalSizeBytes = 10 * Mb, ReclaimableBytes = 65 * Mb };

        var forecast = StorageForecastAdvisor.Build(metrics, new Dictionary<string, int> { ["Samples5s"] = 1 }, new Dictionary<string, int>(), 0, 1);

        Assert.Equal("Watch", forecast.ForecastStatus);
        Assert.Equal("Run Vacuum during a quiet operating window.", forecast.RecommendedAction);
        Assert.Equal("Watch threshold not forecast yet.", forecast.WarningForecastText);
    }
}
