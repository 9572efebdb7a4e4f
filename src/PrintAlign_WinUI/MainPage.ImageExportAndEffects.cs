/*
 * Exports the page as an image, applies pixel effects to the selected element with a live preview,
 * and opens the help page. Export collects the format and resolution in a dialog, asks for a
 * target file, then hands a deserialized copy of the document snapshot to RasterFileWriter.
 * ApplyEffects reads the element's image twice: once at full size for the final result, and once
 * scaled down for the preview. A generation counter drops preview results that are out of date.
 * The effect runs on the full pixels only after the user confirms, and the encoded result then
 * replaces the element's data.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;

namespace PrintAlign_WinUI;

public sealed partial class MainPage : Page
{
    private async void Export(object sender, RoutedEventArgs e)
    {
        try
        {
            ComboBox format = new() { Header = "Formato", HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (string item in new[] { "PNG", "JPEG", "WebP" }) format.Items.Add(item);
            format.SelectedIndex = 0;
            // The box starts at the saved preference, so each export offers the last chosen
            // resolution.
            NumberBox dpi = new() { Header = "Resolución (ppp)", Minimum = 50, Maximum = 600, Value = preferences.ExportDpi };
            StackPanel panel = new() { Spacing = 12, Children =
            {
                format,
                dpi,
                new TextBlock { Text = "En WebP, la resolución determina los píxeles de salida; el archivo no guarda ppp.", TextWrapping = TextWrapping.Wrap, MaxWidth = 380, Opacity = .7 }
            } };
            ContentDialog dialog = new() { Title = "Exportar imagen de la página", Content = panel, PrimaryButtonText = "Continuar", CloseButtonText = "Cancelar", XamlRoot = XamlRoot };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            double exportDpi = dpi.Value;
            // An emptied NumberBox reports NaN, so the range is checked again here. Throwing sends
            // the message to the catch block, which shows it through Error.
            if (double.IsNaN(exportDpi) || exportDpi < 50 || exportDpi > 600) throw new Exception("Introduce una resolución entre 50 y 600 ppp.");
            // Index 0 means PNG, 1 means JPEG and any other index means WebP. The same integer
            // also picks the file extension and goes to the writer.
            int exportFormat = format.SelectedIndex;
            StorageFile file = await SaveFile("Composición", exportFormat == 0 ? ".png" : exportFormat == 1 ? ".jpg" : ".webp", exportFormat == 0 ? "Imagen PNG" : exportFormat == 1 ? "Imagen JPEG" : "Imagen WebP");
            if (file is null) return;
            // Deserializing the Snapshot string builds a new DocumentData, so the renderer works
            // on that object and not on the one the page edits.
            DocumentData data = JsonSerializer.Deserialize<DocumentData>(Snapshot())!;
            Status.Text = "Generando imagen…";
            await RasterFileWriter.SaveAsync(data, data.Page, exportDpi, exportFormat, file.Path);
            Status.Text = "Imagen exportada";
        }
        catch (Exception ex) { await Error(ex.Message); }
    }

    private async void ApplyEffects(object sender, RoutedEventArgs e)
    {
        // The selection is copied into a local so that a selection change during the awaits cannot
        // redirect the result to another element.
        ElementData? target = selected;
        if (target is null || target.Locked) return;
        try
        {
            (byte[] pixels, uint width, uint height) = await Decode(target);
            byte[] previewPixels;
            uint previewWidth, previewHeight;
            using (InMemoryRandomAccessStream stream = new())
            {
                await WriteBytes(stream, Convert.FromBase64String(target.Data));
                BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
                // The longer side is capped at 480 and images are never enlarged. For example,
                // 1920×1080 gives a scale of 0.25 and a 480×270 preview, while 300×200 keeps a
                // scale of 1. Math.Max(1u, …) keeps very thin images at least one pixel wide or
                // tall.
                double scale = Math.Min(1d, 480d / Math.Max(width, height));
                previewWidth = Math.Max(1u, (uint)Math.Round(width * scale));
                previewHeight = Math.Max(1u, (uint)Math.Round(height * scale));
                PixelDataProvider provider = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                    new BitmapTransform { ScaledWidth = previewWidth, ScaledHeight = previewHeight },
                    ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
                previewPixels = provider.DetachPixelData();
            }
            ComboBox options = new() { Header = "Efecto", HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (string item in new[] { "Escala de grises", "Saturación", "Invertir", "Brillo y contraste" }) options.Items.Add(item);
            options.SelectedIndex = 0;
            Image preview = new() { Height = 210, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Stretch };
            Border frame = new() { Background = new SolidColorBrush(ColorHelper.FromArgb(255, 235, 239, 237)), Child = preview, Padding = new Thickness(4) };
            TextBlock firstLabel = new();
            Slider first = new() { Minimum = 0, Maximum = 200, Value = 100, StepFrequency = 1 };
            TextBlock secondLabel = new();
            Slider second = new() { Minimum = 0, Maximum = 200, Value = 100, StepFrequency = 1 };
            StackPanel panel = new() { Spacing = 4, Width = 380, Children =
            {
                options,
                frame,
                firstLabel,
                first,
                secondLabel,
                second
            } };
            // Both locals are captured by UpdatePreview and persist across its calls while the
            // dialog is open.
            int generation = 0;
            bool active = true;
            async void UpdatePreview()
            {
                int effect = options.SelectedIndex;
                double firstValue = first.Value, secondValue = second.Value;
                firstLabel.Text = effect == 3 ? $"Brillo: {firstValue:0} %" : $"Intensidad: {firstValue:0} %";
                secondLabel.Text = $"Contraste: {secondValue:0} %";
                // Each call claims a new number before the background work starts. If call 1
                // finishes after call 2 has begun, call 1 sees that current no longer equals
                // generation and discards its stale result.
                int current = ++generation;
                byte[] result = await Task.Run(() => FilterPixels(previewPixels, effect, firstValue / 100, firstValue - 100, secondValue / 100));
                if (!active || current != generation) return;
                // The buffer holds previewWidth × previewHeight × 4 BGRA bytes, which matches the
                // size of the preview pixel array.
                WriteableBitmap bitmap = new((int)previewWidth, (int)previewHeight);
                using (Stream output = bitmap.PixelBuffer.AsStream()) output.Write(result, 0, result.Length);
                bitmap.Invalidate();
                preview.Source = bitmap;
            }
            options.SelectionChanged += (_, _) => UpdatePreview();
            first.ValueChanged += (_, _) => UpdatePreview();
            second.ValueChanged += (_, _) => UpdatePreview();
            // The first call fills the labels and the preview before the dialog opens.
            UpdatePreview();
            ContentDialog dialog = new() { Title = "Efectos", Content = panel, PrimaryButtonText = "Aplicar", CloseButtonText = "Cancelar", XamlRoot = XamlRoot };
            ContentDialogResult dialogResult = await dialog.ShowAsync();
            // Cleared as soon as the dialog closes, so a preview task that finishes later no
            // longer touches the image.
            active = false;
            if (dialogResult != ContentDialogResult.Primary) return;
            // The control values are read after the dialog closes, so the full-size pass uses the
            // same settings as the last preview.
            int selectedEffect = options.SelectedIndex;
            double firstAmount = first.Value;
            double secondAmount = second.Value;
            byte[] processed = await Task.Run(() => FilterPixels(pixels, selectedEffect, firstAmount / 100, firstAmount - 100, secondAmount / 100));
            string encoded = await Encode(processed, width, height);
            // Remember runs only after encoding has succeeded. If decoding or encoding throws, the
            // element's data stays unchanged.
            Remember();
            target.Data = encoded;
            Refresh();
        }
        catch (Exception ex) { await Error(ex.Message); }
    }

    private async void OpenHelp(object sender, RoutedEventArgs e)
    {
        // The result of LaunchUriAsync is ignored, so a failed launch shows no message.
        await Launcher.LaunchUriAsync(new Uri("https://apps.example/print-align/"));
    }
}
