/*
 * Starts the WinUI app. After COM wrappers are set up for C#/WinRT, Application.Start runs the
 * callback on the UI thread. The callback installs a DispatcherQueue synchronization context, so
 * awaits resume on that thread, and then creates App.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace PrintAlign_WinUI
{
    public static class Program
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.STAThreadAttribute]
        static void Main(string[] args)
        {
            WinRT.ComWrappersSupport.InitializeComWrappers();
            global::Microsoft.UI.Xaml.Application.Start((p) => {
                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    DispatcherQueue.GetForCurrentThread());
                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                new App();
            });
        }
    }
}
