/*
 * Enforces a single running instance. OnLaunched first refuses to start while an older release
 * runs from a sibling folder, then takes a named mutex. A later launch instead sends its arguments
 * as one JSON line over a named pipe and exits. The first instance opens the window and runs
 * ListenForFiles, which hands received paths to the window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace PrintAlign_WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Held in a static field for the whole process, so the mutex stays owned and later launches
    /// find it taken.
    /// </summary>
    private static Mutex? instanceMutex;
    private const string PipeName = "PrintAlignWinUI-v3";

    /// <summary>
    /// Initializes a new instance of the <see cref="App"/> class.
    /// </summary>
    public App()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        // Trimming the trailing separator matters: for C:\Apps\Current\ GetParent would return
        // C:\Apps\Current itself, while for C:\Apps\Current it returns C:\Apps.
        string? parentDir = Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName;
        if (parentDir != null)
        {
            string[] oldReleasePaths = [
                Path.Combine(parentDir, "PrintAlign-WinUI", "PrintAlign.WinUI.exe"),
                Path.Combine(parentDir, "PrintAlign-WinUI-v2", "PrintAlign.WinUI.exe"),
                Path.Combine(parentDir, "PrintAlign-WinUI-v3", "PrintAlign.WinUI.exe")
            ];
            foreach (Process running in Process.GetProcessesByName("PrintAlign.WinUI"))
            {
                using (running)
                {
                    try
                    {
                        var file = running.MainModule?.FileName;
                        // Skips this process, processes without a main window, and copies whose
                        // path matches no old release; MainModule may throw for processes that
                        // exited or cannot be inspected, which the catches ignore.
                        if (running.Id != Environment.ProcessId && running.MainWindowHandle != IntPtr.Zero && file != null && oldReleasePaths.Any(old => string.Equals(file, old, StringComparison.OrdinalIgnoreCase)))
                        {
                            MessageBoxW(IntPtr.Zero, "Cierra primero la ventana de la versión anterior de Print Align para conservar la composición antes de abrir la nueva.", "Print Align", 0x40);
                            Exit();
                            return;
                        }
                    }
                    catch (Win32Exception) { }
                    catch (InvalidOperationException) { }
                }
            }
        }

        instanceMutex = new Mutex(true, @"Local\PrintAlignWinUI-v3", out bool isFirstInstance);
        if (!isFirstInstance)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
                // Waits up to 4000 ms for the listener; a timeout or write failure ends in the
                // catch.
                await pipe.ConnectAsync(4000);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                // Skip(1) drops the executable path, so a launch without files sends an empty
                // array.
                await writer.WriteLineAsync(JsonSerializer.Serialize(Environment.GetCommandLineArgs().Skip(1).ToArray()));
            }
            catch { MessageBoxW(IntPtr.Zero, "No se pudieron enviar los archivos a la ventana abierta. Comprueba que esté respondiendo y vuelve a intentarlo.", "Print Align", 0x10); }
            Exit();
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Activate();
        _ = Task.Run(ListenForFiles);
    }
    static async Task ListenForFiles()
    {
        while (true)
        {
            try
            {
                // A new server stream serves each single client and is disposed after one line; it
                // allows one instance and current-user clients only.
                using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe);
                string? json = await reader.ReadLineAsync();
                // A client that closes without a line, or sends JSON null, yields an empty array.
                string[] paths = json != null ? JsonSerializer.Deserialize<string[]>(json) ?? [] : [];
                // ReceivePaths runs on the window's dispatcher thread; with no main window the
                // paths are dropped.
                MainWindow?.DispatcherQueue.TryEnqueue(() => (MainWindow as MainWindow)?.ReceivePaths(paths));
            }
            catch
            {
                // Pausing after a failure keeps a persistent error from spinning the loop.
                await Task.Delay(500);
            }
        }
    }

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>
    /// Obtiene la ventana principal actual de la aplicación.
    /// </summary>
    public static Window? MainWindow { get; private set; }


}
