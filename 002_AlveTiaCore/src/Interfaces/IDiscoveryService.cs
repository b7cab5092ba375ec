/*
 * Scans a list of ScanRange entries within a timeout. It reports progress as two ints through
 * reportProgress, reports found devices through the optional reportDiscovery callback, and returns
 * the full list.
 */
using AlveTia.Core.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTia.Core.Interfaces;

public interface IDiscoveryService
{
    Task<List<DiscoveredDevice>> ScanAsync(
        List<ScanRange> ranges,
        int timeoutMs,
        Action<int, int> reportProgress,
        Action<DiscoveredDevice>? reportDiscovery,
        CancellationToken cancellationToken);
}
