/*
 * Runs the runtime setup from a module initializer, so it happens before any other code in this
 * assembly runs.
 */
using Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common;

/// <summary>
/// Provides code that runs before any other code is executed to ensure that the application can be initialized.
/// </summary>
internal class AutoInitialize
{
    /// <summary>
    /// Runs once when the module is initialized to ensure that the Windows App Runtime instance is initialized.
    /// </summary>
    [ModuleInitializer]
    internal static void InitializeWindowsAppSDK()
    {
        // Hands off to the helper that sets the environment variables and loads the runtime.
        global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
    }
}
