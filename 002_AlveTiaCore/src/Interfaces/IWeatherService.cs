/*
 * Weather source offering current conditions, location search, history over a time range, and
 * hourly and daily forecasts, each of which can be cancelled.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IWeatherService
{
    /// <summary>
    /// Callers can check IsEnabled before querying, and current weather may come back null.
    /// </summary>
    bool IsEnabled { get; }
    Task<WeatherData?> GetCurrentWeatherAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WeatherLocationResult>> SearchLocationsAsync(
        string query,
        CancellationToken cancellationToken = default);
    Task<List<WeatherData>> GetHistoricalWeatherAsync(
        DateTime start,
        DateTime endTime,
        CancellationToken cancellationToken = default);
    Task<List<HourlyForecast>> GetHourlyForecastAsync(CancellationToken cancellationToken = default);
    Task<List<DailyForecast>> GetDailyForecastAsync(CancellationToken cancellationToken = default);
}
