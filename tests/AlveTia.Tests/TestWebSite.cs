/*
 * Builds a test host around ApiService, with a fresh database, fake HTTP and an in-memory device
 * state in one provider, and picks two loopback ports on construction. StartAsync must come first:
 * it writes the settings row with those ports and starts the service. After that, Pages and Api
 * reach it, and DisposeAsync stops it before deleting the database.
 */
using System.Net;
using System.Net.Sockets;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;
using AlveTia.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTia.Tests;

/// <summary>
/// The real ApiService over a temp database, with the Infrastructure services the composition
/// root registers, listening on free local ports; outside servers are faked by FakeHttp.
/// </summary>
public sealed class TestWebSite : IAsyncDisposable
{
    private ApiService? _api;

    public TestWebSite()
    {
        Database = new TestDatabase(services =>
        {
            // The same FakeHttp serves every named client, so tests add answers to and read
            // Requests from the object they hold.
            services.AddSingleton<IHttpClientFactory>(Http);
            // Registering the instance lets a test set or inspect the device state the server
            // sees.
            services.AddSingleton<IDeviceStateService>(DeviceState);
            services.AddSingleton<ISecretProtector, ReversibleProtector>();
            services.AddSingleton<IAppDefaultSecretsProvider, AppDefaultSecretsProvider>();
            services.AddTransient<IAppSettingsRepository, AppSettingsRepository>();
            services.AddSingleton<IAppSecretsService, AppSecretsService>();
            services.AddTransient<IHistoryRepository, HistoryRepository>();
            services.AddTransient<IPoolRepository, PoolRepository>();
            services.AddSingleton<IMaintenanceService, MaintenanceService>();
            services.AddSingleton<IStorageService, StorageService>();
            services.AddSingleton<IWeatherService, OpenWeatherMapService>();
            // The scraper is built by hand with a client from FakeHttp and a logger that discards
            // output.
            services.AddSingleton<IErcotPriceScraper>(sp => new ErcotPriceScraper(Http.CreateClient("ercot"), NullLogger<ErcotPriceScraper>.Instance));
            services.AddSingleton<PriceService>();
            // Forwarding the interface to the concrete registration keeps one PriceService
            // instance for both.
            services.AddSingleton<IPriceService>(sp => sp.GetRequiredService<PriceService>());
            services.AddSingleton<IBtcPriceService, BtcPriceService>();
            services.AddSingleton<IEnergyAggregationService, EnergyAggregationService>();
            services.AddSingleton<IEnergyUsageService, EnergyUsageService>();
            services.AddSingleton<IXlsxReportWriter, XlsxReportWriter>();
            services.AddSingleton<IPdfReportWriter, PdfReportWriter>();
            services.AddSingleton<ApiService>();
        });
    }

    public TestDatabase Database { get; }

    public FakeHttp Http { get; } = new();

    public DeviceStateService DeviceState { get; } = new();

    /// <summary>
    /// Each port comes from binding port 0 on loopback, letting the OS choose, then releasing it.
    /// </summary>
    public int PagePort { get; } = FreePort();

    public int ApiPort { get; } = FreePort();

    /// <summary>
    /// Each read makes a new client, which the caller owns and disposes.
    /// </summary>
    public HttpClient Pages => new() { BaseAddress = new Uri($"http://127.0.0.1:{PagePort}") };

    public HttpClient Api => new() { BaseAddress = new Uri($"http://127.0.0.1:{ApiPort}") };

    /// <summary>Stores the site settings with the two ports, then starts the server as the host would.</summary>
    public async Task<ApiService> StartAsync(SiteSettings settings, bool webServer = true, bool api = true)
    {
        // The row is stored with Id 1 and seeded before ApiService is resolved, so it exists when
        // the service starts.
        settings.Id = 1;
        settings.WebServerPort = PagePort;
        settings.ApiPort = ApiPort;
        settings.IsWebServerEnabled = webServer;
        settings.ApiEnabled = api;
        Database.Seed(settings);
        _api = Database.Services.GetRequiredService<ApiService>();
        await _api.StartAsync(CancellationToken.None);
        return _api;
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping only happens when StartAsync was called.
        if (_api is not null)
        {
            await _api.StopAsync(CancellationToken.None);
        }

        // The database goes last, since disposing it disposes the provider and deletes the folder.
        Database.Dispose();
    }
}
