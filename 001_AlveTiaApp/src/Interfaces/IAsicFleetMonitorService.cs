/*
 * Contract for a fleet monitor that exposes the current miner states and an overall status. It
 * raises events when the fleet, scan progress or status changes, and accepts cancellable refresh
 * and full-scan requests.
 */
using AlveTia.Core.Models;

namespace AlveTia.App.Interfaces;

public interface IAsicFleetMonitorService
{
    event EventHandler? FleetChanged;
    event EventHandler<AsicScanProgress>? ProgressChanged;
    event EventHandler<AsicFleetMonitorStatus>? StatusChanged;

    IReadOnlyList<AsicFleetMinerState> Miners { get; }
    AsicFleetMonitorStatus Status { get; }

    Task RequestRefreshAsync(CancellationToken cancellationToken = default);

    Task RequestFullScanAsync(CancellationToken cancellationToken = default);
}
