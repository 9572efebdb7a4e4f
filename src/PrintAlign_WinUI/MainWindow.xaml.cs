/*
 * Hosts MainPage in a frame under a custom title bar, forwards file paths to it and lets it veto
 * closing.
 */
using Microsoft.UI.Xaml;

namespace PrintAlign_WinUI;

/// <summary>
/// Ventana principal de la aplicación. Aloja la página principal (MainPage)
/// y le reenvía las rutas de archivos recibidas.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Paths are dropped when the frame is not showing MainPage.
    /// </summary>
    public void ReceivePaths(string[] paths)
    {
        this.Activate();
        if (this.RootFrame.Content is MainPage p) p.ReceivePaths(paths);
    }
    public MainWindow()
    {
        this.InitializeComponent();

        this.Title = "Print Align";
        this.AppTitleBar.Title = "Print Align";
        this.ExtendsContentIntoTitleBar = true;
        this.SetTitleBar(this.AppTitleBar);
        this.AppWindow.SetIcon("Assets/AppIcon.ico");

        this.RootFrame.Navigate(typeof(MainPage));
        // If Persist returns false the window stays open; once it closes, the whole application
        // exits.
        this.AppWindow.Closing += (_, args) => { if (this.RootFrame.Content is MainPage p && !p.Persist()) args.Cancel = true; };
        this.Closed += (_, _) => Application.Current.Exit();
    }
}
