/*
 * Holds two editing actions on the selected element, in millimetres. ApplyOrientation turns the element's Base64 image into a stream, decodes it
 * with a rotation or flip, re-encodes it as PNG and stores it back. ShowSizeDialog takes a width
 * and height in the user's unit, converts them to millimetres and may shrink them to fit the sheet
 * grid. Both do nothing without an unlocked selection, call Remember before changing the element
 * and Refresh after it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PrintAlign_WinUI
{
    /// <summary>
    /// Página principal de la aplicación: documento de páginas, edición de
    /// elementos sobre la hoja, importación, exportación e impresión.
    /// Todas las medidas internas van en milímetros.
    /// </summary>
    public sealed partial class MainPage : Page
    {
        /// <summary>
        /// Rota y/o voltea la imagen del elemento seleccionado, reemplaza la imagen interna
        /// en base64 y redibuja. Los errores se muestran en un diálogo.
        /// </summary>
        async Task ApplyOrientation(BitmapRotation rotation, BitmapFlip flip)
        {
            // The element is taken once, so a selection change during the awaits below does not
            // redirect the result to another element.
            var item = selected;
            if (item == null || item.Locked) return;
            try
            {
                using var stream = new InMemoryRandomAccessStream();
                await WriteBytes(stream, Convert.FromBase64String(item.Data));
                stream.Seek(0);

                // The decoder detects the format from the bytes; invalid Base64 or an unreadable
                // image throws here or just before, and the catch below shows it.
                var decoder = await BitmapDecoder.CreateAsync(stream);
                var transform = new BitmapTransform { Rotation = rotation, Flip = flip };
                var pixels = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, transform,
                    ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.DoNotColorManage);

                var bytes = pixels.DetachPixelData();
                // These give the size after EXIF orientation but before the BitmapTransform, so a
                // quarter turn needs them swapped: a 400×300 image turned 90° yields pixels 300
                // wide and 400 high.
                uint width = decoder.OrientedPixelWidth;
                uint height = decoder.OrientedPixelHeight;
                bool swap = rotation == BitmapRotation.Clockwise90Degrees
                    || rotation == BitmapRotation.Clockwise270Degrees;
                if (swap) { var t = width; width = height; height = t; }

                var outStream = new InMemoryRandomAccessStream();
                try
                {
                    // The result is always PNG with straight-alpha BGRA at 96 DPI, whatever the
                    // source format was.
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, outStream);
                    encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                        width, height, 96.0, 96.0, bytes);
                    await encoder.FlushAsync();
                    outStream.Seek(0);

                    // Reads the whole encoded stream back into a byte array so it can become
                    // Base64.
                    var reader = new DataReader(outStream.GetInputStreamAt(0));
                    await reader.LoadAsync((uint)outStream.Size);
                    var encodedBytes = new byte[outStream.Size];
                    reader.ReadBytes(encodedBytes);

                    // The element is only touched after decoding and encoding have both succeeded,
                    // so a failure there leaves its image and size as they were.
                    Remember();
                    item.Data = Convert.ToBase64String(encodedBytes);
                    if (swap)
                    {
                        // Un giro de 90° o 270° intercambia ancho y alto del elemento
                        (item.W, item.H) = (item.H, item.W);
                    }
                    Refresh();
                }
                finally
                {
                    outStream.Dispose();
                }
            }
            catch (Exception ex)
            {
                await Error(ex.Message);
            }
        }

        private static async Task WriteBytes(InMemoryRandomAccessStream stream, byte[] bytes)
        {
            // Writes from position 0, commits with StoreAsync and detaches the writer so disposing
            // it leaves the stream open for the decoder.
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                writer.DetachStream();
                stream.Seek(0);
            }
        }

        // Diálogo: tamaño exacto del elemento + "mantener proporciones".
        // Con LimitDimensions el elemento se ajusta para no salirse de las hojas.
        async void ShowSizeDialog()
        {
            var item = selected;
            if (item == null || item.Locked) return;
            // Boxes show millimetres divided by u and Apply multiplies back, so with u = 25.4 a 254
            // mm width appears as 10.
            var u = UnitFactor;
            // Taken from the size before editing, so linked edits keep the original shape: for
            // 100×50 the ratio is 2, and typing a width of 80 sets the height to 40.
            var ratio = item.W / item.H;
            var changing = false;
            NumberBox w = new NumberBox
            {
                Header = preferences.Inches ? "Ancho (pulgadas)" : "Ancho (mm)",
                Minimum = 0.1 / u,
                Maximum = 20000 / u,
                Value = item.W / u,
            };
            NumberBox h = new NumberBox
            {
                Header = preferences.Inches ? "Alto (pulgadas)" : "Alto (mm)",
                Minimum = 0.1 / u,
                Maximum = 20000 / u,
                Value = item.H / u,
            };
            CheckBox keep = new CheckBox { Content = "Mantener proporciones", IsChecked = KeepRatio.IsChecked };
            w.ValueChanged += (s, a) =>
            {
                // changing stops the ping-pong: setting h.Value raises h's ValueChanged, which
                // would otherwise set w again.
                if (!changing && keep.IsChecked.GetValueOrDefault() && !double.IsNaN(a.NewValue))
                {
                    changing = true;
                    h.Value = a.NewValue / ratio;
                    changing = false;
                }
            };
            h.ValueChanged += (s, a) =>
            {
                if (!changing && keep.IsChecked.GetValueOrDefault() && !double.IsNaN(a.NewValue))
                {
                    changing = true;
                    w.Value = a.NewValue * ratio;
                    changing = false;
                }
            };
            var panel = new StackPanel { Spacing = 12, MinWidth = 260 };
            panel.Children.Add(w);
            panel.Children.Add(h);
            panel.Children.Add(keep);
            var dialog = new ContentDialog { Title = "Tamaño del elemento", Content = panel, PrimaryButtonText = "Aplicar", CloseButtonText = "Cancelar", XamlRoot = XamlRoot };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            if (double.IsNaN(w.Value) || double.IsNaN(h.Value) || w.Value <= 0 || h.Value <= 0) { await Error("Introduce unas medidas válidas."); return; }
            var width = w.Value * u;
            var height = h.Value * u;
            if (preferences.LimitDimensions)
            {
                // On one A4 sheet (210×297) a 420×200 request gives factor min(1, 0.5, 1.485) =
                // 0.5, so 210×100 with proportions kept, or 210×200 when each side is capped on
                // its own.
                var factor = Math.Min(1, Math.Min(doc.PaperWidth * doc.Cols / width, doc.PaperHeight * doc.Rows / height));
                if (keep.IsChecked.GetValueOrDefault()) { width *= factor; height *= factor; }    // se escala: sigue mandando la proporción
                else { width = Math.Min(width, doc.PaperWidth * doc.Cols); height = Math.Min(height, doc.PaperHeight * doc.Rows); }
            }
            Remember();
            item.W = width; item.H = height;
            KeepRatio.IsChecked = keep.IsChecked;              // conserva la preferencia
            ClampPosition(item);
            Refresh();
        }
    }
}
