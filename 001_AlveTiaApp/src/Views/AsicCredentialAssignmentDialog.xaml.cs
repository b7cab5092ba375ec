/*
 * Lets the user pick one credential profile for assignment. It preselects the current assignment
 * or the default profile, and exposes the chosen profile id after Assign.
 */
using System.Windows;
using System.Windows.Input;
using AlveTia.Core.Models;

namespace AlveTia.App.Views;

public partial class AsicCredentialAssignmentDialog : Window
{
    public AsicCredentialAssignmentDialog(IReadOnlyList<AsicCredentialProfile> profiles, string? currentProfileId, string defaultProfileId)
    {
        InitializeComponent();
        ProfileComboBox.ItemsSource = profiles;
        // An empty or blank current id falls back to the default profile id.
        ProfileComboBox.SelectedValue = string.IsNullOrWhiteSpace(currentProfileId)
            ? defaultProfileId
            : currentProfileId;
        // If neither id matches a listed profile, the first profile is selected; an empty list
        // leaves nothing selected.
        if (ProfileComboBox.SelectedItem is null && profiles.Count > 0)
        {
            ProfileComboBox.SelectedIndex = 0;
        }
    }

    public string? SelectedCredentialProfileId { get; private set; }

    private void Assign_Click(object sender, RoutedEventArgs e)
    {
        // A selected value that is not a string becomes null.
        SelectedCredentialProfileId = ProfileComboBox.SelectedValue as string;
        // The result is true only when a non-blank id was selected, so Assign with no selection
        // acts like Cancel.
        DialogResult = !string.IsNullOrWhiteSpace(SelectedCredentialProfileId);
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
