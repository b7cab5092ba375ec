namespace AlveTia.Core.Models;

/// <summary>An address range that discovery scans, kept with the site settings.</summary>
public class ScanRange
{
    public int Id { get; set; }
    public string Label { get; set; } = string.Empty;
    public string StartIp { get; set; } = string.Empty;
    public string EndIp { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}

/// <summary>A device that answered a discovery probe.</summary>
public class DiscoveredDevice
{
    public string IpAddress { get; set; } = string.Empty;
    public DeviceType DeviceType { get; set; }
    public string Name { get; set; } = string.Empty;
    public DiscoveryInboxStatus Status { get; set; }
}
