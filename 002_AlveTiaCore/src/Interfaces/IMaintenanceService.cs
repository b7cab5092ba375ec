/*
 * Creates, ends and lists maintenance windows. A window has a MaintenanceScope with an optional
 * target id and name. FindActiveWindowAsync looks up an active window by the same scope and target
 * id pair.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IMaintenanceService
{
    /// <summary>
    /// duration is nullable, and reason is the only text parameter that is not nullable. notes and
    /// createdBy default to null.
    /// </summary>
    Task<MaintenanceWindow> StartMaintenanceAsync(
        MaintenanceScope scope,
        int? targetId,
        string? targetName,
        TimeSpan? duration,
        string reason,
        string? notes = null,
        string? createdBy = null,
        CancellationToken cancellationToken = default);

    Task<bool> EndMaintenanceAsync(int maintenanceWindowId, string? endedBy = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MaintenanceWindow>> GetActiveWindowsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// limit defaults to 50 when the caller passes no value.
    /// </summary>
    Task<IReadOnlyList<MaintenanceWindow>> GetRecentWindowsAsync(int limit = 50, CancellationToken cancellationToken = default);

    Task<MaintenanceWindow?> FindActiveWindowAsync(MaintenanceScope scope, int? targetId, CancellationToken cancellationToken = default);
}
