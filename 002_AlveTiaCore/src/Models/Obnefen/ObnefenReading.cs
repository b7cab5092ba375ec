namespace AlveTia.Core.Models.Obnefen;

/// <summary>
/// A device's latest electrical reading per phase (A, B, C), with temperature and the
/// device-specific extras as JSON in ExtendedData.
/// </summary>
public class ObnefenReading
{
    public int DeviceId { get; set; }
    public DateTime Timestamp { get; set; }
    public bool IsOnline { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public double WattsA { get; set; }
    public double WattsB { get; set; }
    public double WattsC { get; set; }
    public double WattsTotal { get; set; }
    public double AmpsA { get; set; }
    public double AmpsB { get; set; }
    public double AmpsC { get; set; }
    public double AmpsTotal { get; set; }
    public double VoltsA { get; set; }
    public double VoltsB { get; set; }
    public double VoltsC { get; set; }
    public double? VoltsMin { get; set; }
    public double? VoltsMax { get; set; }
    public double PowerFactor { get; set; }
    public double? Temperature { get; set; }
    public string ExtendedData { get; set; } = string.Empty;
}

/// <summary>What a meter answers over HTTP: its identity and one reading per channel.</summary>
public class ObnefenResponse
{
    public string DeviceName { get; set; } = string.Empty;
    public string Firmware { get; set; } = string.Empty;
    public List<ObnefenReading> Readings { get; set; } = [];
}
