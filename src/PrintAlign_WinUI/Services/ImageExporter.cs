/*
 * Exports the panels one by one: for every layout page, row and column, one image file of that
 * single sheet, white, with the elements that fall on it placed as in the PDF and page image
 * exports. Each sheet is rendered on its own, so a large poster never needs the whole page in
 * memory, and each file goes to a temporary path that is committed only once it is written.
 */
using System;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace PrintAlign_WinUI.Services;

public enum ImgFormat { PNG }

public static class ImageExporter
{
    private const double Dpi = 300;

    /// <summary>
    /// Writes prefix_pN_fR_cC.png into folder, with one-based page (N), row (R) and column (C).
    /// </summary>
    public static void Save(DocumentData doc, string folder, string prefix, ImgFormat format)
    {
        // 210 mm at 300 dpi is 210 / 25.4 × 300 ≈ 2480 px.
        int width = (int)Math.Round(doc.PaperWidth / 25.4 * Dpi), height = (int)Math.Round(doc.PaperHeight / 25.4 * Dpi);
        for (int p = 0; p < doc.Pages.Count; p++)
            for (int r = 0; r < doc.Rows; r++)
                for (int col = 0; col < doc.Cols; col++)
                {
                    double left = col * doc.PaperWidth, top = r * doc.PaperHeight;
                    using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
                    using (var canvas = new SKCanvas(bitmap))
                    {
                        canvas.Clear(SKColors.White);
                        // Millimetre units with this sheet's corner at the origin.
                        canvas.Scale((float)(Dpi / 25.4));
                        canvas.Translate((float)-left, (float)-top);
                        RasterExporter.DrawElements(canvas, doc.Pages[p].Where(e =>
                            e.X < left + doc.PaperWidth && e.X + e.W > left && e.Y < top + doc.PaperHeight && e.Y + e.H > top));
                    }
                    using var image = SKImage.FromBitmap(bitmap);
                    using var encoded = image.Encode(SKEncodedImageFormat.Png, 100)
                                        ?? throw new InvalidOperationException("No se pudo crear la imagen del panel.");
                    string path = Path.Combine(folder, $"{prefix}_p{p + 1}_f{r + 1}_c{col + 1}.{format.ToString().ToLowerInvariant()}");
                    string temp = OutputFiles.TemporaryPath(path);
                    try
                    {
                        File.WriteAllBytes(temp, encoded.ToArray());
                        OutputFiles.Commit(temp, path);
                    }
                    finally
                    {
                        OutputFiles.Cleanup(temp);
                    }
                }
    }
}
