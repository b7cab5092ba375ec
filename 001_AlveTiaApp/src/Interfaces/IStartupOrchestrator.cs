/*
 * Contract for running the application's startup work as one cancellable asynchronous call.
 */
namespace AlveTia.App.Interfaces;

public interface IStartupOrchestrator
{
    Task ExecuteStartupAsync(CancellationToken cancellationToken = default);
}
