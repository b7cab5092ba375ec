/*
 * Asks whether to delete a named device and exposes the answer as a MessageBoxResult. Yes and No
 * both close with DialogResult true and Cancel with false, so callers must read Result to tell Yes
 * from No. Because Result starts as Cancel, closing the window any other way counts as Cancel.
 */
using System.Windows;

namespace AlveTia.App.Views;

public partial class DeleteDeviceDialog : Window
{
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

    public DeleteDeviceDialog(string deviceName)
    {
        InitializeComponent();
        MessageText.Text = $"Are you sure you want to delete {deviceName}?";
    }

    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.Yes;
        DialogResult = true;
        Close();
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.No;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.Cancel;
        DialogResult = false;
        Close();
    }

    private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            DragMove();
    }
}
