/*
 * Tests the price, bitcoin and weather services, with HTTP answered by FakeHttp, which is
 * registered as the IHttpClientFactory and records each request URI. ErcotPriceScraper runs on
 * canned HTML. PriceService is built with a ScriptedScraper that hands out one queued price per
 * poll, so each PollAsync call steps through the list. BtcPricePollingService and
 * OpenWeatherMapService read canned JSON. Site settings seeded in the database turn each feature
 * on or off and supply thresholds, units, location and an encrypted API key.
 */
using System.Net;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Core.Models.Obnefen;
using AlveTia.Infrastructure.Data;
using AlveTia.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTia.Tests.Infrastructure;

public class PricesAndWeatherTests : IDisposable
{
    /// <summary>
    /// Two intervals of one operating day; the later 0030 row holds the prices the scraper must
    /// pick.
    /// </summary>
    private const string ErcotPage = """
        <html><body><table class="tableStyle">
        <tr><th class="headerValueClass">Oper Day</th><th class="headerValueClass">Interval Ending</th><th class="headerValueClass">HB_NORTH</th><th class="headerValueClass">LZ_NORTH</th></tr>
        <tr><td class="labelClassCenter">12/13/2026</td><td class="labelClassCenter">0015</td><td class="labelClassRight">21.10</td><td class="labelClassRight">22.50</td></tr>
        <tr><td class="labelClassCenter">12/13/2026</td><td class="labelClassCenter">0030</td><td class="labelClassRight">-3.05</td><td class="labelClassRight">-4.25</td></tr>
        </table></body></html>
        """;

    private readonly FakeHttp _http = new();
    private readonly DeviceStateService _deviceState = new();
    private readonly TestDatabase _database;

    public PricesAndWeatherTests()
    {
        // Registers the fakes plus the settings, secrets and history services that the price,
        // bitcoin and weather services take from the container.
        _database = new TestDatabase(services =>
        {
            services.AddSingleton<IHttpClientFactory>(_http);
            services.AddSingleton<IDeviceStateService>(_deviceState);
            services.AddSingleton<ISecretProtector, ReversibleProtector>();
            services.AddSingleton<IAppDefaultSecretsProvider, AppDefaultSecretsProvider>();
            services.AddTransient<IAppSettingsRepository, AppSettingsRepository>();
            services.AddSingleton<IAppSecretsService, AppSecretsService>();
            services.AddTransient<IHistoryRepository, HistoryRepository>();
        });
    }

    public void Dispose() => _database.Dispose();

    /// <summary>
    /// A new scraper for each call, on a client from the fake factory.
    /// </summary>
    private ErcotPriceScraper Scraper() => new(_http.CreateClient("ercot"), NullLogger<ErcotPriceScraper>.Instance);

    [Fact]
    public async Task ErcotScraper_ReadsTheZonesPriceFromTheNewestRow()
    {
        _http.Answer("real_time_spp", ErcotPage);

        // The scraper returns the newest row's value, -4.25, not the earlier 22.50. Zone names
        // match in any case, and an unknown zone gives null.
        Assert.Equal(-4.25, await Scraper().ScrapPriceAsync("LZ_NORTH"));
        Assert.Equal(-3.05, await Scraper().ScrapPriceAsync("hb_north"));
        Assert.Null(await Scraper().ScrapPriceAsync("LZ_MARS"));
    }

    [Theory]
    [InlineData("<html>maintenance</html>", HttpStatusCode.OK)]
    [InlineData("<table><tr><th>LZ_NORTH</th></tr><tr><td>n/a</td></tr></table>", HttpStatusCode.OK)]
    [InlineData("", HttpStatusCode.ServiceUnavailable)]
    public async Task ErcotScraper_GivesNoPriceForAPageWithoutOne(string page, HttpStatusCode status)
    {
        // A page without a table, a non-numeric cell and an error status each give null.
        _http.Answer("real_time_spp", page, status);

        Assert.Null(await Scraper().ScrapPriceAsync("LZ_NORTH"));
    }

    private PriceService PriceService(params double?[] prices)
    {
        // Each scrape dequeues the next price; a poll beyond the end of the list makes Dequeue
        // throw InvalidOperationException.
        var queue = new Queue<double?>(prices);
        var scraper = new ScriptedScraper(() => queue.Dequeue());
        // The scraper is passed explicitly, and ActivatorUtilities fills the remaining constructor
        // arguments from the database's services.
        return ActivatorUtilities.CreateInstance<PriceService>(_database.Services, (IErcotPriceScraper)scraper);
    }

