using Microsoft.Extensions.Logging;

namespace AlveTia.Infrastructure.Services;

/// <summary>
/// The loop of the polling services: poll, wait the interval, poll again until the host stops. A
/// failed poll is logged (and reported to onFailure) and the next one still runs on time.
/// </summary>
internal static class PollingLoop
{
    public static async Task RunAsync(
        Func<CancellationToken, Task> poll,
        Func<TimeSpan> interval,
        ILogger logger,
        CancellationToken stoppingToken,
        Action? onFailure = null)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await poll(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogError(ex, "Poll failed.");
                onFailure?.Invoke();
            }

            try
            {
                await Task.Delay(interval(), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
