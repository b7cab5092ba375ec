/*
 * A named provider that applies price automation from a CurtailmentPriceAutomationContext. It
 * reports through an optional progress callback and returns a CurtailmentProviderResult.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IPriceAwareCurtailmentProvider
{
    string Name { get; }
    Task<CurtailmentProviderResult> ApplyPriceAutomationAsync(
        CurtailmentPriceAutomationContext context,
        IProgress<CurtailmentProviderResult>? progress = null,
        CancellationToken cancellationToken = default);
}
