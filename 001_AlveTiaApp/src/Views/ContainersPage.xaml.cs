/*
 * A user control whose bindings resolve against the injected ContainersViewModel.
 */
using System.Windows.Controls;
using AlveTia.App.ViewModels;

namespace AlveTia.App.Views;

public partial class ContainersPage : UserControl
{
    public ContainersPage(ContainersViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
