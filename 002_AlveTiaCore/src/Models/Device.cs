namespace AlveTia.Core.Models;

/// <summary>
/// Values are stored as integers, so new kinds go at the end.
/// </summary>
public enum DeviceType
{
    Obnefen,
    SnmpPdu,
    ModbusMeter,
    MqttSensor,
    RestApi,
    GigaAir,
    GigaHydro,
    HttpPdu,
    SmartPacFan,
    InternalMonitoringBoard,
    GigaPlug,
    GigaHive,
    Modbus = ModbusMeter,
    Gigaair = GigaAir
}

public enum PduControlAction
{
    On,
    Off,
    Cycle,
    TurnOn = On,
    TurnOff = Off
}

/// <summary>
/// A metered device (meter, PDU, sensor or container) polled by its driver and placed in a zone.
/// </summary>
public class Device
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public DeviceType DeviceType { get; set; }
    /// <summary>Driver-specific settings as JSON text.</summary>
    public string DriverConfig { get; set; } = string.Empty;
    public double? PowerFactorOverride { get; set; }
    /// <summary>When the driver last read the device successfully.</summary>
    public DateTime? LastSuccess { get; set; }
    /// <summary>Address of the device on an outside bus or controller, with its channel there.</summary>
    public string? ExternalId { get; set; }
    public int Channel { get; set; }
    public int? ZoneId { get; set; }
    public Zone? Zone { get; set; }
    public int? ContainerId { get; set; }
}

/// <summary>One outlet of a PDU as its driver reads it.</summary>
public class PduOutlet
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsOn { get; set; }
    public double CurrentAmps { get; set; }
    public double PowerWatts { get; set; }
    public double EnergyKwh { get; set; }
    public double PowerFactor { get; set; }
}

/// <summary>
/// The operator's settings for one PDU outlet; essential outlets are never switched off by
/// curtailment.
/// </summary>
public class PduOutletConfig
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public int OutletIndex { get; set; }
    public string CustomName { get; set; } = string.Empty;
    public bool IsEssential { get; set; }
}
