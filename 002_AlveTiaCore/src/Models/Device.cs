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
    GigaHydro
}

public enum PduControlAction
{
    On,
    Off,
    Cycle
}
