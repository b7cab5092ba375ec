/*
 * Reports install mode, runtime mode and the data and log directories. It also reads and sets the
 * start-with-Windows and start-minimized options.
 */
using AlveTia.Core.Models;

namespace AlveTia.Core.Interfaces;

public interface IInstallationService
{
    bool IsPortableMode();
    bool IsInstalled();
    AppRuntimeMode GetRuntimeMode();
    string GetDataDirectory();
    string GetLogDirectory();
    void SetStartWithWindows(bool enable, bool minimized = false);
    bool IsStartWithWindowsEnabled();
    bool IsStartMinimized();
}
