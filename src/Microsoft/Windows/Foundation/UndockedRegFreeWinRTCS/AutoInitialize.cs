/*
 * Prepares and loads the Windows App Runtime: it records the app's base directory and the current
 * process ID in environment variables, then asks the native loader to make sure the runtime is
 * loaded.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

/// <summary>
/// Ensures that the Windows App Runtime instance is initialized so that its components are available.
/// </summary>
internal class AutoInitialize
{
    /// <summary>
    /// Runs once when the module is initialized to ensure that the Windows App Runtime instance is initialized.
    /// </summary>
    internal static void AccessWindowsAppSDK()
    {
        // AppContext.BaseDirectory is the base directory to use before the Windows App Runtime's directory is resolved.
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
        // Written as invariant-culture text, so the ID appears as plain digits whatever the user's
        // locale settings are.
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

        // Ensure that the Windows App Runtime instance is initialized and its components are available.
        NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
}
