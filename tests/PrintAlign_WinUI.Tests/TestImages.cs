using SkiaSharp;

namespace PrintAlign_WinUI.Tests;

/// <summary>Small images made with SkiaSharp, as the app stores them: base64 image bytes.</summary>
static class TestImages
{
    public static string Solid(SKColor color, int width = 8, int height = 8, SKEncodedImageFormat format = SKEncodedImageFormat.Png)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(format, 100);
        return Convert.ToBase64String(data.ToArray());
    }

    /// <summary>The colour at a point given in millimetres of a bitmap drawn at dpi.</summary>
    public static SKColor At(SKBitmap bitmap, double xMm, double yMm, double dpi) =>
        bitmap.GetPixel((int)(xMm / 25.4 * dpi), (int)(yMm / 25.4 * dpi));
}
