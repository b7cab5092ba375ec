namespace AlveTia.Core.Models;

/// <summary>
/// A weather reading in metric units (°C, m/s). Description carries the service's notices
/// ("Invalid API Key", "Set Location") when no reading could be made.
/// </summary>
public class WeatherData
{
    public DateTime Timestamp { get; set; }
    public double Temperature { get; set; }
    public double FeelsLike { get; set; }
    public int Humidity { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public double WindSpeed { get; set; }
    public int WindDeg { get; set; }
    public double WindGust { get; set; }
}

public class HourlyForecast
{
    public DateTime Timestamp { get; set; }
    public double Temperature { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    /// <summary>Probability of precipitation, 0 to 1.</summary>
    public double Pop { get; set; }
    public double WindSpeed { get; set; }
}

public class DailyForecast
{
    public DateTime Date { get; set; }
    public double TempMin { get; set; }
    public double TempMax { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public double Pop { get; set; }
    public double WindSpeed { get; set; }
}

/// <summary>A place found by a location search.</summary>
public class WeatherLocationResult
{
    public string Name { get; set; } = string.Empty;
    public string? State { get; set; }
    public string Country { get; set; } = string.Empty;
    public double Latitude { get; set; }
    public double Longitude { get; set; }

    public override string ToString()
        => string.Join(", ", new[] { Name, State, Country }.Where(part => !string.IsNullOrWhiteSpace(part)));
}
