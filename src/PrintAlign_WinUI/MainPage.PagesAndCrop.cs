/*
 * Handles three editor actions: deleting the current page, emptying its elements and cropping the
 * selected image. Each action shows a ContentDialog first. Only when the primary button is pressed
 * does it call Remember, change the document and then call Refresh. Cropping decodes the element's
 * base64 image into BGRA pixels, copies the chosen rectangle, re-encodes it as base64 PNG and
 * scales the element's size by the fraction kept. Any exception raised while cropping is shown
 * through Error.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PrintAlign_WinUI;          // FQN de MainPage: PrintAlign_WinUI.MainPage

public sealed partial class MainPage : Page
{
    // ---------------- Helpers de UI ----------------
    // Mensaje de error en un diálogo, sin el icono
    // ⚠ delante: el título ya indica de qué se trata.
    async Task Error(string message)
    {
        // The dialog is bound to this page's XamlRoot, which WinUI needs in order to show it.
        var dlg = new ContentDialog
        {
            Title = "Print Align", Content = message, XamlRoot = XamlRoot, CloseButtonText = "Cerrar",
        };
        await dlg.ShowAsync();
    }

    // ---------------- Pestañas de página ----------------
    async void DeletePage_Click(object sender, RoutedEventArgs e)
    {
        // There must always be at least one page, so the last remaining page cannot be deleted.
        if (doc.Pages.Count <= 1)
            return;
        var dlg = new ContentDialog
        {
            Title = "Eliminar página", XamlRoot = XamlRoot,
            Content = "¿Eliminar esta página y todos sus elementos?",
            PrimaryButtonText = "Eliminar", CloseButtonText = "Cancelar",
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary)
            return;
        Remember();
        doc.Pages.RemoveAt(doc.Page);
        // Clamps the index after removal. With 3 pages and page 2 current, Count becomes 2 and
        // Page becomes min(2, 1) = 1.
        doc.Page = Math.Min(doc.Page, doc.Pages.Count - 1);
        selected = null;
        Refresh();
    }

    // ---------------- Acciones: vaciar y recortar ----------------
    async void EmptyPage_Click(object sender, RoutedEventArgs e)
    {
        if (Items.Count == 0)
            return;
        var dlg = new ContentDialog
        {
            Title = "Vaciar página", XamlRoot = XamlRoot, PrimaryButtonText = "Vaciar", CloseButtonText = "Cancelar",
            Content = "¿Eliminar todos los elementos de esta página?",
        };
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        Remember();
        Items.Clear();
        selected = null;
        Refresh();
    }

    async void Crop_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no element is selected or the selection is locked. The element is
        // taken once, so a selection change during the awaits below does not redirect the result.
        var item = selected;
        if (item == null || item.Locked) return;
        try
        {
            var (bytes, w, h) = await Decode(item);
            // Left and top can be at most the last pixel, while right and bottom are exclusive
            // edges that may equal the full width or height. The defaults select the whole image.
            var ln = new NumberBox { Header = "Izquierda (px)", Minimum = 0, Maximum = w - 1, Value = 0 };
            var tp = new NumberBox { Header = "Arriba (px)", Minimum = 0, Maximum = h - 1, Value = 0 };
            var rt = new NumberBox { Header = "Derecha (px)", Minimum = 1, Maximum = w, Value = w };
            var bt = new NumberBox { Header = "Abajo (px)", Minimum = 1, Maximum = h, Value = h };
            var panel = new StackPanel { Spacing = 8 };
            foreach (var c in new[] { ln, tp, rt, bt }) panel.Children.Add(c);
            var dlg = new ContentDialog
            {
                Title = "Recortar imagen", XamlRoot = XamlRoot, PrimaryButtonText = "Recortar", CloseButtonText = "Cancelar",
                Content = panel,
            };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
            int l = (int)ln.Value, t = (int)tp.Value, r = (int)rt.Value, b = (int)bt.Value;
            // Exceptions thrown here, and any failure while decoding or encoding, go to the catch
            // block and are shown with Error.
            if (r <= l || b <= t) throw new Exception("Selecciona una zona válida.");
            int cw = r - l, ch = b - t;
            var cropped = new byte[cw * ch * 4];
            for (int y = 0; y < ch; y++)
                System.Buffer.BlockCopy(bytes, ((t + y) * (int)w + l) * 4, cropped, y * cw * 4, cw * 4);
            string data = await Encode(cropped, (uint)cw, (uint)ch);
            // Remember and the element changes run only after encoding has succeeded, so a failed
            // crop changes nothing.
            Remember();
            item.Data = data;
            // Scales the displayed size by the kept fraction: keeping 50 of 100 pixels halves W.
            item.W *= (double)cw / w;
            item.H *= (double)ch / h;
            Refresh();
        }
        catch (Exception x)
        {
            await Error(x.Message);
        }
    }

    // ---------------- PNG en memoria <-> píxeles ----------------
    // BitmapDecoder de WinRT trabaja siempre en streams.
    static async Task<(byte[] Pixels, uint Width, uint Height)> Decode(ElementData item)
    {
        using var ms = new InMemoryRandomAccessStream();
        await WriteBytes(ms, Convert.FromBase64String(item.Data));
        var dec = await BitmapDecoder.CreateAsync(ms);
        // Respecting EXIF orientation makes the buffer match OrientedPixelWidth and
        // OrientedPixelHeight, which the crop offsets rely on.
        var pix = await dec.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
            new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        return (pix.DetachPixelData(), dec.OrientedPixelWidth, dec.OrientedPixelHeight);
    }

    static async Task<string> Encode(byte[] pixels, uint w, uint h)
    {
        using var ms = new InMemoryRandomAccessStream();
        var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, ms);
        enc.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, w, h, 96, 96, pixels);
        await enc.FlushAsync();
        using var reader = new DataReader(ms.GetInputStreamAt(0));
        // Reads the whole encoded stream from position 0, because FlushAsync leaves the stream
        // positioned at its end.
        await reader.LoadAsync((uint)ms.Size);
        var bytes = new byte[ms.Size];
        reader.ReadBytes(bytes);
        return Convert.ToBase64String(bytes);
    }
}
