/*
 * Rasterises one layout page, the whole sheet across every grid column and row, into a white Skia
 * bitmap at a chosen DPI. It saves the result as PNG or JPEG through the Windows imaging encoder,
 * or as WebP through SkiaSharp. Render checks the page and the pixel budget, and RasterPage then
 * owns the bitmap. RasterFileWriter runs the heavy steps on the thread pool and writes to a
 * temporary file that it commits last.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using SkiaSharp;

namespace PrintAlign_WinUI;

public static class RasterExporter
{
    /// <summary>
    /// The returned bytes are a PNG encoding of the decoded image, with its pixel size alongside.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) DecodeWebP(byte[] source)
    {
        using var bitmap = SKBitmap.Decode(source)
                           ?? throw new InvalidOperationException("No se pudo abrir la imagen WebP.");
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)
                            ?? throw new InvalidOperationException("No se pudo convertir la imagen WebP.");
        return (encoded.ToArray(), bitmap.Width, bitmap.Height);
    }

    public static RasterPage Render(DocumentData doc, int page, double dpi)
    {
        if (page < 0 || page >= doc.Pages.Count || !double.IsFinite(dpi) || dpi < 50 || dpi > 600)
            throw new ArgumentOutOfRangeException();
        // Pixel size is the sheet size in inches times dpi. For example, 210 mm × 2 columns at 300
        // dpi gives 420 / 25.4 × 300 ≈ 4961 px wide.
        double width = doc.PaperWidth * doc.Cols / 25.4 * dpi;
        double height = doc.PaperHeight * doc.Rows / 25.4 * dpi;
        // Caps the bitmap at 100 million pixels, about 400 MB at 4 bytes each, before anything is
        // allocated.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width < 1 || height < 1 || width * height > 100_000_000)
            throw new InvalidOperationException("La imagen es demasiado grande. Reduce la resolución o el tamaño de la hoja.");
        int w = (int)Math.Round(width), h = (int)Math.Round(height);
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        try
        {
            using var canvas = new SKCanvas(bmp);
            canvas.Clear(SKColors.White);
            // After this scale, drawing units are millimetres, so element rectangles pass straight
            // through; at 300 dpi that is about 11.81 px per mm.
            canvas.Scale((float)(dpi / 25.4));
            DrawElements(canvas, doc.Pages[page]);
            canvas.Flush();
            return new RasterPage(bmp);
        }
        catch { bmp.Dispose(); throw; }
    }

    /// <summary>
    /// Draws the elements in list order onto a canvas whose units are millimetres.
    /// </summary>
    internal static void DrawElements(SKCanvas canvas, IEnumerable<ElementData> items)
    {
        foreach (var item in items)
        {
            // Each element is decoded afresh, even when several elements share the same data.
            using var source = SKBitmap.Decode(Convert.FromBase64String(item.Data))
                               ?? throw new InvalidOperationException("No se pudo leer una imagen de la composición.");
            var rect = SKRect.Create((float)item.X, (float)item.Y, (float)item.W, (float)item.H);
            using var image = SKImage.FromBitmap(source);
            canvas.DrawImage(image, rect, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }
    }
}

/// <summary>
/// Owns the rendered bitmap. Disposing it frees the pixels, so Pixels and WebP must be called
/// before Dispose.
/// </summary>
public sealed class RasterPage : IDisposable
{
    private readonly SKBitmap bitmap;
    public int Width => bitmap.Width;
    public int Height => bitmap.Height;
    internal RasterPage(SKBitmap value) => bitmap = value;

    public byte[] Pixels()
    {
        // Copies Width × Height × 4 bytes, the Bgra8888 layout that Render allocates, and checked
        // turns an overflowing size into an OverflowException.
        var bytes = new byte[checked(bitmap.Width * bitmap.Height * 4)];
        System.Runtime.InteropServices.Marshal.Copy(bitmap.GetPixels(), bytes, 0, bytes.Length);
        return bytes;
    }

    public byte[] WebP()
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Webp, 100)
                            ?? throw new InvalidOperationException("No se pudo crear el archivo WebP.");
        return encoded.ToArray();
    }

    public void Dispose() => bitmap.Dispose();
}

public static class RasterFileWriter
{
    // 0=PNG, 1=JPG, 2=WebP.
    public static async Task SaveAsync(DocumentData doc, int page, double dpi, int format, string path)
    {
        if (format < 0 || format > 2)
            throw new ArgumentOutOfRangeException(nameof(format));
        // Render, and later the pixel or WebP step, run on the thread pool, while the encoder
        // calls stay on the calling context. The raster is disposed when SaveAsync ends.
        using var raster = await Task.Run(() => RasterExporter.Render(doc, page, dpi));
        string temp = OutputFiles.TemporaryPath(path);
        try
        {
            if (format == 2)
                await File.WriteAllBytesAsync(temp, await Task.Run(raster.WebP));
            else
            {
                var pixels = await Task.Run(raster.Pixels);
                using var stream = new InMemoryRandomAccessStream();
                var encoder = await BitmapEncoder.CreateAsync(
                    format == 0 ? BitmapEncoder.PngEncoderId : BitmapEncoder.JpegEncoderId,
                    stream
                );
                // The pixels are premultiplied BGRA, just as Render drew them, and dpi is stored
                // as the file's resolution metadata.
                encoder.SetPixelData(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied,
                    (uint)raster.Width,
                    (uint)raster.Height,
                    dpi,
                    dpi,
                    pixels
                );
                await encoder.FlushAsync();

                // Copies the encoded bytes out of the in-memory stream, from its start, into a
                // managed array that is then written to the temporary file.
                using var reader = new DataReader(stream.GetInputStreamAt(0));
                await reader.LoadAsync((uint)stream.Size);
                var bytes = new byte[(int)stream.Size];
                reader.ReadBytes(bytes);
                await File.WriteAllBytesAsync(temp, bytes);
            }
            // Commit replaces the destination, so Cleanup then finds nothing. After any failure,
            // Cleanup removes the scratch file instead.
            OutputFiles.Commit(temp, path);
        }
        finally
        {
            OutputFiles.Cleanup(temp);
        }
    }
}
