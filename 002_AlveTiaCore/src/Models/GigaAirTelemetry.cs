namespace AlveTia.Core.Models;

/// <summary>A Giga Air container's fan and temperature state as its controller reports it.</summary>
public class GigaAirTelemetry
{
    public DateTime Timestamp { get; set; }
    public double CurrentTemp1 { get; set; }
    public double CurrentTemp2 { get; set; }
    public int FanSpeed { get; set; }
    /// <summary>Fan speed, in percent, used in manual mode.</summary>
    public int ManualFanSpeed { get; set; }
    /// <summary>True means Auto mode.</summary>
    public bool FanMode { get; set; }
    public double Power { get; set; }
    public double MinTemp { get; set; }
    public double MaxTemp { get; set; }
    /// <summary>"celsius" or "fahrenheit".</summary>
    public string? TempScale { get; set; }
    public string AlarmCodes { get; set; } = string.Empty;
}

/// <summary>A fan profile that weather automation applies to Giga Air containers.</summary>
public class GigaAirFanProfile
{
    public int Id { get; set; }
    /// <summary>The same key as Id; 0 marks a profile not saved yet.</summary>
    public int ProfileId => Id;
    public string Name { get; set; } = string.Empty;
    public string WattageMode { get; set; } = string.Empty;
    public int TargetWatts { get; set; }
    public int MinWatts { get; set; }
    public int CapWatts { get; set; }
    public int MinRpm { get; set; }
    public int MaxRpm { get; set; }
    public bool IsDefault { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>The switch of Giga Air weather automation and the outcome of its last run.</summary>
public class GigaAirWeatherAutomationSettings
{
    public int Id { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime? LastEvaluatedAtUtc { get; set; }
    public string? LastAppliedProfileName { get; set; }
    public string LastStatus { get; set; } = string.Empty;
    public string LastStatusMessage { get; set; } = string.Empty;
    public int LastTargetDeviceCount { get; set; }
    public int LastSuccessfulDeviceCount { get; set; }
    public int LastFailedDeviceCount { get; set; }
}
