/*
 * Reports a failed database health check with the path and error message, and records whether the
 * user chose repair, restore from backup or exit. Repair and restore both close with DialogResult
 * true and exit with false. The caller must therefore read Choice to tell the first two apart.
 */
using System.Windows;

namespace AlveTia.App.Views;

public partial class DatabaseRepairDialog : Window
{
    public DatabaseRepairDialog(AlveTia.Core.Models.DatabaseHealthResult healthResult, string databasePath)
    {
        InitializeComponent();
        MessageText.Text = $"The app made a safety copy of the database files before taking any repair action.\n" +
                           $"Database: {databasePath}\n\n" +
                           $"Error: {healthResult.Message}\n\n" +
                           $"Exit leaves the original database untouched except for the safety copy that was already created.";
    }

    /// <summary>
    /// If the window is closed without a button, this keeps the enum's default zero value.
    /// </summary>
    public DatabaseRepairChoice Choice { get; private set; }

    private void Repair_Click(object sender, RoutedEventArgs e)
    {
        Choice = DatabaseRepairChoice.Repair;
        DialogResult = true;
        Close();
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        Choice = DatabaseRepairChoice.RestoreBackup;
        DialogResult = true;
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Choice = DatabaseRepairChoice.Exit;
        DialogResult = false;
        Close();
    }
}
