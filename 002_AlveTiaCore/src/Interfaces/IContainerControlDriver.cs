/*
 * Sets fan mode, speed and power, curve factor, temperature limits and temperature scale on a
 * Device, and reads telemetry from it. Each setter returns a bool. GetTelemetryAsync returns a
 * nullable GigaAirTelemetry, so callers must handle a missing reading.
 */
using AlveTia.Core.Models;
using System.Threading.Tasks;

namespace AlveTia.Core.Interfaces;

public interface IContainerControlDriver
{
    Task<bool> SetFanModeAsync(Device device, bool isManual);
    Task<bool> SetFanSpeedAsync(Device device, int speedPercent);
    Task<bool> SetFanPowerAsync(Device device, bool powerOn);
    Task<bool> SetCurveFactorAsync(Device device, double factor);
    Task<bool> SetMinTempAsync(Device device, double tempCelsius);
    Task<bool> SetMaxTempAsync(Device device, double tempCelsius);
    Task<bool> SetTempScaleAsync(Device device, string scale);
    Task<GigaAirTelemetry?> GetTelemetryAsync(Device device);
}
