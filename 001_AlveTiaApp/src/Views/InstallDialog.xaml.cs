/*
 * Lets the user choose between installing and running portable, stores the choice in Result and
 * closes; the caller reads Result after the window closes, and closing any other way leaves it
 * None. The dialog only shows the target folder and records the choice; it copies nothing itself.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using AlveTia.App.Helpers;
using MessageBox = System.Windows.MessageBox;

namespace AlveTia.App.Views;

public partial class InstallDialog : Window
{
    public enum InstallResult { None, Install, Portable }

    public InstallResult Result { get; private set; } = InstallResult.None;

    public InstallDialog()
    {
        InitializeComponent();
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        if (version != null)
            TxtVersion.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        var installPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlveTia");

        var confirm = CustomMessageBox.Show(
            $"This will install SH Power Monitor to:\n\n{installPath}\n\n" +
            "Shortcuts will be created on Desktop and Start Menu.\n\n" +
            "Continue?",
            "Install SH Power Monitor",
            MessageBoxButton.YesNo, MessageBoxImage.Question);

        // Declining keeps the dialog open with Result unchanged, so the user can still pick
        // Portable.
        if (confirm != MessageBoxResult.Yes) return;

        Result = InstallResult.Install;
        Close();
    }

    private void Portable_Click(object sender, RoutedEventArgs e)
    {
        Result = InstallResult.Portable;
        Close();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button press starts DragMove, letting the window be dragged by any part of
        // its surface.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