    /// <summary>
    /// Thresholds used below: curtail 50, resume 30, amazing 20, negative 0, with a 5-minute poll
    /// interval.
    /// </summary>
    private void SeedPricing() => _database.Seed(new SiteSettings
    {
        Id = 1,
        PricingEnabled = true,
        PricingZone = "LZ_NORTH",
        PricingPollIntervalMinutes = 5,
        CurtailThreshold = 50,
        ResumeThreshold = 30,
        AmazingThreshold = 20,
        NegativePriceThreshold = 0
    });

    [Fact]
    public async Task PricePoll_StoresEachPriceRatesItAndRecordsNegativePrices()
    {
        SeedPricing();
        // 12 kW of load on device 1, which feeds the grid earnings asserted below.
        _deviceState.UpdateReading(1, new ObnefenReading { WattsTotal = 12_000 });
        var service = PriceService(60, 40, 25, 10, -20);
        var statuses = new List<PriceStatus>();
        service.PriceUpdated += _ => statuses.Add(service.CurrentStatus);

        for (var poll = 0; poll < 5; poll++)
        {
            await service.PollAsync(CancellationToken.None);
        }

        // 60 is over curtail 50; 40 is still High although it is under curtail; 25 is under resume
        // 30 but above amazing 20; 10 is under 20; -20 is under the negative threshold 0.
        Assert.Equal(new[] { PriceStatus.High, PriceStatus.High, PriceStatus.Normal, PriceStatus.Amazing, PriceStatus.Negative }, statuses);
        Assert.Equal(-20, service.LastPrice);
        // Every poll stores its price in history, in order.
        Assert.Equal(new[] { 60d, 40, 25, 10, -20 }, (await service.GetHistoryAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow)).Select(sample => sample.Price));
        using var db = _database.CreateContext();
        var negative = Assert.Single(db.NegativePriceEvents);
        // -20 per MWh is 0.02 per kWh in magnitude, and the event lasts one 5-minute poll
        // interval.
        Assert.Equal(("LZ_NORTH", 5, 0.02m), (negative.ZoneId, negative.DurationMinutes, negative.PricePerKwh));
        // 12 kW over 5 minutes is 1 kWh, and 1 kWh at 0.02 gives 0.02.
        Assert.Equal(0.02m, negative.GridEarnings);
    }

    [Fact]
    public async Task PricePoll_MarksTheFeedOutAfterFailuresAndHealthyAgainAfterAGoodPoll()
    {
        SeedPricing();
        // Three failed scrapes, then one good price of 35.
        var service = PriceService(null, null, null, 35);
        var changes = new List<bool>();
        service.FeedHealthChanged += health => changes.Add(health.IsOutageActive);

        for (var poll = 0; poll < 3; poll++)
        {
            await service.PollAsync(CancellationToken.None);
        }

        // After the third failure the outage is active, with three consecutive failures.
        Assert.True(service.FeedHealth.IsOutageActive);
        Assert.Equal(3, service.FeedHealth.ConsecutiveFailures);

        await service.PollAsync(CancellationToken.None);

        Assert.False(service.FeedHealth.IsOutageActive);
        Assert.Equal(0, service.FeedHealth.ConsecutiveFailures);
        // Only two events in all: one when the outage begins and one on recovery.
        Assert.Equal(new[] { true, false }, changes);
    }

    [Fact]
    public async Task PricePoll_DoesNothingWhilePricingIsOff()
    {
        _database.Seed(new SiteSettings { Id = 1, PricingEnabled = false });
        // The queue is empty, so any scrape would throw; the null result shows that no scrape
        // happened.
        var service = PriceService();

        Assert.Null(await service.PollAsync(CancellationToken.None));
        Assert.False(service.IsEnabled);
    }

    [Fact]
    public async Task BtcPolling_WorksOutTheHashPriceAndStoresASample()
    {
        _database.Seed(new SiteSettings { Id = 1, BtcPriceEnabled = true });
        // Answer calls chain: one for the price feed, one for the network hashrate and difficulty.
        _http.Answer("/api/v1/prices", """{"time":1765600000,"USD":90000,"EUR":80000}""")
             .Answer("/api/v1/mining/hashrate/3d", """{"hashrates":[],"currentHashrate":9.0e20,"currentDifficulty":1.3e14}""");
        var btc = _database.Get<BtcPriceService>();

        // Runs one poll with the resolved BtcPriceService passed in explicitly, so its properties
        // can be read afterwards.
        await ActivatorUtilities.CreateInstance<BtcPricePollingService>(_database.Services, (IBtcPriceService)btc).PollAsync(CancellationToken.None);

        Assert.Equal(90000, btc.CurrentPrice);
        // The network hashrate of 9.0e20 is stored divided by 10^12.
        Assert.Equal(900_000_000, btc.NetworkHashrate);
        Assert.Equal(1.3e14, btc.Difficulty);
        // The hash price is checked to nine decimals, and the stored sample must carry the same
        // value.
        Assert.Equal(0.045, btc.HashPrice, 9);
        using var db = _database.CreateContext();
        Assert.Equal(0.045, Assert.Single(db.BtcPriceSamples).HashPrice, 9);
    }

    /// <summary>
    /// Seeds weather settings; an unlocated site gets latitude and longitude 0, and the key is
    /// stored protected by ReversibleProtector.
    /// </summary>
    private OpenWeatherMapService Weather(bool enabled = true, string units = "metric", string key = "owm-key", bool located = true)
    {
        var protector = new ReversibleProtector();
        _database.Seed(new SiteSettings
        {
            Id = 1,
            WeatherEnabled = enabled,
            WeatherUnits = units,
            WeatherLatitude = located ? 32.7 : 0,
            WeatherLongitude = located ? -97.3 : 0,
            WeatherApiKeyEncrypted = protector.Protect(key)
        });
        return _database.Get<OpenWeatherMapService>();
    }

    [Fact]
    public async Task Weather_ReadsTheCurrentWeatherTheForecastsAndPlacesInMetricUnits()
    {
        // The two forecast entries are 10800 s apart and fall within one day.
        _http.Answer("data/2.5/weather", """{"dt":1765627200,"main":{"temp":12.5,"feels_like":11.0,"temp_min":10,"temp_max":14,"humidity":70},"weather":[{"description":"light rain","icon":"10d"}],"wind":{"speed":4.1,"deg":200,"gust":7.2}}""")
             .Answer("data/2.5/forecast", """{"list":[{"dt":1765627200,"main":{"temp":12,"feels_like":11,"temp_min":11,"temp_max":13,"humidity":70},"weather":[{"description":"rain","icon":"10d"}],"wind":{"speed":4,"deg":0,"gust":0},"pop":0.8},{"dt":1765638000,"main":{"temp":9,"feels_like":8,"temp_min":8,"temp_max":9,"humidity":80},"weather":[{"description":"clouds","icon":"04n"}],"wind":{"speed":2,"deg":0,"gust":0},"pop":0.2}]}""")
             .Answer("geo/1.0/direct", """[{"name":"Fort Worth","lat":32.75,"lon":-97.33,"country":"US","state":"Texas"}]""");
        // Units are set to imperial, yet the requests are checked for metric below.
        var weather = Weather(units: "imperial");

        var current = await weather.GetCurrentWeatherAsync();
        var hourly = await weather.GetHourlyForecastAsync();
        var daily = await weather.GetDailyForecastAsync();
        var places = await weather.SearchLocationsAsync("Fort Worth");

        Assert.Equal((12.5, 70, "light rain", 7.2), (current!.Temperature, current.Humidity, current.Description, current.WindGust));
        Assert.Equal(new[] { 12d, 9 }, hourly.Select(hour => hour.Temperature));
        var day = Assert.Single(daily);
        // The day combines both entries: lowest temp_min 8, highest temp_max 13, highest pop 0.8.
        Assert.Equal((8d, 13d, 0.8, "rain"), (day.TempMin, day.TempMax, day.Pop, day.Description));
        // The place text joins name, state and country.
        Assert.Equal("Fort Worth, Texas, US", Assert.Single(places).ToString());
        // Every request to a /data/ path asks for metric units, whatever the setting.
        Assert.All(_http.Requests.Where(uri => uri.AbsolutePath.StartsWith("/data/")), uri => Assert.Contains("units=metric", uri.Query));
    }

    [Theory]
    [InlineData(false, "owm-key", true, null)]
    [InlineData(true, "", true, null)]
    [InlineData(true, "owm-key", false, "Set Location")]
    [InlineData(true, "bad-key", true, "Invalid API Key")]
    public async Task Weather_CurrentReadingNeedsWeatherOnAKeyAndALocation(bool enabled, string key, bool located, string? notice)
    {
        // The weather endpoint always answers 401, so only a case that passes the checks ever sees
        // it.
        _http.Answer("data/2.5/weather", "{}", HttpStatusCode.Unauthorized);
        var weather = Weather(enabled, key: key, located: located);

        // Disabled or keyless gives null, no location gives a "Set Location" notice, and the 401
        // becomes an "Invalid API Key" notice.
        Assert.Equal(notice, (await weather.GetCurrentWeatherAsync())?.Description);
        Assert.Empty(await weather.GetHourlyForecastAsync());
        // Only the bad-key case makes requests, one for current weather and one for the hourly
        // forecast; the other cases stop before any request.
        Assert.Equal(notice == "Invalid API Key" ? 2 : 0, _http.Requests.Count);
    }

    /// <summary>
    /// Ignores the zone and returns whatever the supplied function yields.
    /// </summary>
    private sealed class ScriptedScraper(Func<double?> next) : IErcotPriceScraper
    {
        public Task<double?> ScrapPriceAsync(string zone, CancellationToken ct = default) => Task.FromResult(next());
    }
}
