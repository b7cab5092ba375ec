/*
 * Runs the site's HTTP API against a seeded test site and checks the JSON each endpoint returns.
 * It covers settings, site energy and history, devices and their health, and zones. It also covers
 * mining pools, pricing, weather, alerts, the operations logbook, usage, storage, environment
 * readings, and the status codes for bad input. Each test seeds zones, devices and live readings
 * through StartSiteAsync, then adds its own rows and stubbed outside answers. Several tests check
 * that seeded secrets, credentials and driver config do not appear in response bodies.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Obnefen;
using AlveTia.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTia.Tests.Infrastructure;

/// <summary>
/// xUnit builds a new instance for each test, so each test gets its own site and its own reference
/// time. DisposeAsync then tears that site down.
/// </summary>
public class ApiEndpointsTests : IAsyncLifetime
{
    /// <summary>
    /// Bundles the seeded database, live device state, stubbed outside HTTP answers and an API
    /// client with its port.
    /// </summary>
    private readonly TestWebSite _site = new();
    /// <summary>
    /// Taken once per test. Seeded timestamps and query ranges are all placed relative to it, so
    /// window checks agree within a test.
    /// </summary>
    private readonly DateTime _now = DateTime.UtcNow;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _site.DisposeAsync();

    /// <summary>Hall A with Row A1 under it, Hall B; live meters in the halls, a disabled spare, a row meter never read.</summary>
    private async Task StartSiteAsync(Action<SiteSettings>? configure = null)
    {
        // Only devices 10 and 11 get live readings below. Device 10's driver config holds a token
        // that the device test looks for in response bodies.
        _site.Database.Seed(
            new Zone { Id = 1, Name = "Hall A" },
            new Zone { Id = 2, Name = "Hall B" },
            new Zone { Id = 3, Name = "Row A1", ParentZoneId = 1 },
            new Device { Id = 10, Name = "Meter A", ZoneId = 1, DriverConfig = """{"token":"driver-secret"}""" },
            new Device { Id = 11, Name = "Meter B", ZoneId = 2 },
            new Device { Id = 12, Name = "Spare", ZoneId = 2, Enabled = false },
            new Device { Id = 13, Name = "Row meter", ZoneId = 3 });
        _site.DeviceState.UpdateReading(10, new ObnefenReading { Timestamp = _now, IsOnline = true, WattsTotal = 1500 });
        _site.DeviceState.UpdateReading(11, new ObnefenReading { Timestamp = _now, IsOnline = true, WattsTotal = 2500 });
        // A UTC site zone keeps local dates and hours equal to UTC ones, which the usage test
        // relies on. The callback may change any setting before start.
        var settings = new SiteSettings { SiteName = "North Site", TimeZoneId = "UTC", RefreshRateSeconds = 5 };
        configure?.Invoke(settings);
        // Starts the site with these settings; tests seed more rows afterwards through the same
        // database.
        await _site.StartAsync(settings);
    }

    /// <summary>
    /// Reads a path and parses the body as JSON. GetFromJsonAsync throws on a non-success status,
    /// so tests expecting errors call the client directly.
    /// </summary>
    private Task<JsonElement> GetAsync(string path) => _site.Api.GetFromJsonAsync<JsonElement>(path);

    /// <summary>
    /// Builds a start and end query from back before now to five minutes after, in round-trip
    /// format and URL-escaped. Rows stamped up to now fall inside; with one hour, the window is now
    /// minus 1 h to now plus 5 min.
    /// </summary>
    private string Range(TimeSpan back) => $"start={Uri.EscapeDataString(_now.Add(-back).ToString("o"))}&end={Uri.EscapeDataString(_now.AddMinutes(5).ToString("o"))}";

    private static double[] Values(JsonElement points, string name = "value") => points.EnumerateArray().Select(point => point.GetProperty(name).GetDouble()).ToArray();

    private static string?[] Texts(JsonElement items, string name) => items.EnumerateArray().Select(item => item.GetProperty(name).GetString()).ToArray();

    /// <summary>
    /// With a null name the element itself is the number, for arrays of bare ids.
    /// </summary>
    private static int[] Ids(JsonElement items, string? name = "id") => items.EnumerateArray().Select(item => (name is null ? item : item.GetProperty(name)).GetInt32()).ToArray();

    [Fact]
    public async Task Settings_ListTheSiteConfigurationWithoutAnySecret()
    {
        // Sets pricing values alongside every kind of stored credential, so the response can be
        // checked for both.
        await StartSiteAsync(settings =>
        {
            (settings.PricingZone, settings.CurtailThreshold, settings.MqttUser, settings.EmailUser) = ("LZ_WEST", 65, "mqtt-user", "ops@example.com");
            (settings.MqttPasswordEncrypted, settings.EmailPasswordEncrypted, settings.TelegramBotTokenEncrypted) = ("secret-1", "secret-2", "secret-3");
            (settings.PushoverUserKeyEncrypted, settings.CloudSecretKeyEncrypted, settings.WeatherApiKeyEncrypted) = ("secret-4", "secret-5", "secret-6");
        });

        var body = await _site.Api.GetStringAsync("/api/settings");
        var settings = JsonDocument.Parse(body).RootElement;

        Assert.Equal("North Site", settings.GetProperty("siteName").GetString());
        Assert.Equal(_site.ApiPort, settings.GetProperty("api").GetProperty("port").GetInt32());
        Assert.Equal(("LZ_WEST", 65d), (settings.GetProperty("pricing").GetProperty("zone").GetString(), settings.GetProperty("pricing").GetProperty("curtailThreshold").GetDouble()));
        // No encrypted value, MQTT user name or email user may appear anywhere in the raw body,
        // not just under known properties.
        Assert.DoesNotContain("secret-", body);
        Assert.DoesNotContain("mqtt-user", body);
        Assert.DoesNotContain("ops@example.com", body);
    }

    [Fact]
    public async Task Site_GivesTheEnergyInKwhAndThePowerHistoryOfTheRange()
    {
        await StartSiteAsync();
        // The rollup two days back falls outside the energy window, so only 250 + 500 Wh count,
        // which is 0.75 kWh.
        _site.Database.Seed(
            new Rollup1m { DeviceId = 10, Timestamp = _now.AddHours(-2), WhTotal = 250 },
            new Rollup1m { DeviceId = 11, Timestamp = _now.AddHours(-1), WhTotal = 500 },
            new Rollup1m { DeviceId = 10, Timestamp = _now.AddDays(-2), WhTotal = 9000 },
            new Sample5s { DeviceId = 10, Timestamp = _now.AddMinutes(-10), WattsTotal = 1400, VoltsA = 240 });

        var energy = await GetAsync("/api/site/energy");
        var power = await GetAsync($"/api/site/history?{Range(TimeSpan.FromHours(1))}");

        Assert.Equal(0.75, energy.GetProperty("kwh").GetDouble(), 6);
        Assert.Equal(new[] { 1400d }, Values(power));
        // Without a range, the voltage history still returns the ten-minute-old sample's VoltsA of
        // 240.
        Assert.Equal(new[] { 240d }, Values(await GetAsync("/api/site/history?metric=voltage")));
        // Timestamps are written as UTC with a Z suffix.
        Assert.EndsWith("Z", power[0].GetProperty("timestamp").GetString());
    }

    [Fact]
    public async Task Devices_GiveLiveReadingsHealthHistoryAndOutletsWithoutDriverConfig()
    {
        await StartSiteAsync();
        // Replaces device 11's fresh reading with one ten minutes old, so its health turns stale.
        _site.DeviceState.UpdateReading(11, new ObnefenReading { Timestamp = _now.AddMinutes(-10), IsOnline = true, WattsTotal = 2500 });
        _site.Database.Seed(
            new Sample5s { DeviceId = 10, Timestamp = _now.AddMinutes(-5), WattsTotal = 1450, VoltsA = 230, VoltsB = 250 },
            new Sample5s { DeviceId = 11, Timestamp = _now.AddMinutes(-5), WattsTotal = 2400, VoltsA = 208 },
            new PduOutletConfig { DeviceId = 10, OutletIndex = 2, CustomName = "Fan", IsEssential = true },
            new PduOutletConfig { DeviceId = 10, OutletIndex = 1, CustomName = "Miner 1" });

        var body = await _site.Api.GetStringAsync("/api/devices");
        var devices = JsonDocument.Parse(body).RootElement;
        var health = await GetAsync("/api/devices/health");
        var outlets = await GetAsync("/api/devices/10/outlets");

        // Every device is listed in id order, the disabled spare included.
        Assert.Equal(new[] { 10, 11, 12, 13 }, Ids(devices));
        Assert.Equal(1500, devices[0].GetProperty("reading").GetProperty("wattsTotal").GetDouble());
        Assert.Equal(JsonValueKind.Null, devices[3].GetProperty("reading").ValueKind);
        Assert.DoesNotContain("driver-secret", body);
        // In device order, 10 has a fresh reading and 11 an old one. Disabled 12 is offline, and
        // 13 never had a reading.
        Assert.Equal(new[] { "online", "stale", "offline", "noData" }, Texts(health.GetProperty("devices"), "status"));
        Assert.Equal((1, 1, 1, 1), (health.GetProperty("online").GetInt32(), health.GetProperty("stale").GetInt32(), health.GetProperty("offline").GetInt32(), health.GetProperty("noData").GetInt32()));
        // The reading is about 600 s old, so the reason must give a three-digit age starting with
        // 6 and name the 30 s limit.
        Assert.Matches(@"^Last reading is 6\d\d s old; readings older than 30 s are stale\.$", (await GetAsync("/api/devices/11/health")).GetProperty("reason").GetString());
        Assert.Equal("Meter A", (await GetAsync("/api/devices/10")).GetProperty("name").GetString());
        Assert.Equal(new[] { 1450d }, Values(await GetAsync("/api/devices/10/history")));
        // The device voltage history gives 240, the mean of VoltsA 230 and VoltsB 250.
        Assert.Equal(new[] { 240d }, Values(await GetAsync("/api/devices/10/history?metric=voltage")));
        // Outlets come back in outlet index order, not seed order, and carry their custom names as
        // labels.
        Assert.Equal(new[] { "Miner 1", "Fan" }, Texts(outlets, "label"));
        Assert.True(outlets[1].GetProperty("isEssential").GetBoolean());
    }

    [Fact]
    public async Task Zones_GiveTheHierarchyInDisplayOrderWithLiveWattsAndTheirMembers()
    {
        await StartSiteAsync();
        _site.Database.Seed(
            new MiningPool { Id = 1, CustomerName = "Main" },
            new Worker { Id = 7, PoolId = 1, Name = "a1", ZoneId = 1, Status = WorkerStatus.Online },
            new Worker { Id = 8, PoolId = 1, Name = "b1", ZoneId = 2 });

        var zones = await GetAsync("/api/zones");
        var hallA = await GetAsync("/api/zones/1");

        // A child follows its parent, so Row A1 (3) comes right after Hall A (1) and before Hall
        // B.
        Assert.Equal(new[] { 1, 3, 2 }, Ids(zones));
        // Live watts come from live readings: 1500 and 2500 for the halls' meters, and 0 for Row
        // A1, whose meter has none.
        Assert.Equal(new[] { 1500d, 0, 2500 }, Values(zones, "liveWatts"));
        Assert.Equal(1, zones[1].GetProperty("parentZoneId").GetInt32());
        Assert.Equal(new[] { 3 }, Ids(hallA.GetProperty("childZoneIds"), null));
        Assert.Equal(new[] { 10 }, Ids(hallA.GetProperty("deviceIds"), null));
        Assert.Equal(new[] { 7 }, Ids(hallA.GetProperty("workerIds"), null));
        // Hall A's live block gives its meter's 1500 W and one online worker, a1.
        Assert.Equal((1500d, 1), (hallA.GetProperty("live").GetProperty("watts").GetDouble(), hallA.GetProperty("live").GetProperty("onlineWorkers").GetInt32()));
    }

    [Fact]
    public async Task Mining_GivesPoolsWithoutKeysTheirWorkersAndHistories()
    {
        await StartSiteAsync();
        // Pool 1 carries both a plain and an encrypted key, and neither may reach the response.
        // Pool 2 is disabled and uses the LTC profile.
        _site.Database.Seed(
            new MiningPool { Id = 1, CustomerName = "Main", ApiKey = "pool-secret", ApiKeyEncrypted = "pool-cipher", LastHashrate = 120, LastUpdated = _now },
            new MiningPool { Id = 2, CustomerName = "Lite", MiningProfileCode = "LTC", Enabled = false },
            new Worker { PoolId = 1, Name = "a1", Hashrate = 60, Status = WorkerStatus.Online },
            new Worker { PoolId = 1, Name = "a2", Hashrate = 60 },
            new Worker { PoolId = 2, Name = "l1" },
            new PoolHistory { PoolId = 1, Timestamp = _now.AddHours(-2), Hashrate = 110 },
            new PoolHistory { PoolId = 1, Timestamp = _now.AddHours(-1), Hashrate = 120 },
            new PoolHistory { PoolId = 1, Timestamp = _now.AddDays(-3), Hashrate = 90 },
            new BtcPriceSample { TimestampUtc = _now.AddHours(-1), HashPrice = 0.05 });

        var body = await _site.Api.GetStringAsync("/api/mining/pools");
        var pools = JsonDocument.Parse(body).RootElement;

        // Pool 1 reports its last hashrate of 120. Pool 2 has none stored and reports 0.
        Assert.Equal(new[] { 120d, 0 }, Values(pools, "hashrateThs"));
        Assert.True(pools[0].GetProperty("isOnline").GetBoolean());
        Assert.Equal("LTC", pools[1].GetProperty("profileCode").GetString());
        Assert.DoesNotContain("pool-secret", body);
        Assert.DoesNotContain("pool-cipher", body);
        Assert.Equal(3, (await GetAsync("/api/mining/workers")).GetArrayLength());
        Assert.Equal(new[] { "Online", "Offline" }, Texts(await GetAsync("/api/mining/pools/1/workers"), "status"));
        // The pool history leaves out the sample three days back and keeps 110 and 120 in time
        // order.
        Assert.Equal(new[] { 110d, 120 }, Values(await GetAsync("/api/mining/pools/1/history")));
        Assert.Equal(new[] { 0.05 }, Values(await GetAsync("/api/mining/hashprice/history")));
        Assert.Equal(0, (await GetAsync("/api/miners")).GetArrayLength());
    }

    [Fact]
    public async Task Pricing_GivesTheCurrentPriceWithThresholdsAndTheZonesHistory()
    {
        // Stubs the outside price page with an HTML table whose LZ_NORTH column holds 42.50.
        _site.Http.Answer("real_time_spp", "<table><tr><th>LZ_NORTH</th></tr><tr><td>42.50</td></tr></table>");
        await StartSiteAsync(settings => (settings.PricingEnabled, settings.CurtailThreshold, settings.AmazingThreshold) = (true, 50, 20));
        _site.Database.Seed(
            new PriceSample { Zone = "LZ_NORTH", TimestampUtc = _now.AddHours(-1), Price = 30 },
            new PriceSample { Zone = "LZ_WEST", TimestampUtc = _now.AddHours(-1), Price = 99 },
            new NegativePriceEvent { ZoneId = "LZ_NORTH", Timestamp = _now.AddHours(-3), PricePerKwh = -0.01m, DurationMinutes = 5 },
            new NegativePriceEvent { ZoneId = "LZ_NORTH", Timestamp = _now.AddDays(-2), DurationMinutes = 5 });
        // Polls the price service once, so the stubbed price is read and stored before the API is
        // queried.
        await _site.Database.Services.GetRequiredService<PriceService>().PollAsync(CancellationToken.None);

        var price = await GetAsync("/api/price");

        // 42.5 lies between the amazing threshold of 20 and the curtail threshold of 50, so the
        // status is Normal.
        Assert.Equal((42.5, "Normal"), (price.GetProperty("priceUsdPerMwh").GetDouble(), price.GetProperty("status").GetString()));
        Assert.Equal((50d, 20d), (price.GetProperty("thresholds").GetProperty("curtail").GetDouble(), price.GetProperty("thresholds").GetProperty("amazing").GetDouble()));
        // Without a zone parameter, the history gives LZ_NORTH's seeded 30 and then the polled
        // 42.5. The zone parameter picks LZ_WEST's 99 instead.
        Assert.Equal(new[] { 30d, 42.5 }, Values(await GetAsync("/api/price/history")));
        Assert.Equal(new[] { 99d }, Values(await GetAsync("/api/price/history?zone=LZ_WEST")));
        // Only the event from three hours ago is returned; the one two days back falls outside the
        // default window.
        Assert.Equal(-0.01, Assert.Single((await GetAsync("/api/price/negative-events")).EnumerateArray()).GetProperty("pricePerKwh").GetDouble());
    }

    [Fact]
    public async Task Weather_GivesTheCurrentReadingAndTheStoredTemperatures()
    {
        // Stubs the outside current-weather response with a temperature of 12.5 and a description.
        _site.Http.Answer("data/2.5/weather", """{"dt":1765627200,"main":{"temp":12.5},"weather":[{"description":"light rain"}],"wind":{}}""");
        // The weather API key is stored protected, as other credentials in the settings are.
        await StartSiteAsync(settings => (settings.WeatherEnabled, settings.WeatherLatitude, settings.WeatherLongitude, settings.WeatherApiKeyEncrypted) = (true, 32.7, -97.3, new ReversibleProtector().Protect("owm-key")));
        _site.Database.Seed(
            new WeatherSample { TimestampUtc = _now.AddHours(-1), Temperature = 18 },
            new WeatherSample { TimestampUtc = _now.AddDays(-2), Temperature = 5 });

        var current = await GetAsync("/api/weather");

        Assert.Equal((12.5, "light rain"), (current.GetProperty("temperature").GetDouble(), current.GetProperty("description").GetString()));
        // Stored history keeps the sample from an hour ago and leaves out the one from two days
        // back.
        Assert.Equal(new[] { 18d }, Values(await GetAsync("/api/weather/history")));
    }

    [Fact]
    public async Task Alerts_GiveTheRulesAndTheOpenOrResolvedEvents()
    {
        await StartSiteAsync();
        _site.Database.Seed(
            new AlertRule { Name = "Hall A power", Type = AlertType.Power, Scope = RuleScope.Zone, TargetId = 1, Threshold = 90_000 },
            new AlertEvent { Id = 1, Message = "old open", TriggeredAt = _now.AddDays(-3) },
            new AlertEvent { Id = 2, Message = "new open", TriggeredAt = _now.AddHours(-1) },
            new AlertEvent { Id = 3, Message = "new resolved", TriggeredAt = _now.AddHours(-2), ResolvedAt = _now.AddHours(-1) },
            new AlertEvent { Id = 4, Message = "old resolved", TriggeredAt = _now.AddDays(-3), ResolvedAt = _now.AddDays(-2) });

        var rule = Assert.Single((await GetAsync("/api/alerts/rules")).EnumerateArray());

        Assert.Equal(("Power", "Zone", 90_000d), (rule.GetProperty("type").GetString(), rule.GetProperty("scope").GetString(), rule.GetProperty("threshold").GetDouble()));
        // Open events come newest first, and event 1 is listed even though it is three days old.
        Assert.Equal(new[] { 2, 1 }, Ids(await GetAsync("/api/alerts/events?active=true")));
        // Without a range, resolved events are limited to a default window, so event 4, resolved
        // two days ago, is dropped.
        Assert.Equal(new[] { 3 }, Ids(await GetAsync("/api/alerts/events?active=false")));
        // With no active filter, the default window keeps 2 and 3, newest first, and drops both
        // three-day-old events.
        Assert.Equal(new[] { 2, 3 }, Ids(await GetAsync("/api/alerts/events")));
        // A four-day range brings back resolved event 4, after event 3.
        Assert.Equal(new[] { 3, 4 }, Ids(await GetAsync($"/api/alerts/events?active=false&{Range(TimeSpan.FromDays(4))}")));
    }

    [Fact]
    public async Task Logbook_CreatesUpdatesResolvesAndFiltersNotes()
    {
        await StartSiteAsync();
        _site.Database.Seed(new OperationsLogEntry { Message = "Shift handoff", Category = OperationsLogCategory.Handoff, CreatedAtUtc = _now.AddHours(-1) });

        // Category and priority are sent in lower case; the responses give them as Incident and
        // High.
        var created = await _site.Api.PostAsJsonAsync("/api/operations/logbook", new { message = "Breaker 4 tripped", category = "incident", priority = "high" });
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        // The update sends only the message and the pin. Category and priority keep their values
        // from creation.
        var updated = await (await _site.Api.PutAsJsonAsync($"/api/operations/logbook/{id}", new { message = "Breaker 4 reset", isPinned = true })).Content.ReadFromJsonAsync<JsonElement>();
        var resolved = await (await _site.Api.PostAsync($"/api/operations/logbook/{id}/resolve", null)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal(("Breaker 4 reset", "Incident", "High", true), (updated.GetProperty("message").GetString(), updated.GetProperty("category").GetString(), updated.GetProperty("priority").GetString(), updated.GetProperty("isPinned").GetBoolean()));
        Assert.True(resolved.GetProperty("isResolved").GetBoolean());
        // The pinned, newer note lists ahead of the hour-old handoff.
        Assert.Equal(new[] { "Breaker 4 reset", "Shift handoff" }, Texts(await GetAsync("/api/operations/logbook"), "message"));
        // The filters combine, and a lower-case priority still matches, so only the new resolved
        // incident is returned.
        Assert.Equal(new[] { id }, Ids(await GetAsync("/api/operations/logbook?resolved=true&category=Incident&priority=high")));
        Assert.Equal("Shift handoff", Assert.Single((await GetAsync("/api/operations/logbook?resolved=false")).EnumerateArray()).GetProperty("message").GetString());
        // A blank message is rejected with 400, and resolving an unknown id gives 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await _site.Api.PostAsJsonAsync("/api/operations/logbook", new { message = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _site.Api.PostAsync("/api/operations/logbook/999/resolve", null)).StatusCode);
    }

    [Fact]
    public async Task Usage_GivesTheAggregatedEnergyBySiteOrDeviceAndPerHour()
    {
        await StartSiteAsync();
        // Sixty one-minute rollups at 600 W and 10 Wh each, from 01:00 to 01:59 on 30 May, add up
        // to 600 Wh, or 0.6 kWh.
        _site.Database.Seed(Enumerable.Range(0, 60).Select(minute => (object)new Rollup1m { DeviceId = 10, Timestamp = new DateTime(2024, 5, 30, 1, minute, 0), WattsAvg = 600, WattsMax = 600, WhTotal = 10 }).ToArray());
        // The day is aggregated before the usage endpoints are read.
        await _site.Database.Services.GetRequiredService<IEnergyAggregationService>().AggregateLocalDateAsync(new DateOnly(2024, 5, 30));

        var site = await GetAsync("/api/usage?start=2024-05-30&end=2024-05-30");
        var device = await GetAsync("/api/usage?start=2024-05-30&end=2024-05-30&scope=device&ids=10");
        var hourly = await GetAsync("/api/usage/hourly?date=2024-05-30");
        var range = await GetAsync("/api/usage/range");

        Assert.Equal(0.6, site.GetProperty("totals").GetProperty("kwhTotal").GetDouble(), 6);
        Assert.Equal(("device", 0.6), (device.GetProperty("scope").GetString(), Math.Round(device.GetProperty("totals").GetProperty("kwhTotal").GetDouble(), 6)));
        var hour = hourly.GetProperty("hours").EnumerateArray().Single(row => row.GetProperty("kwhTotal").GetDouble() > 0);
        // With the site in UTC, all the energy lands in local hour 1.
        Assert.Equal((1, 0.6), (hour.GetProperty("localHour").GetInt32(), Math.Round(hour.GetProperty("kwhTotal").GetDouble(), 6)));
        // The available range spans just the one aggregated day.
        Assert.Equal(("2024-05-30", "2024-05-30"), (range.GetProperty("startLocalDate").GetString(), range.GetProperty("endLocalDate").GetString()));
        // Zone 99 does not exist, so asking for zones 1 and 99 together gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _site.Api.GetAsync("/api/usage?scope=zone&ids=1,99")).StatusCode);
    }

    [Fact]
    public async Task Storage_GivesTheDatabaseSizeAndTheForecastForTheRetention()
    {
        await StartSiteAsync();
        // Ten samples are placed 0.5 to 9.5 days old. With 7-day retention, the three at 7.5, 8.5
        // and 9.5 days are eligible for pruning.
        _site.Database.Seed(Enumerable.Range(0, 10).Select(day => (object)new Sample5s { DeviceId = 10, Timestamp = _now.AddDays(-day).AddHours(-12) }).ToArray());

        var metrics = await GetAsync("/api/storage/metrics");
        var forecast = await GetAsync("/api/storage/forecast?retentionDays=7");

        Assert.True(metrics.GetProperty("databaseSizeBytes").GetInt64() > 0);
        var samples = forecast.GetProperty("topContributors").EnumerateArray().Single(table => table.GetProperty("name").GetString() == "Samples5s");
        Assert.Equal((10, 3), (samples.GetProperty("recordCount").GetInt32(), samples.GetProperty("pruneEligibleRows").GetInt32()));
    }

    [Fact]
    public async Task Environment_StoresTheReadingForTheZone()
    {
        await StartSiteAsync();
        var stamped = _now.AddMinutes(-20);

        // The first reading carries its own timestamp; the second has none.
        var first = await _site.Api.PostAsJsonAsync("/api/environment", new { zoneId = 1, temperature = 24.5, timestamp = stamped });
        var second = await _site.Api.PostAsJsonAsync("/api/environment", new { zoneId = 1, temperature = 26.0 });
        var unknown = await _site.Api.PostAsJsonAsync("/api/environment", new { zoneId = 99, temperature = 20.0 });

        // Zone 99 is unknown, so that post gets 404.
        Assert.Equal((HttpStatusCode.Created, HttpStatusCode.Created, HttpStatusCode.NotFound), (first.StatusCode, second.StatusCode, unknown.StatusCode));
        var history = await GetAsync($"/api/zones/1/history?metric=environment&{Range(TimeSpan.FromHours(1))}");
        Assert.Equal(new[] { 24.5, 26 }, Values(history));
        // The given timestamp comes back as sent, within a millisecond.
        Assert.Equal(stamped, history[0].GetProperty("timestamp").GetDateTime().ToUniversalTime(), TimeSpan.FromMilliseconds(1));
    }

    /// <summary>
    /// Unknown ids and weather left disabled give 404. An end before start, an unknown metric,
    /// grain or category, and a zero retention give 400.
    /// </summary>
    [Theory]
    [InlineData("/api/devices/99", HttpStatusCode.NotFound)]
    [InlineData("/api/zones/99", HttpStatusCode.NotFound)]
    [InlineData("/api/mining/pools/99/workers", HttpStatusCode.NotFound)]
    [InlineData("/api/weather", HttpStatusCode.NotFound)]
    [InlineData("/api/site/history?start=2024-05-30T10:00:00Z&end=2024-05-30T09:00:00Z", HttpStatusCode.BadRequest)]
    [InlineData("/api/devices/10/history?metric=noise", HttpStatusCode.BadRequest)]
    [InlineData("/api/usage?grain=hourly", HttpStatusCode.BadRequest)]
    [InlineData("/api/operations/logbook?category=gossip", HttpStatusCode.BadRequest)]
    [InlineData("/api/storage/forecast?retentionDays=0", HttpStatusCode.BadRequest)]
    public async Task BadRequests_AnswerNotFoundOrBadRequest(string path, HttpStatusCode status)
    {
        await StartSiteAsync();

        Assert.Equal(status, (await _site.Api.GetAsync(path)).StatusCode);
    }
}
