using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Stores the current weather as a WeatherSample every ten minutes (OpenWeatherMap's own update
/// rate) while weather is on; these samples are the weather history.
/// </summary>
public sealed class WeatherPollingService : BackgroundService
{
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);

    private readonly IWeatherService _weatherService;
    private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;
    private readonly ILogger<WeatherPollingService> _logger;

    public WeatherPollingService(
        IWeatherService weatherService,
        IDbContextFactory<TalraRaDbContext> contextFactory,
        ILogger<WeatherPollingService> logger)
    {
        _weatherService = weatherService;
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>Stores one sample when a real reading (not a notice) was had.</summary>
    internal async Task PollAsync(CancellationToken cancellationToken)
    {
        if (!_weatherService.IsEnabled)
        {
            return;
        }

        var weather = await _weatherService.GetCurrentWeatherAsync(cancellationToken);
        if (weather is null || weather.Description is "Set Location" or "Invalid API Key")
        {
            return;
        }

        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        db.WeatherSamples.Add(new WeatherSample
        {
            TimestampUtc = weather.Timestamp,
            Temperature = weather.Temperature,
            FeelsLike = weather.FeelsLike,
            Humidity = weather.Humidity,
            WindSpeed = weather.WindSpeed,
            Description = weather.Description
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => PollingLoop.RunAsync(PollAsync, () => RefreshInterval, _logger, stoppingToken);
}
