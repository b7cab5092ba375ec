/*
 * A draggable window that binds to the supplied ProfitabilityHistoryViewModel and asks it to load
 * its data once the window has loaded; the close button ends it with a false dialog result.
 */
using System.Windows;
using System.Windows.Input;
using AlveTia.App.ViewModels;

namespace AlveTia.App.Dialogs;

/// <summary>
/// Dialog for viewing historical Bitcoin mining profitability
/// </summary>
public partial class ProfitabilityHistoryDialog : Window
{
    private readonly ProfitabilityHistoryViewModel _viewModel;

    public ProfitabilityHistoryDialog(ProfitabilityHistoryViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        Loaded += async (_, _) => await _viewModel.LoadDataAsync();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult requires the window to have been opened with ShowDialog.
        DialogResult = false;
        Close();
    }
}
