/*
 * Stores devices: look up by id, list all, and save. GetByIdAsync returns a nullable Device, so a
 * missing id surfaces as null.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IDeviceRepository
{
    Task<Device?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<List<Device>> GetAllAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(Device device, CancellationToken cancellationToken = default);
}
