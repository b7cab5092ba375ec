using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AlveTia.App.ViewModels;
using AlveTia.Core.Models;

namespace AlveTia.App.Views;

/// <summary>
/// Interaction logic for SettingsPage.xaml
/// </summary>
public partial class SettingsPage : UserControl
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void DataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        // Auto-save khi commit edit trong DataGrid
        if (e.EditAction == DataGridEditAction.Commit)
        {
            // Only committed edits of ScanRange rows are saved; cancelled edits are dropped.
            if (e.Row.Item is ScanRange range && DataContext is SettingsViewModel vm)
            {
                // Sử dụng Dispatcher để đảm bảo binding đã được cập nhật xong trước khi lưu
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (vm.SaveRangeCommand.CanExecute(range))
                    {
                        await vm.SaveRangeCommand.ExecuteAsync(range);
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// Click fires only on user interaction, not when bindings change IsChecked, so loading data
    /// does not trigger saves.
    /// </summary>
    private void ScanRangeEnabledCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Auto-save khi user toggle checkbox "Enabled" của scan range
        if (sender is CheckBox checkBox && 
            checkBox.DataContext is ScanRange range && 
            DataContext is SettingsViewModel vm)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // CanExecute is checked again at run time because state may change between the
                // click and the queued save.
                if (vm.SaveRangeCommand.CanExecute(range))
                {
                    await vm.SaveRangeCommand.ExecuteAsync(range);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void ZonesDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Sync selected zones to ViewModel
        if (DataContext is SettingsViewModel vm && 
            sender is DataGrid grid)
        {
            // OfType filters out non-Zone entries such as the new-item placeholder row.
            var selectedZones = grid.SelectedItems.OfType<Zone>();
            vm.SetSelectedZones(selectedZones);
        }
    }
}
