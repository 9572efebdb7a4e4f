/*
 * Lays out every composition page across a rows-by-columns grid of paper-sized canvases and
 * supplies them to the print document's paginate, preview and add-pages events. The paginate
 * handler has to run first, because the preview and add-pages handlers only read the printPages
 * list it fills. The file also shows help and about dialogs, saves and opens projects through a
 * save picker tied to the main window, and exports to PDF or to a folder of images, sending most
 * failures to Error.
 */
using PrintAlign_WinUI.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Reflection;
using System.Text.Json;
using Windows.Graphics.Printing;
using Windows.Graphics.Printing.OptionDetails;
using Windows.Foundation;
using Windows.UI;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace PrintAlign_WinUI;

public sealed partial class MainPage : Page
{
    private void PrintPaginate(object sender, Microsoft.UI.Xaml.Printing.PaginateEventArgs e) {
        PrintTrace("paginate");
        // Both collections are cleared so that a second pagination pass rebuilds the sheets
        // instead of adding duplicates.
        PrintSurface.Children.Clear();
        printPages.Clear();
        // Turns doc measurements into pixels at 96 per inch over 25.4 per inch, which treats them
        // as millimetres: a 210 wide paper becomes about 793.7 px.
        var scale = 96.0 / 25.4;
        foreach (var items in doc.Pages) {
            for (var row = 0; row < doc.Rows; row++) {
                for (var col = 0; col < doc.Cols; col++) {
                    // The clip stops parts of an item that belong to neighbouring sheets from
                    // drawing outside this sheet.
                    var page = new Canvas { Width = doc.PaperWidth * scale, Height = doc.PaperHeight * scale, Background = new SolidColorBrush(Microsoft.UI.Colors.White), Clip = new RectangleGeometry { Rect = new Rect(0, 0, doc.PaperWidth * scale, doc.PaperHeight * scale) } };
                    foreach (var item in items) {
                        // Items with no entry in bitmapCache are skipped and leave no trace on the
                        // sheet.
                        if (bitmapCache.TryGetValue(item.Data, out var source)) {
                            var image = new Image { Source = source, Width = item.W * scale, Height = item.H * scale, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill };
                            // Each item is shifted by the sheet's origin. In column 1 with a paper
                            // width of 210, an item at X=250 lands at 40, about 151 px; items
                            // further left get negative positions and are clipped.
                            Canvas.SetLeft(image, (item.X - col * doc.PaperWidth) * scale);
                            Canvas.SetTop(image, (item.Y - row * doc.PaperHeight) * scale);
                            page.Children.Add(image);
                        }
                    }
                    // The sheet joins PrintSurface so that it sits in the visual tree, and Measure
                    // and Arrange then force its layout before it is previewed or printed.
                    PrintSurface.Children.Add(page);
                    page.Measure(new Size(page.Width, page.Height));
                    page.Arrange(new Rect(0, 0, page.Width, page.Height));
                    printPages.Add(page);
                }
            }
        }
        // The count is pages times rows times columns, so 2 pages of a 2 by 3 grid give 12 sheets.
        printDocument.SetPreviewPageCount(printPages.Count, Microsoft.UI.Xaml.Printing.PreviewPageCountType.Final);
    }
    private void PrintPreview(object sender, Microsoft.UI.Xaml.Printing.GetPreviewPageEventArgs e) {
        PrintTrace("preview " + e.PageNumber);
        // PageNumber starts at 1, and any number outside the built range is ignored.
        if (e.PageNumber > 0 && e.PageNumber <= printPages.Count) printDocument.SetPreviewPage(e.PageNumber, printPages[e.PageNumber - 1]);
    }
    private void PrintAddPages(object sender, Microsoft.UI.Xaml.Printing.AddPagesEventArgs e) {
        PrintTrace("add pages");
        foreach (var page in printPages) printDocument.AddPage(page);
        // Signals that every sheet has been handed over.
        printDocument.AddPagesComplete();
    }
    private async void Help(object s, RoutedEventArgs e) {
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Guía rápida", DefaultButton = ContentDialogButton.Close, CloseButtonText = "Cerrar" };
        dialog.Content = new StackPanel { Spacing = 8, Children = { Line("Agregar", "Utiliza Abrir o pega imágenes con Ctrl+V."), Line("Editar", "Arrastra elementos y usa Inspector para medidas."), Line("Matrices", "Configura filas y columnas en POSTER."), Line("Exportar", "El archivo incluye páneles en individuales."), Line("Guardar", "Guarda tu proyecto e imprime posteriormente.") } };
        await dialog.ShowAsync();
    }
    /// <summary>
    /// One line of the guide: the title in bold, then its text.
    /// </summary>
    private static TextBlock Line(string title, string text) =>
        new() { TextWrapping = TextWrapping.Wrap, Inlines = { new Run { Text = title + ": ", FontWeight = FontWeights.Bold }, new Run { Text = text } } };
    private async void About(object s, RoutedEventArgs e) {
        // Falls back to a fixed string when the assembly has no informational version attribute.
        var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.1.0.0";
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Acerca de Print Align", Content = "Print Align impresión posters.\nVersión " + version, DefaultButton = ContentDialogButton.Close, CloseButtonText = "Cerrar" };
        await dialog.ShowAsync();
    }
    /// <summary>
    /// The picker is bound to the main window handle before it is shown, and the task yields null
    /// when the user cancels.
    /// </summary>
    private Task<StorageFile> SaveFile(string name, string ext, string label) {
        var picker = new FileSavePicker { SuggestedFileName = name }; InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow!)); picker.FileTypeChoices.Add(label, new List<string> { ext }); return picker.PickSaveFileAsync().AsTask();
    }

    private async void SaveProject(object s, RoutedEventArgs e) {
        try {
            var file = await SaveFile("Composición", ".printalign", "Proyecto Print Align");
            if (file is not null) { await File.WriteAllTextAsync(file.Path, Snapshot()); Status.Text = "Proyecto guardado"; }
        } catch (Exception ex) { await Error(ex.Message); }
    }
    private async void OpenProject(object s, RoutedEventArgs e) {
        try {
            var file = await PickFile(new[] { ".printalign" });
            if (file is not null) {
                // The file is parsed before doc is touched, so a read or parse failure leaves the
                // current project in place and goes to Error.
                var project = ProjectCodec.Read(await File.ReadAllTextAsync(file.Path));
                // Remember runs while doc still holds the previous project.
                Remember();
                doc = project;
                // The selection is cleared because it may refer to an item of the replaced
                // document.
                selected = null; Refresh();
            }
        } catch (Exception ex) { await Error(ex.Message); }
    }
    private async void ExportPdf(object s, RoutedEventArgs e) {
        try {
            var file = await SaveFile("Composición", ".pdf", "Documento PDF");
            if (file is null) return;
            PdfExporter.Save(doc, file.Path);
            Status.Text = "PDF exportado";
        } catch (Exception ex) { await Error(ex.Message); }
    }
    /// <summary>
    /// The export name prefix is the first five hex characters of a new GUID in upper case, for
    /// example "3FA9C"; cancelling the folder picker does nothing.
    /// </summary>
    private async void ExportImage(object s, RoutedEventArgs e) { var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary }; InitializeWithWindow.Initialize(picker, Hwnd); var folder = await picker.PickSingleFolderAsync(); if (folder is not null) { ImageExporter.Save(doc, folder.Path, Guid.NewGuid().ToString("N").Substring(0, 5).ToUpperInvariant(), ImgFormat.PNG); Status.Text = "Páneles exportados"; } }
}
