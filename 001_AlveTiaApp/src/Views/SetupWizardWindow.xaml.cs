/*
 * Hosts the setup wizard bound to the injected view model. The finish button awaits the model's
 * finish command, then records completion and closes with a true dialog result.
 */
using System.Windows;
using AlveTia.App.ViewModels;

namespace AlveTia.App.Views;

/// <summary>
/// Setup Wizard Window
/// </summary>
public partial class SetupWizardWindow : Window
{
    private readonly SetupWizardViewModel _viewModel;

    public SetupWizardWindow(SetupWizardViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
    }

    /// <summary>
    /// Gets whether setup was completed successfully
    /// </summary>
    public bool SetupCompleted { get; private set; }

    private async void OnFinishClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.FinishCommand.ExecuteAsync(null);

        // Set only after the finish command's task has finished.
        SetupCompleted = true;
        DialogResult = true;
        Close();
    }
}
