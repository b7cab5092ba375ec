/*
 * A draggable window bound to a WorkerAssignmentViewModel that loads its data once the window has
 * loaded and closes with a true dialog result when the view model raises RequestClose.
 */
using System.Windows;
using System.Windows.Input;
using AlveTia.App.ViewModels;

namespace AlveTia.App.Dialogs;

public partial class WorkerAssignmentDialog : Window
{
    private readonly WorkerAssignmentViewModel _viewModel;

    public WorkerAssignmentDialog(WorkerAssignmentViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Setting DialogResult requires ShowDialog and makes that call return true to the caller.
        _viewModel.RequestClose += () =>
        {
            DialogResult = true;
            Close();
        };

        Loaded += async (_, _) => await _viewModel.LoadAsync();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
