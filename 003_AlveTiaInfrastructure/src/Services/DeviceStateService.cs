using System.Collections.Concurrent;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models.Obnefen;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// The latest reading of each device, kept in memory and shared by the pollers, pages and API.
/// </summary>
public sealed class DeviceStateService : IDeviceStateService
{
    private readonly ConcurrentDictionary<int, ObnefenReading> _readings = new();

    public event Action<ObnefenReading> ReadingUpdated = delegate { };

    /// <summary>Stores the reading under the device id it is given for.</summary>
    public void UpdateReading(int deviceId, ObnefenReading reading)
    {
        reading.DeviceId = deviceId;
        _readings[deviceId] = reading;
        ReadingUpdated(reading);
    }

    /// <summary>
    /// Sets the temperature of the device's reading; a device with no reading yet (a temperature
    /// sensor) gets one that holds only the temperature.
    /// </summary>
    public void UpdateTemperature(int deviceId, double temperature)
    {
        var reading = _readings.AddOrUpdate(
            deviceId,
            id => new ObnefenReading { DeviceId = id, Timestamp = DateTime.UtcNow, IsOnline = true, Temperature = temperature },
            (_, existing) =>
            {
                existing.Temperature = temperature;
                return existing;
            });
        ReadingUpdated(reading);
    }

    public ObnefenReading? GetReading(int deviceId) => _readings.TryGetValue(deviceId, out var reading) ? reading : null;

    public IEnumerable<ObnefenReading> GetAllReadings() => _readings.Values.ToList();
}
