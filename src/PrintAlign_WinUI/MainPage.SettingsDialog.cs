/*
 * Shows a settings dialog built in code and seeded from the shared preferences object. When the
 * user saves, it validates the export resolution and checks that the "Send to" shortcut still
 * matches what was read when the dialog opened. It then creates or deletes that shortcut, writes
 * the preferences and reapplies the theme and view. The shortcut is read and written through the
 * WScript.Shell COM object using dynamic calls. Any exception, including validation failures and
 * the shortcut-changed check, is caught at the end and its message is passed to Error.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using SkiaSharp;
using System.ComponentModel;
using System.IO.Pipes;
using System.Security.Cryptography;
using Windows.Storage.Pickers;
using Windows.Storage;
using WinRT.Interop;

namespace PrintAlign_WinUI;

public sealed partial class MainPage : Page
{
    private async void ConfigureSendTo(object sender, RoutedEventArgs e)
    {
        try
        {
            var target = Environment.ProcessPath ?? throw new Exception("No se encuentra el ejecutable de la aplicación.");
            var shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "Print Align.lnk");
            var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new Exception("No se encuentra el servicio de accesos directos de Windows.");
            dynamic shell = Activator.CreateInstance(shellType)!;
            // existed, currentTarget and currentArguments form a snapshot taken before the dialog
            // opens, and the save path compares against it.
            var existed = File.Exists(shortcutPath);
            var points = false;
            string currentTarget = "", currentArguments = "";
            if (existed)
            {
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                currentTarget = (string)shortcut.TargetPath;
                currentArguments = (string)shortcut.Arguments;
                // points is true only for a shortcut whose target equals this executable, ignoring
                // case, and whose arguments are empty. For example, a shortcut to another
                // installation folder gives existed true and points false, so the checkbox is
                // offered unchecked as an update.
                points = string.Equals(currentTarget, target, StringComparison.OrdinalIgnoreCase) && currentArguments == "";
            }

            var sendCheck = new CheckBox
            {
                Content = existed && !points ? "Actualizar el acceso existente a esta instalación" : "Mostrar Print Align en «Enviar a»",
                IsChecked = points
            };
            var sendInfo = new TextBlock
            {
                Text = existed && !points
                    ? $"El acceso actual apunta a: {currentTarget}. Solo se sustituirá si marcas esta opción."
                    : "Abre imágenes y PDF desde el Explorador en la ventana existente.",
                TextWrapping = TextWrapping.Wrap,
                Opacity = .7,
                MaxWidth = 460
            };

            var units = new ComboBox { Header = "Unidades", HorizontalAlignment = HorizontalAlignment.Stretch };
            units.Items.Add("Milímetros"); units.Items.Add("Pulgadas");
            units.SelectedIndex = preferences.Inches ? 1 : 0;

            var theme = new ComboBox { Header = "Apariencia", HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var item in new[] { "Sistema", "Claro", "Oscuro" }) theme.Items.Add(item);
            theme.SelectedIndex = preferences.Theme == "Claro" ? 1 : preferences.Theme == "Oscuro" ? 2 : 0;

            var lockBounds = new CheckBox { Content = "Mantener elementos dentro de la hoja al moverlos", IsChecked = preferences.LockBounds };
            var limitDimensions = new CheckBox { Content = "Limitar las dimensiones a la hoja", IsChecked = preferences.LimitDimensions };
            var exportDpi = new NumberBox { Header = "Resolución predeterminada de exportación (ppp)", Value = preferences.ExportDpi, Minimum = 50, Maximum = 600 };

            var dialogContent = new StackPanel { Spacing = 12, Width = 460 };
            dialogContent.Children.Add(units);
            dialogContent.Children.Add(theme);
            dialogContent.Children.Add(lockBounds);
            dialogContent.Children.Add(limitDimensions);
            dialogContent.Children.Add(exportDpi);
            dialogContent.Children.Add(new TextBlock { Text = "Integración con Windows", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            dialogContent.Children.Add(sendCheck);
            dialogContent.Children.Add(sendInfo);
            var dialog = new ContentDialog
            {
                Title = "Ajustes",
                Content = new ScrollViewer { Content = dialogContent, MaxHeight = 570, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                PrimaryButtonText = "Guardar", CloseButtonText = "Cancelar", XamlRoot = XamlRoot
            };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                // The NumberBox range does not stop a cleared box, which reads as NaN, so the
                // range is checked again before anything is written.
                if (double.IsNaN(exportDpi.Value) || exportDpi.Value < 50 || exportDpi.Value > 600)
                    throw new Exception("Introduce una resolución entre 50 y 600 ppp.");
                // The shortcut is only rechecked when the checkbox would change its state. Either
                // the user asks for it while it does not point here, or the user clears it while
                // it does.
                if ((sendCheck.IsChecked == true && !points) || (sendCheck.IsChecked != true && points))
                {
                    var exists = File.Exists(shortcutPath);
                    // Catches a shortcut that was created or deleted while the dialog was open, by
                    // comparing against the existence recorded before it opened.
                    if (exists != existed)
                        throw new Exception("El acceso de «Enviar a» ha cambiado mientras estaban abiertos los ajustes. Vuelve a abrirlos.");
                    if (exists)
                    {
                        dynamic shortcut = shell.CreateShortcut(shortcutPath);
                        // Catches a shortcut that was retargeted while the dialog was open.
                        // Without this check, a user's edit could be overwritten or deleted.
                        if (!string.Equals((string)shortcut.TargetPath, currentTarget, StringComparison.OrdinalIgnoreCase) || (string)shortcut.Arguments != currentArguments)
                            throw new Exception("El acceso de «Enviar a» ha cambiado mientras estaban abiertos los ajustes. Vuelve a abrirlos.");
                    }
                }
                if (sendCheck.IsChecked == true && !points)
                {
                    // The same call opens the existing shortcut or starts a new one. Save then
                    // overwrites a shortcut that pointed elsewhere.
                    dynamic shortcut = shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = target;
                    shortcut.Arguments = "";
                    shortcut.WorkingDirectory = Path.GetDirectoryName(target);
                    shortcut.Description = "Enviar archivos a Print Align";
                    shortcut.Save();
                }
                else if (sendCheck.IsChecked != true && points)
                {
                    // Deletes only a shortcut already confirmed to point at this executable.
                    File.Delete(shortcutPath);
                }
                // Target and version are recorded whenever the box is checked, even when the
                // shortcut was already correct. They are cleared only when an existing matching
                // shortcut is turned off; otherwise they are left as they were.
                if (sendCheck.IsChecked == true)
                {
                    preferences.SendToTarget = target;
                    preferences.SendToVersion = GetType().Assembly.GetName().Version?.ToString();
                }
                else if (points)
                {
                    preferences.SendToTarget = null;
                    preferences.SendToVersion = null;
                }
                preferences.Inches = units.SelectedIndex == 1;
                preferences.Theme = (string?)theme.SelectedItem;
                preferences.LockBounds = lockBounds.IsChecked == true;
                preferences.LimitDimensions = limitDimensions.IsChecked == true;
                // The value is rounded to the nearest integer; for example, 299.6 is stored as
                // 300.
                preferences.ExportDpi = (int)Math.Round(exportDpi.Value);
                // Preferences are saved before the theme is applied and the view is refreshed, so
                // both read the updated values.
                SavePreferences(); ApplyTheme(); Refresh(); Status.Text = "Ajustes guardados";
            }
        }
        catch (Exception ex) { await Error(ex.Message); }
    }
}
