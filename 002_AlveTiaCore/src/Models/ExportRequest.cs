namespace AlveTia.Core.Models;

/// <summary>Which history to write to a CSV file, and where.</summary>
public class ExportRequest
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    /// <summary>Devices to include; empty exports every device.</summary>
    public List<int> DeviceIds { get; set; } = [];
    public string FilePath { get; set; } = string.Empty;
}
