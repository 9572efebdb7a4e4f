/*
 * Exports the layout as a PDF with one physical page per grid cell. Each layout page yields Rows ×
 * Cols pages, row by row. Every element is drawn on each of them with that cell's offset
 * subtracted, so each sheet shows its own slice. The file goes to a temporary path and is moved
 * over the destination only after saving succeeds.
 */
using System;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PrintAlign_WinUI;

public static class PdfExporter
{
    public static void Save(DocumentData doc, string path)
    {
        string temp = OutputFiles.TemporaryPath(path);
        try
        {
            using var pdf = new PdfDocument();
            foreach (var items in doc.Pages)
                for (int r = 0; r < doc.Rows; r++)
                    for (int col = 0; col < doc.Cols; col++)
                    {
                        var page = pdf.AddPage();
                        page.Width = XUnit.FromMillimeter(doc.PaperWidth);
                        page.Height = XUnit.FromMillimeter(doc.PaperHeight);
                        using var g = XGraphics.FromPdfPage(page);
                        foreach (var e in items)
                        {
                            using var ms = new MemoryStream(Convert.FromBase64String(e.Data));
                            using var img = XImage.FromStream(ms);
                            // Converts millimetres to PDF points: 72 points per inch over 25.4 mm
                            // per inch, about 2.835.
                            const double pt = 72.0 / 25.4;
                            g.DrawImage(
                                img,
                                (e.X - col * doc.PaperWidth) * pt,
                                (e.Y - r * doc.PaperHeight) * pt,
                                e.W * pt,
                                e.H * pt
                            );
                        }
                    }
            pdf.Save(temp);
            OutputFiles.Commit(temp, path);
        }
        finally
        {
            OutputFiles.Cleanup(temp);
        }
    }
}
