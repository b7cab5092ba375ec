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
