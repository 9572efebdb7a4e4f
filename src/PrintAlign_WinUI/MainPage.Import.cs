/*
 * Brings picture files and single PDF pages into the layout as PNG bytes, which go to Insert
 * together with their size. For a PDF, AddPdf shows a dialog where the user picks a page while a
 * debounced preview renders, then renders that page again at full size. Other images are decoded
 * with EXIF orientation applied and re-encoded as PNG, and WebP files are decoded on a background
 * thread. ImportDocuments runs one batch at a time under importLock and reports each failing file
 * through Error without stopping the rest.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PdfSharp.Drawing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Storage.Streams;

namespace PrintAlign_WinUI {
  public sealed partial class MainPage : Page {

    private async Task AddPdf(Windows.Storage.StorageFile file) {
      var pdf = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
      // A PDF with no pages is rejected before the NumberBox gets a maximum of zero.
      if(pdf.PageCount == 0) throw new Exception("El PDF no tiene páginas");

      // Número de página
      var number = new NumberBox {
        Minimum = 1,
        Maximum = pdf.PageCount,
        Value = 1,
        Header = "Página",
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
      };

      // Área de vista previa
      var preview = new Microsoft.UI.Xaml.Controls.Image {
        Width = 280,
        Height = 320,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center
      };
      var caption = new TextBlock { Text = "Cargando vista previa…", HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.7 };

      var content = new StackPanel { Spacing = 12, Width = 320 };
      content.Children.Add(number);
      content.Children.Add(preview);
      content.Children.Add(caption);

      // Both closures share these: open stops work once the dialog has closed, and version numbers
      // each scheduled preview so only the latest one shows.
      bool open = true;
      int version = 0;

      async Task renderPreview() {
        // The page number is 1-based and clamped to a valid index, so a value of 5 on a 3-page PDF
        // renders index 2.
        using var page = pdf.GetPage((uint)Math.Clamp((int)number.Value - 1, 0, (int)pdf.PageCount - 1));
        // The render is at most 1.5 times the page size, and its longer side is at most 4096
        // pixels. A 612×792 page gives 4096/792 ≈ 5.17, so the scale is 1.5 and the output is
        // 918×1188. A 5000-wide page gives a scale of about 0.82.
        double scale = Math.Min(1.5, 4096.0 / Math.Max(page.Size.Width, page.Size.Height));
        var options = new Windows.Data.Pdf.PdfPageRenderOptions {
          DestinationWidth = (uint)Math.Max(1, Math.Round(page.Size.Width * scale)),
          DestinationHeight = (uint)Math.Max(1, Math.Round(page.Size.Height * scale))
        };
        using var memory = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(memory, options);
        // Rewinds the stream and copies all of the rendered image into a byte array for
        // WritePreview.
        memory.Seek(0);
        var reader = new Windows.Storage.Streams.DataReader(memory.GetInputStreamAt(0));
        await reader.LoadAsync((uint)memory.Size);
        var loaded = new byte[memory.Size];
        reader.ReadBytes(loaded);
        await WritePreview(preview, loaded);
        caption.Text = "Vista previa sobre la página";
      }

      // async void because it is fired from the ValueChanged event and is not awaited. Its
      // exceptions are caught inside.
      async void schedulePreview() {
        if(!open) return;
        // Waits 200 ms, then gives up if a newer request has taken version or the dialog has
        // closed. Quick spinning of the page number therefore renders only the last value.
        int id = ++version;
        await Task.Delay(200);
        if(!open || id != version) return;
        try {
          await renderPreview();
        }
        catch(Exception exception) {
          // An error from an outdated request is ignored so it does not overwrite a newer
          // preview's caption.
          if(id == version) caption.Text = $"Vista previa no disponible: {exception.Message}";
        }
      }
      number.ValueChanged += (s, args) => schedulePreview();

      var dialog = new ContentDialog {
        Title = "Importar PDF",
        Content = content,
        PrimaryButtonText = "Importar",
        CloseButtonText = "Cancelar",
        XamlRoot = XamlRoot
      };
      // The first preview starts before ShowAsync, which only completes when the dialog closes.
      schedulePreview();
      var response = await dialog.ShowAsync();
      open = false;

      if(response != ContentDialogResult.Primary) return;
      // The NumberBox value is NaN when the user has cleared the field.
      if(double.IsNaN(number.Value)) throw new Exception("Selecciona un número de página válido.");

      using var selected = pdf.GetPage((uint)Math.Clamp((int)number.Value - 1, 0, (int)pdf.PageCount - 1));
      using var memory = new Windows.Storage.Streams.InMemoryRandomAccessStream();
      double scale = Math.Min(1.5, 4096.0 / Math.Max(selected.Size.Width, selected.Size.Height));
      var options = new Windows.Data.Pdf.PdfPageRenderOptions {
        DestinationWidth = (uint)Math.Max(1, Math.Round(selected.Size.Width * scale)),
        DestinationHeight = (uint)Math.Max(1, Math.Round(selected.Size.Height * scale))
      };
      await selected.RenderToStreamAsync(memory, options);
      memory.Seek(0);
      var reader = new Windows.Storage.Streams.DataReader(memory.GetInputStreamAt(0));
      await reader.LoadAsync((uint)memory.Size);
      var bytes = new byte[memory.Size];
      reader.ReadBytes(bytes);
      // Passes the page size, not the rendered pixel size. The last argument converts the width
      // from 1/96-inch units to millimetres, so 612 becomes about 161.9 mm.
      await Insert(bytes, selected.Size.Width, selected.Size.Height, selected.Size.Width * 25.4 / 96.0);
    }

    private async Task AddImage(Windows.Storage.StorageFile file) {
      using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
      var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
      var pixels = await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Straight, new Windows.Graphics.Imaging.BitmapTransform(), Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation, Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
      using var memory = new Windows.Storage.Streams.InMemoryRandomAccessStream();
      var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, memory);
      // Uses the oriented dimensions because the pixel data has already been rotated by EXIF
      // orientation. The PNG is written at 96 DPI, so the physical width comes from the file's DPI:
      // 1200 px at 300 DPI gives 101.6 mm, and with no DPI, null makes Insert use 50 mm.
      encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Straight, decoder.OrientedPixelWidth, decoder.OrientedPixelHeight, 96, 96, pixels.DetachPixelData());
      await encoder.FlushAsync();
      memory.Seek(0);
      var reader = new Windows.Storage.Streams.DataReader(memory.GetInputStreamAt(0));
      await reader.LoadAsync((uint)memory.Size);
      var bytes = new byte[memory.Size];
      reader.ReadBytes(bytes);
      await Insert(bytes, decoder.OrientedPixelWidth, decoder.OrientedPixelHeight, decoder.DpiX > 0 ? decoder.OrientedPixelWidth / decoder.DpiX * 25.4 : null);
    }

    // Shows encoded image bytes in a preview; the cache of the sheet's bitmaps is left alone.
    private async Task WritePreview(Microsoft.UI.Xaml.Controls.Image target, byte[] encoded) {
      using var stream = new InMemoryRandomAccessStream();
      await WriteBytes(stream, encoded);
      var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
      await bitmap.SetSourceAsync(stream);
      target.Source = bitmap;
    }

    async Task ImportDocuments(IEnumerable<string> paths) {
      // Serializes overlapping imports so their dialogs and inserts never interleave.
      await importLock.WaitAsync();
      try {
        foreach(var path in paths) {
          try {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            // The route is chosen by file extension, ignoring case.
            if(path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) await AddPdf(file);
            else if(path.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)) {
              // Decoding runs on the thread pool, and its (bytes, width, height) result is
              // inserted back on the caller's context.
              var decoded = await Task.Run(() => RasterExporter.DecodeWebP(File.ReadAllBytes(path)));
              await Insert(decoded.Pixels, decoded.Width, decoded.Height);
            }
            else await AddImage(file);
          }
          catch(Exception exception) {
            // A failing file is reported by name and the loop goes on to the next path.
            await Error($"{Path.GetFileName(path)}: {exception.Message}");
          }
        }
      }
      finally {
        importLock.Release();
      }
    }
  }
}
