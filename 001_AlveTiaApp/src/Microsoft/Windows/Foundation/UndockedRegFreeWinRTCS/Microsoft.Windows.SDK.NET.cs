/*
 * Declares the WindowsAppRuntime_EnsureIsLoaded export of Microsoft.WindowsAppRuntime.dll for
 * P/Invoke, returning a 32-bit integer.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling stops the runtime from probing for A- or W-suffixed entry names.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll",CharSet=CharSet.Unicode,ExactSpelling=true,EntryPoint="WindowsAppRuntime_EnsureIsLoaded")]
        internal static extern System.Int32 WindowsAppRuntime_EnsureIsLoaded();
    }
}
