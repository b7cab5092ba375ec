/*
 * A modal window that collects a container name and a breaker rating, and will not accept OK while
 * the name is blank.
 */
using System.Windows;
using AlveTia.App.Helpers;

namespace AlveTia.App.Views;

public partial class AddContainerDialog : Window
{
    public string ContainerName { get; set; } = string.Empty;
    public double BreakerAmps { get; set; }

    public AddContainerDialog()
    {
        InitializeComponent();
        // Using the window as its own DataContext lets the markup's bindings target ContainerName
        // and BreakerAmps.
        DataContext = this;
        ContainerNameTextBox.Focus();
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ContainerName))
        {
            CustomMessageBox.Show("Please enter a container name.", "Validation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Text that does not parse leaves the previous value, which is 0 for a new container or
        // the prefilled rating when editing.
        if (double.TryParse(BreakerAmpsTextBox.Text, out var amps))
        {
            BreakerAmps = amps;
        }

        // Setting DialogResult to true makes ShowDialog return true to the caller.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            this.DragMove();
    }
}
