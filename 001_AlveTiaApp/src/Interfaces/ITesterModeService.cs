/*
 * Tester mode switch: read IsEnabled, change it asynchronously, and observe property changes.
 */
namespace AlveTia.App.Interfaces;

public interface ITesterModeService : System.ComponentModel.INotifyPropertyChanged
{
    bool IsEnabled { get; }

    Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default);
}
