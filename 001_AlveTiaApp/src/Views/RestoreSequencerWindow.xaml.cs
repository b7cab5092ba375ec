/*
 * Shows restore sequencing progress. The window builds its own view model from the service
 * provider, starts restoration once loaded, and closes with a true dialog result two seconds after
 * the view model reports completion. Closing unhooks the completion handler and disposes the view
 * model.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTia.App.ViewModels;
using AlveTia.Core.Interfaces;

namespace AlveTia.App.Views;

/// <summary>
/// Window for RestoreSequencer progress
/// </summary>
public partial class RestoreSequencerWindow : Window, IDisposable
{
    private readonly RestoreSequencerViewModel _viewModel;

    public RestoreSequencerWindow(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        
        var curtailmentService = serviceProvider.GetRequiredService<ICurtailmentService>();
        var logger = serviceProvider.GetRequiredService<ILogger<RestoreSequencerViewModel>>();
        // The view model is constructed here, so this window owns the instance and disposes it on
        // close.
        _viewModel = new RestoreSequencerViewModel(serviceProvider, curtailmentService, logger);
        DataContext = _viewModel;

        _viewModel.RestorationCompleted += OnRestorationCompleted;
        
        Loaded += async (s, e) =>
        {
            await _viewModel.StartRestorationAsync();
        };
    }

    private async void OnRestorationCompleted(object? sender, EventArgs e)
    {
        await Task.Delay(2000); // Show "Completed" state for 2 seconds
        
        // The completion event may arrive off the UI thread, so setting the dialog result and
        // closing go through the dispatcher.
        Application.Current.Dispatcher.Invoke(() =>
        {
            DialogResult = true;
            Close();
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.RestorationCompleted -= OnRestorationCompleted;
            _viewModel.Dispose();
        }
        base.OnClosed(e);
    }

    public void Dispose()
    {
        _viewModel?.Dispose();
        GC.SuppressFinalize(this);
    }
}
