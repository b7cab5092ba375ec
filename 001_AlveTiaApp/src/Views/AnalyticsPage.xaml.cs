/*
 * Shows the analytics view, binding it to the injected view model and initializing that model
 * asynchronously on load.
 */
using System.Windows;
using System.Windows.Controls;
using AlveTia.App.ViewModels;

namespace AlveTia.App.Views
{
    public partial class AnalyticsPage : UserControl
    {
        /// <summary>
        /// Null when the parameterless constructor is used alone.
        /// </summary>
        private readonly AnalyticsViewModel? _viewModel;

        public AnalyticsPage()
        {
            InitializeComponent();
        }

        public AnalyticsPage(AnalyticsViewModel viewModel) : this()
        {
            _viewModel = viewModel;
            DataContext = viewModel;
            
            // Loaded can fire again whenever the control is re-added to the visual tree, so
            // InitializeAsync may run more than once.
            Loaded += async (_, _) =>
            {
                if (_viewModel != null)
                {
                    await _viewModel.InitializeAsync();
                }
            };
        }
    }
}
