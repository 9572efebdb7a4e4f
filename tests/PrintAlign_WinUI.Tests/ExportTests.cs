/*
 * Checks the exporters against a small poster document. The PDF must have one page per sheet at
 * paper size, the whole-page raster must hold the elements in place, there must be one PNG per
 * sheet, and a failed PDF export must leave an existing file untouched. Every check reads files
 * from a per-test temporary folder, so directory listings see only that test's output.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using PrintAlign_WinUI.Services;
using Xunit;

namespace PrintAlign_WinUI.Tests;

public sealed class ExportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty folder, and
    /// Dispose removes it with all its contents.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("printalign-tests-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Two sheets of 50 × 40 mm side by side, with a red element across their border.</summary>
    static DocumentData Poster(int pages = 1)
    {
        var doc = new DocumentData { PaperWidth = 50, PaperHeight = 40, Cols = 2, Rows = 1, Pages = [] };
        for (int i = 0; i < pages; i++)
            doc.Pages.Add([new ElementData { Data = TestImages.Solid(SKColors.Red), X = 40, Y = 10, W = 20, H = 10 }]);
        return doc;
    }

    [Fact]
    public void PdfHasOnePagePerSheetSizedToThePaper()
    {
        var doc = Poster(pages: 3);
        doc.Rows = 2;
        string path = Path.Combine(folder, "poster.pdf");

        PdfExporter.Save(doc, path);

        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // 3 pages × 2 rows × 2 columns gives 12 PDF pages.
        Assert.Equal(3 * 2 * 2, pdf.PageCount);
        Assert.All(pdf.Pages.Cast<PdfSharp.Pdf.PdfPage>(), page =>
        {
            // Compared to 2 decimal places; 50 mm is 50 / 25.4 × 72 ≈ 141.73 pt.
            Assert.Equal(XUnit.FromMillimeter(50).Point, page.Width.Point, 2);
            Assert.Equal(XUnit.FromMillimeter(40).Point, page.Height.Point, 2);
        });
    }

    [Fact]
    public void PageImageIsTheWholeSheetWithElementsAtTheirPlace()
    {
        // 100 mm is 100 / 25.4 × 100 ≈ 393.7, rounded to 394 px; 40 mm gives ≈ 157.5, rounded to
        // 157 px.
        using var page = RasterExporter.Render(Poster(), 0, 100);

        // 100 mm × 40 mm at 100 dpi.
        Assert.Equal((394, 157), (page.Width, page.Height));
        // The WebP output is decoded back to PNG bytes, and its reported size must match the
        // rendered page.
        var (png, width, height) = RasterExporter.DecodeWebP(page.WebP());
        Assert.Equal((page.Width, page.Height), (width, height));
        using var bitmap = SKBitmap.Decode(png);
        Assert.Equal(SKColors.White, TestImages.At(bitmap, 30, 15, 100));
        var red = TestImages.At(bitmap, 50, 15, 100);
        // Red is checked within a tolerance here, while the panel test below expects exact red.
        Assert.True(red.Red > 240 && red.Green < 15 && red.Blue < 15, red.ToString());
    }

    [Fact]
    public void PageImageRefusesAPageOutsideTheDocumentOrTooManyPixels()
    {
        // Page index 1 does not exist in a one-page poster.
        Assert.Throws<ArgumentOutOfRangeException>(() => RasterExporter.Render(Poster(), 1, 100));
        var huge = Poster();
        huge.PaperWidth = huge.PaperHeight = 2000;
        // 2000 mm at 600 dpi is about 47244 px per side, roughly 2.2 billion pixels.
        Assert.Throws<InvalidOperationException>(() => RasterExporter.Render(huge, 0, 600));
    }

    [Fact]
    public void PanelsAreOnePngPerSheetWithTheElementOnEachSheetItCrosses()
    {
        ImageExporter.Save(Poster(pages: 2), folder, "ABCDE", ImgFormat.PNG);

        // Sorted so the comparison does not depend on the order in which the directory lists its
        // files.
        var files = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(["ABCDE_p1_f1_c1.png", "ABCDE_p1_f1_c2.png", "ABCDE_p2_f1_c1.png", "ABCDE_p2_f1_c2.png"], files);
        foreach (var file in files)
        {
            using var sheet = SKBitmap.Decode(Path.Combine(folder, file!));
            // 50 mm × 40 mm at 300 dpi.
            Assert.Equal((591, 472), (sheet.Width, sheet.Height));
            // The element spans 40–60 mm across the border at 50 mm, 10–20 mm down.
            bool left = file!.EndsWith("c1.png");
            // On the left sheet, 45 mm lies within the element's 40–50 mm part; on the right
            // sheet, 5 mm is 55 mm overall, within 50–60 mm.
            Assert.Equal(SKColors.Red, TestImages.At(sheet, left ? 45 : 5, 15, 300));
            // 35 mm is left of the element on the left sheet, and 15 mm (65 mm overall) is right
            // of it on the right sheet.
            Assert.Equal(SKColors.White, TestImages.At(sheet, left ? 35 : 15, 15, 300));
            // 25 mm down lies below the element's bottom edge at 20 mm.
            Assert.Equal(SKColors.White, TestImages.At(sheet, left ? 45 : 5, 25, 300));
        }
    }

    [Fact]
    public void FailedExportLeavesTheDestinationAsItWas()
    {
        string path = Path.Combine(folder, "poster.pdf");
        File.WriteAllText(path, "previous");
        var doc = Poster();
        // Valid base64 that is not an image, so the export must fail.
        doc.Pages[0][0].Data = Convert.ToBase64String([1, 2, 3, 4]);

        Assert.ThrowsAny<Exception>(() => PdfExporter.Save(doc, path));

        Assert.Equal("previous", File.ReadAllText(path));
        // Only the original file remains, so no temporary file is left behind.
        Assert.Equal([path], Directory.GetFiles(folder));
    }
}
