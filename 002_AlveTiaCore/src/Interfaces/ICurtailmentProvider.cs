/*
 * A named curtailment backend with InitializeAsync, CurtailAsync and RestoreAsync. Both operations
 * return a CurtailmentProviderResult and accept optional IProgress reporters. RestoreAsync also
 * takes a separate RestoreProgress reporter.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface ICurtailmentProvider
{
    string Name { get; }
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<CurtailmentProviderResult> CurtailAsync(IProgress<CurtailmentProviderResult>? progress = null, CancellationToken cancellationToken = default);
    Task<CurtailmentProviderResult> RestoreAsync(IProgress<RestoreProgress>? progress = null, IProgress<CurtailmentProviderResult>? operationProgress = null, CancellationToken cancellationToken = default);
}
