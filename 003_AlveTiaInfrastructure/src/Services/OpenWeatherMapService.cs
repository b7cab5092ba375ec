using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// Weather at the site's coordinates from OpenWeatherMap, always asked in metric units (°C, m/s)
/// because the pages convert for display. Historical weather comes from the stored samples.
/// Disabled, keyless or failed calls give null or empty lists; a refused key and unset coordinates
/// come back as the notices "Invalid API Key" and "Set Location" in Description.
/// </summary>
public sealed class OpenWeatherMapService : IWeatherService
{
    public const string BaseUrl = "https://api.openweathermap.org/";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDbContextFactory<TalraRaDbContext> _contextFactory;
    private readonly IAppSecretsService _secrets;
    private readonly ILogger<OpenWeatherMapService> _logger;

    public OpenWeatherMapService(
        IHttpClientFactory httpClientFactory,
        IDbContextFactory<TalraRaDbContext> contextFactory,
        IAppSecretsService secrets,
        ILogger<OpenWeatherMapService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _contextFactory = contextFactory;
        _secrets = secrets;
        _logger = logger;
    }

    public bool IsEnabled => LoadSettings()?.WeatherEnabled == true;

    public async Task<WeatherData?> GetCurrentWeatherAsync(CancellationToken cancellationToken = default)
    {
        var site = await SiteAsync(cancellationToken);
        if (site is null)
        {
            return null;
        }

        if (site.Value.Settings.WeatherLatitude == 0 && site.Value.Settings.WeatherLongitude == 0)
        {
            return new WeatherData { Timestamp = DateTime.UtcNow, Description = "Set Location" };
        }

        try
        {
            var current = await GetAsync<CurrentPayload>($"data/2.5/weather?{Location(site.Value.Settings)}&units=metric&appid={site.Value.Key}", cancellationToken);
            return current is null ? null : new WeatherData
            {
                Timestamp = DateTimeOffset.FromUnixTimeSeconds(current.Dt).UtcDateTime,
                Temperature = current.Main.Temp,
                FeelsLike = current.Main.FeelsLike,
                Humidity = current.Main.Humidity,
                Description = current.Weather.FirstOrDefault()?.Description ?? string.Empty,
                Icon = current.Weather.FirstOrDefault()?.Icon ?? string.Empty,
                WindSpeed = current.Wind.Speed,
                WindDeg = current.Wind.Deg,
                WindGust = current.Wind.Gust
            };
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            return new WeatherData { Timestamp = DateTime.UtcNow, Description = "Invalid API Key" };
        }
        catch (Exception ex) when (IsCallFailure(ex, cancellationToken))
        {
            _logger.LogWarning(ex, "Current weather could not be read.");
            return null;
        }
    }

    /// <summary>Places matching the text, for picking the site's coordinates; needs only a key.</summary>
    public async Task<IReadOnlyList<WeatherLocationResult>> SearchLocationsAsync(string query, CancellationToken cancellationToken = default)
    {
        var settings = await LoadSettingsAsync(cancellationToken);
        var key = settings is null ? null : _secrets.GetWeatherApiKey(settings);
        if (key is null || string.IsNullOrWhiteSpace(query))
        {
            return [];
        }

        try
        {
            var places = await GetAsync<List<PlacePayload>>($"geo/1.0/direct?q={Uri.EscapeDataString(query.Trim())}&limit=5&appid={key}", cancellationToken);
            return (places ?? []).Select(place => new WeatherLocationResult
            {
                Name = place.Name,
                State = place.State,
                Country = place.Country,
                Latitude = place.Lat,
                Longitude = place.Lon
            }).ToList();
        }
        catch (Exception ex) when (IsCallFailure(ex, cancellationToken))
        {
            _logger.LogWarning(ex, "Weather location search failed.");
            return [];
        }
    }

