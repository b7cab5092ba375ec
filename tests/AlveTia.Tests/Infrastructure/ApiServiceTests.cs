/*
 * Drives the running site end to end through two HTTP clients: Pages for the dashboard, usage,
 * zone and history routes, and Api for the JSON stats, overview and export routes. Each test seeds
 * database rows and in-memory device readings through the TestWebSite fixture and starts it with
 * site settings. It then asserts on rendered HTML, JSON fields, status codes or export bytes. Rows
 * and readings can be added before or after StartAsync, and the requests that follow see both.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Obnefen;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTia.Tests.Infrastructure;

public class ApiServiceTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own site and database, and
    /// DisposeAsync tears them down afterwards.
    /// </summary>
    private readonly TestWebSite _site = new();

    /// <summary>
    /// Nothing to prepare here: each test starts the site itself so it can choose its own settings,
    /// or start with nothing seeded, as the empty-site test does.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _site.DisposeAsync();

    /// <summary>Two halls with a meter each reading live, and a disabled device.</summary>
    private async Task StartSiteAsync()
    {
        // Hall B has no breaker rating, and Spare is disabled and never gets a reading, so only
        // meters A and B feed the power and online figures.
        _site.Database.Seed(
            new Zone { Id = 1, Name = "Hall A", BreakerAmps = 100 },
            new Zone { Id = 2, Name = "Hall B" },
            new Device { Id = 10, Name = "Meter A", ZoneId = 1 },
            new Device { Id = 11, Name = "Meter B", ZoneId = 2 },
            new Device { Id = 12, Name = "Spare", ZoneId = 2, Enabled = false });
        // Current timestamps keep both readings live, and 1500 W plus 2500 W gives the 4.0 kW site
        // power that the dashboard and stats tests expect.
        _site.DeviceState.UpdateReading(10, new ObnefenReading { Timestamp = DateTime.UtcNow, IsOnline = true, WattsTotal = 1500, WattsA = 500, WattsB = 500, WattsC = 500, AmpsA = 20 });
        _site.DeviceState.UpdateReading(11, new ObnefenReading { Timestamp = DateTime.UtcNow, IsOnline = true, WattsTotal = 2500, WattsA = 2500 });
        await _site.StartAsync(new SiteSettings { SiteName = "North Site", TimeZoneId = "UTC", RefreshRateSeconds = 5 });
    }

    [Fact]
    public async Task Dashboard_ShowsTheZonesAndTheSitePower()
    {
        await StartSiteAsync();

        var html = await _site.Pages.GetStringAsync("/");

        Assert.Contains("Hall A", html);
        Assert.Contains("Hall B", html);
        Assert.Contains("<p class='card-value accent-ok'>4.0 kW</p>", html);
        Assert.Contains("Online devices: 2", html);
        // Zone 1 has no parent, so its parent attribute renders empty.
        Assert.Contains("data-zone-id='1' data-parent-zone-id=''", html);
        // The miners page is expected to carry the same dashboard context marker as the dashboard.
        Assert.Contains("dashboard-context", await _site.Pages.GetStringAsync("/miners"));
    }

    [Fact]
    public async Task SiteStatsAndOverview_ReturnTheNumbersOfTheData()
    {
        await StartSiteAsync();
        var todayStart = DateTime.UtcNow.Date;
        // 25 Wh in the last minute is 0.025 kWh for the month, and with no price samples seeded
        // the uptime stays at 100 percent.
        _site.Database.Seed(new Rollup1m { DeviceId = 10, Timestamp = DateTime.UtcNow.AddMinutes(-1), WhTotal = 25 });

        var stats = await _site.Api.GetFromJsonAsync<JsonElement>("/api/stats/site");
        var overview = await _site.Api.GetFromJsonAsync<JsonElement>("/api/overview");

        Assert.Equal(4000, stats.GetProperty("totalPowerW").GetDouble());
        Assert.Equal(0.025, stats.GetProperty("totalEnergyMonthKwh").GetDouble(), 6);
        Assert.Equal(100, stats.GetProperty("uptimePercentage").GetDouble());
        Assert.Equal(4000, overview.GetProperty("power").GetProperty("totalPowerW").GetDouble());
        var devices = overview.GetProperty("devices");
        // Three devices are configured, Spare being the disabled one, and both enabled meters
        // report online.
        Assert.Equal((3, 2, 2), (devices.GetProperty("configured").GetInt32(), devices.GetProperty("enabled").GetInt32(), devices.GetProperty("online").GetInt32()));
        Assert.Equal("North Site", overview.GetProperty("health").GetProperty("siteName").GetString());
        Assert.True(overview.GetProperty("health").GetProperty("apiRunning").GetBoolean());
    }

    [Fact]
    public async Task SiteStats_CountsTheHoursBelowTheCurtailThresholdAsUptime()
    {
        await StartSiteAsync();
        var now = DateTime.UtcNow;
        // Four hourly prices; the expected 75 percent uptime means three of the four hours count
        // as below the curtail threshold and the hour priced 90 does not.
        _site.Database.Seed(
            new PriceSample { Zone = "LZ_NORTH", TimestampUtc = now.AddHours(-4), Price = 20 },
            new PriceSample { Zone = "LZ_NORTH", TimestampUtc = now.AddHours(-3), Price = 30 },
            new PriceSample { Zone = "LZ_NORTH", TimestampUtc = now.AddHours(-2), Price = 40 },
            new PriceSample { Zone = "LZ_NORTH", TimestampUtc = now.AddHours(-1), Price = 90 });

        var stats = await _site.Api.GetFromJsonAsync<JsonElement>("/api/stats/site");

        Assert.Equal(75, stats.GetProperty("uptimePercentage").GetDouble());
        // 2h 15m and 0h 45m add up to three hours, the span from the first sample to the last,
        // split 75 to 25.
        Assert.Equal("2h 15m", stats.GetProperty("activeDuration").GetString());
        Assert.Equal("0h 45m", stats.GetProperty("curtailedDuration").GetString());
    }

    [Fact]
    public async Task ZoneHistory_ReturnsThePointsInRangeAsUtc()
    {
        await StartSiteAsync();
        var now = DateTime.UtcNow;
        _site.Database.Seed(
            new Sample5s { DeviceId = 10, Timestamp = now.AddMinutes(-30), WattsTotal = 1400 },
            new Sample5s { DeviceId = 10, Timestamp = now.AddHours(-3), WattsTotal = 900 });
        // The window is the last hour, so the sample from 30 minutes ago falls inside it and the
        // one from 3 hours ago falls outside; the round-trip strings are escaped for the query
        // string.
        var range = $"start={Uri.EscapeDataString(now.AddHours(-1).ToString("o"))}&end={Uri.EscapeDataString(now.ToString("o"))}";

        var points = await _site.Pages.GetFromJsonAsync<JsonElement>($"/api/zones/1/history?{range}&metric=power");

        var point = Assert.Single(points.EnumerateArray());
        Assert.Equal(1400, point.GetProperty("value").GetDouble());
        // The trailing Z shows that the timestamp is written as UTC.
        Assert.EndsWith("Z", point.GetProperty("timestamp").GetString());
        // An unknown zone answers 404, and a metric name the endpoint does not know answers 400.
        Assert.Equal(HttpStatusCode.NotFound, (await _site.Pages.GetAsync($"/api/zones/99/history?{range}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _site.Pages.GetAsync($"/api/zones/1/history?{range}&metric=noise")).StatusCode);
    }

    [Fact]
    public async Task ZoneOrderPost_SavesTheNewOrderAndRefusesAnIncompleteOne()
    {
        await StartSiteAsync();

        // The first post lists every root zone; the second leaves out zone 1 and must be refused.
        var saved = await _site.Pages.PostAsJsonAsync("/dashboard/zones/order", new { parentZoneId = (int?)null, orderedZoneIds = new[] { 2, 1 } });
        var refused = await _site.Pages.PostAsJsonAsync("/dashboard/zones/order", new { parentZoneId = (int?)null, orderedZoneIds = new[] { 2 } });

        Assert.True(saved.IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        using var db = _site.Database.CreateContext();
        // Ordering by DisplayOrder gives 2 then 1, so the saved order stands and the refused post
        // changed nothing.
        Assert.Equal(new[] { 2, 1 }, db.Zones.OrderBy(zone => zone.DisplayOrder).Select(zone => zone.Id));
    }

    [Theory]
    [InlineData("csv", "text/csv", "Daily,Energy (kWh)")]
    [InlineData("html", "text/html", "<!DOCTYPE html>")]
    [InlineData("xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "PK")]
    [InlineData("pdf", "application/pdf", "%PDF")]
    public async Task UsageExport_WritesEachFormatFromTheUsagePage(string format, string contentType, string start)
    {
        await StartSiteAsync();
        var day = new DateOnly(2024, 5, 30);
        // Sixty minutes of 10 Wh each give 600 Wh, which the usage page shows as 0.60 kWh once the
        // day is aggregated.
        _site.Database.Seed(Enumerable.Range(0, 60).Select(minute => (object)new Rollup1m { DeviceId = 10, Timestamp = new DateTime(2024, 5, 30, 1, minute, 0), WattsAvg = 600, WattsMax = 600, WhTotal = 10 }).ToArray());
        // Rolls the minute rows for that local date up into the rows that the usage page and
        // export report on.
        await _site.Database.Services.GetRequiredService<IEnergyAggregationService>().AggregateLocalDateAsync(day);

        var page = await _site.Pages.GetStringAsync("/usage?start=2024-05-30&end=2024-05-30");
        var response = await _site.Pages.GetAsync($"/api/usage/export?format={format}&start=2024-05-30&end=2024-05-30&grain=daily");

        Assert.Contains("0.60 kWh", page);
        // The export link sits inside HTML, so its ampersand appears encoded as &amp;.
        Assert.Contains($"/api/usage/export?format={format}&amp;start=2024-05-30", page);
        Assert.Equal(contentType, response.Content.Headers.ContentType!.MediaType);
        // Latin1 maps each byte to one character, so binary bodies can be checked by their leading
        // signature: PK for the zip container of xlsx and %PDF for pdf.
        var body = System.Text.Encoding.Latin1.GetString(await response.Content.ReadAsByteArrayAsync());
        Assert.StartsWith(start, body);
    }

    [Fact]
    public async Task UsageExport_RefusesAnUnknownFormatOrAReversedRange()
    {
        await StartSiteAsync();

        // An unsupported format and a start date after the end date both answer 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _site.Api.GetAsync("/api/usage/export?format=doc")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _site.Api.GetAsync("/api/usage/export?format=csv&start=2024-05-30&end=2024-05-01")).StatusCode);
    }

    [Fact]
    public async Task Dashboard_CountsAStaleReadingAsStaleAndLeavesItOutOfThePower()
    {
        await StartSiteAsync();
        // Meter B's reading is replaced with one ten minutes old, which counts as stale, and its
        // 2500 W drops out, leaving 1.5 kW.
        _site.DeviceState.UpdateReading(11, new ObnefenReading { Timestamp = DateTime.UtcNow.AddMinutes(-10), IsOnline = true, WattsTotal = 2500 });

        var html = await _site.Pages.GetStringAsync("/");

        Assert.Contains("Stale devices: 1", html);
        Assert.Contains("<p class='card-value accent-ok'>1.5 kW</p>", html);
        // The disabled device is not listed at all.
        Assert.DoesNotContain("Spare", html);
    }

    [Fact]
    public async Task Dashboard_RendersAnEmptySite()
    {
        // No rows and no readings are seeded, so the dashboard renders its empty states.
        await _site.StartAsync(new SiteSettings { SiteName = "Empty" });

        var html = await _site.Pages.GetStringAsync("/");

        Assert.Contains("No Devices", html);
        Assert.Contains("No zones configured.", html);
    }

    [Fact]
    public async Task Ports_ServePagesAndApiApartAndNothingWhenBothAreOff()
    {
        await StartSiteAsync();

        // Each client reaches only its own listener: the pages port serves no API routes and the
        // API port serves no pages.
        Assert.Equal(HttpStatusCode.NotFound, (await _site.Pages.GetAsync("/api/stats/site")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _site.Api.GetAsync("/")).StatusCode);

        await using var offSite = new TestWebSite();
        // With both listeners turned off, the returned API host reports that it is not running,
        // and a page request fails to connect.
        var api = await offSite.StartAsync(new SiteSettings(), webServer: false, api: false);
        Assert.False(api.IsRunning);
        await Assert.ThrowsAsync<HttpRequestException>(() => offSite.Pages.GetAsync("/"));
    }
}
