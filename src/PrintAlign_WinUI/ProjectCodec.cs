/*
 * Parses a saved project in either of two shapes and checks it against fixed limits. The current
 * shape has property names that match DocumentData. The older shape has a four-number paper array,
 * lowercase element fields and z values. Each distinct image is base64-decoded and probed with a
 * SkiaSharp codec, so an unreadable image fails at load rather than at export. Failed checks throw
 * FormatException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SkiaSharp;

namespace PrintAlign_WinUI;

public static class ProjectCodec
{
    public static DocumentData Read(string json)
    {
        using var root = JsonDocument.Parse(json);
        var e = root.RootElement;

        DocumentData data;
        // Having both PaperWidth and Pages marks the current format, which deserializes directly
        // onto DocumentData.
        if (e.TryGetProperty("PaperWidth", out _) && e.TryGetProperty("Pages", out _))
        {
            data = JsonSerializer.Deserialize<DocumentData>(json)
                   ?? throw new FormatException("Proyecto vacío.");
        }
        else if (e.TryGetProperty("paper", out var paper) && e.TryGetProperty("pages", out var pages))
        {
            // The paper array holds width, height, columns and rows in that order, and Page
            // defaults to 0 when it is absent.
            if (paper.GetArrayLength() != 4) throw new FormatException("Papel no válido.");
            data = new DocumentData
            {
                PaperWidth  = paper[0].GetDouble(),
                PaperHeight = paper[1].GetDouble(),
                Cols        = paper[2].GetInt32(),
                Rows        = paper[3].GetInt32(),
                Page        = e.TryGetProperty("page", out var page) ? page.GetInt32() : 0,
                Pages       = new(),
            };
            foreach (var pageElement in pages.EnumerateArray())
            {
                var list = new List<(double Z, ElementData Item)>();
                foreach (var item in pageElement.EnumerateArray())
                {
                    var element = new ElementData
                    {
                        Data   = item.GetProperty("data").GetString() ?? "",
                        X      = item.GetProperty("x").GetDouble(),
                        Y      = item.GetProperty("y").GetDouble(),
                        W      = item.GetProperty("w").GetDouble(),
                        H      = item.GetProperty("h").GetDouble(),
                        Locked = item.TryGetProperty("locked", out var l) && l.GetBoolean(),
                    };
                    // A missing z counts as 0. Sorting by z turns stacking into list order, and
                    // because OrderBy is stable, equal z values keep their file order.
                    list.Add((item.TryGetProperty("z", out var z) ? z.GetDouble() : 0, element));
                }
                data.Pages.Add(list.OrderBy(pair => pair.Z).Select(pair => pair.Item).ToList());
            }
        }
        else
        {
            throw new FormatException("El archivo no es un proyecto compatible de Print Align.");
        }

        // Limits are 1–2000 mm per paper side, 1–10 columns and rows, and 1–1000 pages, and NaN or
        // infinite sizes fail the IsFinite checks.
        if (!double.IsFinite(data.PaperWidth) || !double.IsFinite(data.PaperHeight) ||
            data.PaperWidth < 1 || data.PaperWidth > 2000 ||
            data.PaperHeight < 1 || data.PaperHeight > 2000 ||
            data.Cols < 1 || data.Cols > 10 ||
            data.Rows < 1 || data.Rows > 10 ||
            data.Pages == null || data.Pages.Count == 0 || data.Pages.Count > 1000)
            throw new FormatException("Las dimensiones o las páginas del proyecto no son válidas.");

        var decodedImages = new HashSet<string>();
        foreach (var list in data.Pages)
        {
            if (list == null || list.Count > 10000) throw new FormatException("La lista de elementos no es válida.");
            foreach (var item in list)
            {
                // Each element needs image data, finite coordinates and a size above 0 and up to
                // 20000 mm. Positions are not range-checked, so an element may sit off the sheet.
                if (item == null || string.IsNullOrEmpty(item.Data) ||
                    !double.IsFinite(item.X) || !double.IsFinite(item.Y) ||
                    !double.IsFinite(item.W) || !double.IsFinite(item.H) ||
                    item.W <= 0 || item.H <= 0 || item.W > 20000 || item.H > 20000)
                    throw new FormatException("Un elemento del proyecto no es válido.");
                // Identical base64 strings are probed only once, so a picture that is reused many
                // times costs one probe.
                if (!decodedImages.Add(item.Data)) continue;
                try
                {
                    using var stream = new SKMemoryStream(Convert.FromBase64String(item.Data));
                    using var codec = SKCodec.Create(stream);
                    if (codec == null) throw new FormatException("Una imagen del proyecto no se puede leer.");
                }
                catch (FormatException)
                {
                    throw new FormatException("Una imagen del proyecto no se puede leer.");
                }
            }
        }
        // A stored page index outside the list is clamped rather than rejected, so page 7 with 3
        // pages becomes 2.
        data.Page = Math.Clamp(data.Page, 0, data.Pages.Count - 1);
        return data;
    }
}