    /// <summary>The stored weather samples in the range, oldest first.</summary>
    public async Task<List<WeatherData>> GetHistoricalWeatherAsync(DateTime start, DateTime endTime, CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.WeatherSamples
            .AsNoTracking()
            .Where(sample => sample.TimestampUtc >= start && sample.TimestampUtc <= endTime)
            .OrderBy(sample => sample.TimestampUtc)
            .Select(sample => new WeatherData
            {
                Timestamp = sample.TimestampUtc,
                Temperature = sample.Temperature,
                FeelsLike = sample.FeelsLike,
                Humidity = sample.Humidity,
                WindSpeed = sample.WindSpeed,
                Description = sample.Description
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>The 3-hourly forecast of the next five days.</summary>
    public async Task<List<HourlyForecast>> GetHourlyForecastAsync(CancellationToken cancellationToken = default)
        => (await ForecastAsync(cancellationToken)).Select(item => new HourlyForecast
        {
            Timestamp = DateTimeOffset.FromUnixTimeSeconds(item.Dt).UtcDateTime,
            Temperature = item.Main.Temp,
            Description = item.Weather.FirstOrDefault()?.Description ?? string.Empty,
            Icon = item.Weather.FirstOrDefault()?.Icon ?? string.Empty,
            Pop = item.Pop,
            WindSpeed = item.Wind.Speed
        }).ToList();

    /// <summary>
    /// The forecast per UTC day: lowest and highest temperature, highest chance of rain, mean wind,
    /// and the description of the slot nearest midday.
    /// </summary>
    public async Task<List<DailyForecast>> GetDailyForecastAsync(CancellationToken cancellationToken = default)
        => (await ForecastAsync(cancellationToken))
            .GroupBy(item => DateTimeOffset.FromUnixTimeSeconds(item.Dt).UtcDateTime.Date)
            .Select(day =>
            {
                var midday = day.MinBy(item => Math.Abs(DateTimeOffset.FromUnixTimeSeconds(item.Dt).UtcDateTime.Hour - 12))!;
                return new DailyForecast
                {
                    Date = day.Key,
                    TempMin = day.Min(item => item.Main.TempMin),
                    TempMax = day.Max(item => item.Main.TempMax),
                    Pop = day.Max(item => item.Pop),
                    WindSpeed = day.Average(item => item.Wind.Speed),
                    Description = midday.Weather.FirstOrDefault()?.Description ?? string.Empty,
                    Icon = midday.Weather.FirstOrDefault()?.Icon ?? string.Empty
                };
            })
            .ToList();

    private async Task<List<ForecastItem>> ForecastAsync(CancellationToken cancellationToken)
    {
        var site = await SiteAsync(cancellationToken);
        if (site is null || (site.Value.Settings.WeatherLatitude == 0 && site.Value.Settings.WeatherLongitude == 0))
        {
            return [];
        }

        try
        {
            var forecast = await GetAsync<ForecastPayload>($"data/2.5/forecast?{Location(site.Value.Settings)}&units=metric&appid={site.Value.Key}", cancellationToken);
            return forecast?.List ?? [];
        }
        catch (Exception ex) when (IsCallFailure(ex, cancellationToken))
        {
            _logger.LogWarning(ex, "Weather forecast could not be read.");
            return [];
        }
    }

    /// <summary>The settings and key when weather is on and a key is set; otherwise null.</summary>
    private async Task<(SiteSettings Settings, string Key)?> SiteAsync(CancellationToken cancellationToken)
    {
        var settings = await LoadSettingsAsync(cancellationToken);
        if (settings?.WeatherEnabled != true)
        {
            return null;
        }

        var key = _secrets.GetWeatherApiKey(settings);
        return key is null ? null : (settings, Uri.EscapeDataString(key));
    }

    private async Task<T?> GetAsync<T>(string relativeUrl, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient(nameof(OpenWeatherMapService));
        return await client.GetFromJsonAsync<T>(BaseUrl + relativeUrl, cancellationToken);
    }

    private static string Location(SiteSettings settings)
        => string.Create(CultureInfo.InvariantCulture, $"lat={settings.WeatherLatitude}&lon={settings.WeatherLongitude}");

    private static bool IsCallFailure(Exception ex, CancellationToken cancellationToken)
        => ex is HttpRequestException or System.Text.Json.JsonException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested);

    private SiteSettings? LoadSettings()
    {
        using var db = _contextFactory.CreateDbContext();
        return db.SiteSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefault();
    }

    private async Task<SiteSettings?> LoadSettingsAsync(CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.SiteSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync(cancellationToken);
    }

    private sealed record CurrentPayload(long Dt, MainPayload Main, List<ConditionPayload> Weather, WindPayload Wind);

    private sealed record ForecastPayload(List<ForecastItem> List);

    private sealed record ForecastItem(long Dt, MainPayload Main, List<ConditionPayload> Weather, WindPayload Wind, double Pop);

    private sealed record MainPayload(
        double Temp,
        [property: JsonPropertyName("feels_like")] double FeelsLike,
        [property: JsonPropertyName("temp_min")] double TempMin,
        [property: JsonPropertyName("temp_max")] double TempMax,
        int Humidity);

    private sealed record ConditionPayload(string Description, string Icon);

    private sealed record WindPayload(double Speed, int Deg, double Gust);

    private sealed record PlacePayload(string Name, double Lat, double Lon, string Country, string? State);
}
