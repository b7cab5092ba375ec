/*
 * Driver for one DeviceType. It connects, reads a Sample5s power sample and the firmware version,
 * and for PDUs lists outlets and controls one outlet by index.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IDeviceDriver
{
    DeviceType SupportedType { get; }
    Task<bool> ConnectAsync(Device device);
    Task<Sample5s> ReadPowerAsync(Device device);
    Task<string> GetFirmwareVersionAsync(Device device);

    // PDU Specific
    Task<List<PduOutlet>> GetOutletsAsync(Device device);
    Task<bool> ControlOutletAsync(Device device, int outletIndex, PduControlAction action);
}
