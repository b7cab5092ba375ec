namespace AlveTia.Core.Models;

/// <summary>
/// A breaker-fed area of the site; zones nest through ParentZoneId.
/// </summary>
public class Zone
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int? ParentZoneId { get; set; }
    /// <summary>Sort position among siblings; zero or less means unset (see ZoneOrdering).</summary>
    public int DisplayOrder { get; set; }
    public double BreakerAmps { get; set; }
    public int PhaseCount { get; set; } = 3;
    public double NominalVoltage { get; set; }
    public bool EnvironmentalTelemetryEnabled { get; set; }
    public ICollection<Device> Devices { get; set; } = new List<Device>();
    public ICollection<Zone> SubZones { get; set; } = new List<Zone>();
}
