/*
 * Displays restore state from the injected view model; the only code-behind logic is a button
 * handler that closes the window.
 */
using System.Windows;
using AlveTia.App.ViewModels;

namespace AlveTia.App.Views;

/// <summary>
/// Interaction logic for RestoreWindow.xaml
/// </summary>
public partial class RestoreWindow : Window
{
    public RestoreWindow(RestoreViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
