using System.Windows;

namespace AlveTia.App;

/// <summary>
/// The WPF application. Start-up (installation dialogs, database check, host, main window) is
/// added as the parts it starts come into the build.
/// </summary>
public partial class App : Application
{
}
