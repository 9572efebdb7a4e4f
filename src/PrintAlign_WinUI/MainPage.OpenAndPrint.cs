/*
 * Handles the page's user actions. Images arrive by drag and drop or through a multi-select
 * picker, and both routes pass file paths to ImportDocuments. Printing first runs every item of every
 * page in doc through Bitmap, then sets requestedPrintOrientation and opens the print dialog for
 * the window in Hwnd. PickSave and Pick wrap single-file save and open pickers for other code.
 * Each event handler catches any exception and passes its message to Error.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Printing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Linq;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using SkiaSharp;
using WinRT.Interop;
using WinRT;

namespace PrintAlign_WinUI
{
    public sealed partial class MainPage : Page
    {
        private async void OnDragOver(object sender, DragEventArgs e)
        {
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                // Only storage items get Copy, and any other data keeps the default operation, so
                // that drop is refused.
                e.AcceptedOperation = DataPackageOperation.Copy;
            }
        }

        private async void OnDrop(object sender, DragEventArgs e)
        {
            try
            {
                var items = await e.DataView.GetStorageItemsAsync();

                // OfType drops folders and keeps only files, and the query is lazy, so it runs
                // only when ImportDocuments enumerates it.
                var paths = items
                 .OfType<Windows.Storage.StorageFile>()
                 .Select(f => f.Path);

                await ImportDocuments(paths);
            }
            catch (Exception ex)
            {
                await Error(ex.Message);
            }
        }


        private async void Add_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new FileOpenPicker();
                // Pickers in desktop WinUI need an owner window handle before they can be shown.
                InitializeWithWindow.Initialize(picker, Hwnd);

                foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp" })
                {
                    picker.FileTypeFilter.Add(ext);
                }

                var files = await picker.PickMultipleFilesAsync();
                // Cancelling the picker gives an empty list, so ImportDocuments is skipped.
                if (files.Count > 0)
                {
                    await ImportDocuments(files.Select(f => f.Path));
                }
            }
            catch (Exception ex)
            {
                await Error(ex.Message);
            }
        }

        
        private async void Print_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PrintTrace("show UI");
                // Without printDocument the dialog would have nothing to print, so the handler
                // stops here with a message to the user.
                if (printDocument == null)
                    throw new Exception("La impresión no está disponible en esta sesión.");

                // Pre-cargar imágenes antes de mostrar UI
                foreach (var page in doc.Pages)
                {
                    foreach (var it in page)
                    {
                        // The result is discarded, and the loop only waits for each item's Bitmap
                        // call to finish, one item at a time.
                        await Bitmap(it.Data);
                    }
                }

                // A square page counts as portrait. For example, a width of 297 and a height of
                // 210 gives Landscape, while 210 by 297 gives Portrait.
                requestedPrintOrientation = doc.PaperWidth > doc.PaperHeight
                  ? Windows.Graphics.Printing.PrintOrientation.Landscape
                  : Windows.Graphics.Printing.PrintOrientation.Portrait;

                await PrintManagerInterop.ShowPrintUIForWindowAsync(Hwnd);
            }
            catch (Exception ex)
            {
                await Error(ex.Message);
            }
        }

        async Task<StorageFile> PickSave(string label, string ext, string name)
        {
            var p = new FileSavePicker { SuggestedFileName = name };
            InitializeWithWindow.Initialize(p, Hwnd);
            p.FileTypeChoices.Add(label, new List<string> { ext });
            // Returns null when the user cancels, so callers must check for it.
            return await p.PickSaveFileAsync();
        }

        async Task<StorageFile> Pick(string[] extensions)
        {
            var p = new FileOpenPicker();
            InitializeWithWindow.Initialize(p, Hwnd);
            foreach (var ext in extensions) p.FileTypeFilter.Add(ext);
            // Also returns null on cancel.
            return await p.PickSingleFileAsync();
        }
    }
}
