/*
 * Stores ObnefenReading values keyed by device id. It can replace a whole reading or only its
 * temperature, and it exposes a ReadingUpdated event carrying a reading.
 */
using AlveTia.Core.Models.Obnefen;

namespace AlveTia.Core.Interfaces;

public interface IDeviceStateService
{
    void UpdateReading(int deviceId, ObnefenReading reading);
    
    void UpdateTemperature(int deviceId, double temperature);
    
    ObnefenReading? GetReading(int deviceId);
    
    IEnumerable<ObnefenReading> GetAllReadings();
    
    event Action<ObnefenReading> ReadingUpdated;
}
