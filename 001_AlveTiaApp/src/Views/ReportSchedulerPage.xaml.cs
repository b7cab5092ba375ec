/*
 * Binds the report scheduler view to its injected view model and runs that model's async
 * initialization whenever the control loads.
 */
using System.Windows.Controls;
using AlveTia.App.ViewModels;

namespace AlveTia.App.Views;

public partial class ReportSchedulerPage : UserControl
{
    public ReportSchedulerPage(ReportSchedulerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        
        Loaded += async (s, e) =>
        {
            await viewModel.InitializeAsync();
        };
    }
}
