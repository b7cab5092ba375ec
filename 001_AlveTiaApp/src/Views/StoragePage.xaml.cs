using System.Windows.Controls;

namespace AlveTia.App.Views;

/// <summary>
/// Interaction logic for StoragePage.xaml
/// </summary>
public partial class StoragePage : UserControl
{
    public StoragePage(ViewModels.StorageViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
