/*
 * Shows the alerts view, with the injected AlertsViewModel as its binding context.
 */
using AlveTia.App.ViewModels;

namespace AlveTia.App.Views
{
    public partial class AlertsPage : System.Windows.Controls.UserControl
    {
        public AlertsPage(AlertsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
