/*
 * Holds site curtailment state through IsCurtailed and a nullable LastOperation. It publishes
 * CurtailmentOperationResult values through OperationUpdated. Operations curtail all, restore all,
 * or apply price automation from a price per MWh and a PriceStatus.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface ICurtailmentService
{
    bool IsCurtailed { get; }
    CurtailmentOperationResult? LastOperation { get; }
    event EventHandler<CurtailmentOperationResult>? OperationUpdated;
    Task InitializeAsync();
    Task<CurtailmentOperationResult> CurtailAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Only RestoreAllAsync accepts a RestoreProgress reporter; CurtailAllAsync takes none.
    /// </summary>
    Task<CurtailmentOperationResult> RestoreAllAsync(IProgress<RestoreProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<CurtailmentOperationResult> ApplyPriceAutomationAsync(double priceMwh, PriceStatus status, CancellationToken cancellationToken = default);
}
