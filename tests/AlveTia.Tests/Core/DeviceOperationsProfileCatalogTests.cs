/*
 * Checks the device operations profile catalog. Applying a template keeps the driver config's
 * existing keys and writes a poll interval that the summary reads back. The effective poll
 * interval is kept within a range and falls back to a default. The summary names Standard when no
 * profile is stored.
 */
using AlveTia.Core.Helpers;

namespace AlveTia.Tests.Core;

public class DeviceOperationsProfileCatalogTests
{
    [Fact]
    public void ApplyTemplateToDriverConfig_WritesTheProfileThatTheSummaryReadsBack()
    {
        var template = DeviceOperationsProfileCatalog.Profiles.Single(profile => profile.Key == "low-priority");

        var config = DeviceOperationsProfileCatalog.ApplyTemplateToDriverConfig("{\"Host\":\"pdu-1\"}", template);

        Assert.Contains("\"Host\"", config);
        Assert.Equal(60, DeviceOperationsProfileCatalog.GetEffectivePollIntervalSeconds(config));
        Assert.Equal("Low Priority (1m)", DeviceOperationsProfileCatalog.BuildSummary(config));
    }

    /// <summary>
    /// The cases cover a lower-case key and a quoted number, both accepted. A value below the range
    /// gives 5, and 7200 is cut to 3600. Both 5.5 and text that is not JSON give 5.
    /// </summary>
    [Theory]
    [InlineData("{\"pollintervalseconds\": 2}", 5)]
    [InlineData("{\"PollIntervalSeconds\": 7200}", 3600)]
    [InlineData("{\"PollIntervalSeconds\": \"90\"}", 90)]
    [InlineData("{\"PollIntervalSeconds\": 5.5}", 5)]
    [InlineData("not json", 5)]
    public void GetEffectivePollIntervalSeconds_ClampsAndFallsBackToTheDefault(string config, int expected)
    {
        Assert.Equal(expected, DeviceOperationsProfileCatalog.GetEffectivePollIntervalSeconds(config));
    }

    [Fact]
    public void BuildSummary_UsesStandardWhenNoProfileIsStored()
    {
        Assert.Equal("Standard (1m 30s)", DeviceOperationsProfileCatalog.BuildSummary("{\"PollIntervalSeconds\":90}"));
    }
}
