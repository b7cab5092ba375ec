/*
 * Fetches an ObnefenResponse from a device IP, using port 8080 unless another port is given.
 */
using AlveTia.Core.Models.Obnefen;

namespace AlveTia.Core.Interfaces;

public interface IObnefenClient
{
    Task<ObnefenResponse?> GetDataAsync(string ipAddress, int port = 8080, CancellationToken cancellationToken = default);
}
