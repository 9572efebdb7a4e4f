/*
 * Builds the page's modal dialogs and menu entries: an about box, an image adjustment panel with a
 * live preview, a PDF page picker with a rendered preview, and a page resize form. Each dialog
 * creates its controls in code, shows them in a ContentDialog tied to this page's XamlRoot, and
 * acts only after the dialog closes. The two preview dialogs share one pattern: each change takes
 * a new request number, and a slow result is shown only if it is still the latest request and the
 * dialog is still open. Accepted changes go to the element or the paper after an undo step, and
 * the sheet is then redrawn.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Data.Pdf;
using PdfSharp.Pdf.IO;

namespace PrintAlign_WinUI
{
    public sealed partial class MainPage : Page
    {
        /// <summary>Standard ISO, ANSI, ROC, PRC and JIS paper sizes, in millimetres.</summary>
        private static readonly (string Name, double W, double H)[] StandardPaperSizes =
        {
            ("ISO A0", 840.994, 1188.974), ("ISO A1", 594.106, 840.994), ("ISO A2", 420.116, 594.106),
            ("ISO A3", 296.926, 420.116), ("ISO A4", 210.058, 296.926), ("ISO A5", 148.082, 210.058),
            ("ISO A6", 104.902, 148.082), ("ISO A7", 73.914, 104.902), ("ISO A8", 52.07, 73.914),
            ("ISO A9", 37.084, 52.07), ("ISO A10", 25.908, 37.084),
            ("ISO B0", 999.998, 1414.018), ("ISO B1", 706.882, 999.998), ("ISO B2", 500.126, 706.882),
            ("ISO B3", 353.06, 500.126), ("ISO B4", 249.936, 353.06), ("ISO B5", 176.022, 249.936),
            ("ISO B6", 124.968, 176.022), ("ISO B7", 87.884, 124.968), ("ISO B8", 61.976, 87.884),
            ("ISO B9", 43.942, 61.976), ("ISO B10", 30.988, 43.942),
            ("ISO C0", 916.94, 1296.924), ("ISO C1", 647.954, 916.94), ("ISO C2", 457.962, 647.954),
            ("ISO C3", 324.104, 457.962), ("ISO C4", 229.108, 324.104), ("ISO C5", 162.052, 229.108),
            ("ISO C6", 114.046, 162.052), ("ISO C7", 81.026, 114.046), ("ISO C8", 56.896, 81.026),
            ("ISO C9", 39.878, 56.896), ("ISO C10", 27.94, 39.878),
            ("NA LETTER", 215.9, 279.4), ("NA GOVT LETTER", 203.2, 266.7), ("NA LEGAL", 215.9, 355.6),
            ("NA JUNIOR LEGAL", 203.2, 127), ("NA LEDGER", 431.8, 279.4), ("NA TABLOID", 279.4, 431.8),
            ("NA INDEX 3X5", 76.2, 127), ("NA INDEX 4X6", 101.6, 152.4), ("NA INDEX 5X8", 127, 203.2),
            ("NA MONARCH", 184.15, 266.7), ("NA QUARTO", 203.2, 254), ("NA FOOLSCAP", 203.2, 330.2),
            ("ROC 8K", 269.9766, 389.9916), ("ROC 16K", 194.9958, 269.9766),
            ("PRC 1", 101.981, 164.9984), ("PRC 2", 101.981, 175.9966), ("PRC 3", 124.9934, 175.9966),
            ("PRC 4", 109.982, 208.0006), ("PRC 5", 109.982, 219.9894), ("PRC 6", 119.9896, 320.0146),
            ("PRC 7", 159.9946, 229.997), ("PRC 8", 119.9896, 308.991), ("PRC 9", 229.0064, 324.0024),
            ("PRC 10", 324.0024, 458.0128), ("PRC 16K", 146.0246, 215.011),
            ("OM PA KAI", 267.0048, 389.001), ("OM DAI PA KAI", 275.0058, 394.9954),
            ("OM JUURO KU KAI", 198.0184, 275.0058),
            ("JIS B10", 31.9786, 45.0088), ("JIS B9", 45.0088, 64.008), ("JIS B8", 64.008, 91.0082),
            ("JIS B7", 91.0082, 128.2446), ("JIS B6", 128.2446, 181.991), ("JIS B5", 181.991, 256.9972),
            ("JIS B4", 256.9972, 364.0074), ("JIS B3", 364.0074, 515.0104), ("JIS B2", 515.0104, 727.9894),
            ("JIS B1", 727.9894, 1029.9954), ("JIS B0", 1029.9954, 1456.0042), ("JIS EXEC", 216.0016, 329.9968),
            ("JPN CHOU4", 89.9922, 205.0034), ("JPN CHOU3", 119.9896, 235.0008), ("JPN CHOU2", 111.0996, 145.9992),
            ("JPN HAGAKI", 99.9998, 148.0058), ("JPN OUFUKU", 148.0058, 199.9996), ("JPN KAHU", 240.0046, 322.0974),
            ("JPN KAKU2", 240.0046, 332.0034), ("JPN YOU4", 105.0036, 235.0008)
        };

        /// <summary>
        /// Adds one icon-and-text item to the flyout; the optional transform is applied to the icon
        /// only, around its centre because the origin is (0.5, 0.5), so a rotated or mirrored glyph
        /// stays in place.
        /// </summary>
        private static void AddMenuItem(MenuFlyout menu, string label, string glyph, RoutedEventHandler handler,
            bool enabled = true, Transform? transform = null)
        {
            var icon = new FontIcon { Glyph = glyph, RenderTransform = transform, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5) };
            var menuItem = new MenuFlyoutItem { Text = label, Icon = icon, IsEnabled = enabled };
            menuItem.Click += handler;
            menu.Items.Add(menuItem);
        }

        /// <summary>
        /// Shows a fixed information dialog and returns once the user closes it.
        /// </summary>
        private async void AboutButtonClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ContentDialog
            {
                Title = "Print Align",
                Content = "Organiza imágenes y documentos para imprimirlos a tu medida.",
                CloseButtonText = "Cerrar",
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// Opens the image adjustments panel. Every control change refreshes the
        /// preview (the latest request wins); the item keeps its image until
        /// "Aplicar" filters it.
        /// </summary>
        private async void ShowImageEffects(ElementData image)
        {
            var (pixels, pw, ph) = await Decode(image);
            // The decoded BGRA bytes are copied unchanged into the bitmap's pixel buffer, which
            // holds pw × ph pixels in that layout; Invalidate makes the new pixels visible.
            var canvas = new WriteableBitmap((int)pw, (int)ph);
            using (var pixelStream = canvas.PixelBuffer.AsStream())
                pixelStream.Write(pixels, 0, pixels.Length);
            canvas.Invalidate();

            var preview = new Image
            {
                Source = canvas,
                Width = 340,
                Height = 200,
                MaxHeight = 240,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var options = new ComboBox
            {
                ItemsSource = new[] { "Ninguno", "Saturación", "Intercambiar rojo y azul", "Brillo y contraste" },
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Both sliders run from 0 to 200 with 100 as the neutral middle; the first serves
            // saturation or brightness, the second contrast.
            var first = new Slider { Minimum = 0, Maximum = 200, Value = 100, StepFrequency = 1, TickFrequency = 25, TickPlacement = TickPlacement.Outside };
            var firstLabel = new TextBlock();
            var second = new Slider { Minimum = 0, Maximum = 200, Value = 100, StepFrequency = 1, TickFrequency = 25, TickPlacement = TickPlacement.Outside };
            var secondLabel = new TextBlock();
            // Hidden as Refresh hides them for "Ninguno", the effect the dialog opens with.
            first.Visibility = firstLabel.Visibility = second.Visibility = secondLabel.Visibility = Visibility.Collapsed;

            // Every preview is filtered from this unchanged source, never from an earlier preview,
            // so the effects do not add up as the controls move.
            byte[] previewPixels = pixels;

            var panel = new StackPanel { Spacing = 10, Width = 380 };
            panel.Children.Add(preview);
            panel.Children.Add(options);
            panel.Children.Add(firstLabel);
            panel.Children.Add(first);
            panel.Children.Add(secondLabel);
            panel.Children.Add(second);

            var dialog = new ContentDialog
            {
                Title = "Ajustes",
                Content = panel,
                PrimaryButtonText = "Aplicar",
                CloseButtonText = "Cerrar",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };

            // active becomes false once the dialog closes, and generation numbers the refresh
            // requests; together they stop late results from reaching the preview.
            bool active = true;
            int generation = 0;

            async void Refresh()
            {
                // Takes a new request number; any refresh that started earlier sees a different
                // generation at its next guard and returns.
                int version = ++generation;
                int effect = options.SelectedIndex;
                // Index 1 (saturation) shows only the first slider, index 3 (brightness and
                // contrast) shows both, and indices 0 and 2 show none.
                bool hsl = effect == 1, bc = effect == 3;
                first.Visibility = firstLabel.Visibility = hsl || bc ? Visibility.Visible : Visibility.Collapsed;
                second.Visibility = secondLabel.Visibility = bc ? Visibility.Visible : Visibility.Collapsed;
                // Saturation shows the raw slider value, so 150 reads "150 %", while brightness
                // and contrast show the offset from 100, so 130 reads "+30 %", 70 reads "-30 %"
                // and 100 reads "0 %".
                firstLabel.Text = hsl ? $"Saturación · {first.Value:0} %"
                    : $"Brillo · {first.Value - 100:+0;-0;0} %";
                secondLabel.Text = $"Contraste · {second.Value - 100:+0;-0;0} %";

                // Results of older requests are discarded by the guards below.
                double f = first.Value, g = second.Value;
                // The slider values are copied before the await so the background filter uses this
                // request's settings; with first = 150 and second = 80 it receives 1.5, 50 and
                // 0.8.
                var filtered = await System.Threading.Tasks.Task.Run(
                    () => FilterPixels(previewPixels, effect, f / 100, f - 100, g / 100));
                if (!active || version != generation) return;

                // Encode returns Base64 text, which is decoded back into bytes and loaded into a
                // BitmapImage through an in-memory stream.
                var encoded = await Encode(filtered, pw, ph);
                if (!active || version != generation) return;

                using var stream = new InMemoryRandomAccessStream();
                await WriteBytes(stream, Convert.FromBase64String(encoded));
                stream.Seek(0);
                var bitmap = new BitmapImage();
                await bitmap.SetSourceAsync(stream);
                // Checked again after the last await, because decoding can finish after a newer
                // request or after the dialog has closed.
                if (active && version == generation) preview.Source = bitmap;
            }

            // Every change to the effect or a slider starts a new refresh; earlier refreshes keep
            // running but their results are dropped.
            options.SelectionChanged += (c, arg) => Refresh();
            first.ValueChanged += (c, arg) => Refresh();
            second.ValueChanged += (c, arg) => Refresh();

            var result = await dialog.ShowAsync();
            // Set before anything else so that refreshes still in flight no longer update the
            // preview.
            active = false;
            int effect = options.SelectedIndex;
            double f = first.Value, g = second.Value;
            // generation is above zero only if some control changed, so pressing Aplicar without
            // touching anything leaves the image as it is.
            if (result == ContentDialogResult.Primary && generation > 0)
            {
                // The effect is filtered again at full size from the untouched source pixels, with
                // the control values read at the moment the dialog closed.
                var edited = await System.Threading.Tasks.Task.Run(
                    () => FilterPixels(pixels, effect, f / 100, f - 100, g / 100));
                // The filtered bytes replace the item's image at the same size. The local Refresh
                // above is the preview's, so the page's is called through this.
                Remember(); image.Data = await Encode(edited, pw, ph); this.Refresh();
            }
        }

        /// <summary>
        /// Picks one page of a PDF by number, shows a preview of it and adds it.
        /// </summary>
        private async void OpenPagesDialog(string path)
        {
            // The box starts at page 1. The header shows the page count read with PdfSharp below,
            // and Maximum stays at 1 until the Windows PDF document loads and raises it.
            var box = new NumberBox
            {
                Minimum = 1,
                Maximum = 1,
                Value = 1,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
                SmallChange = 1,
                LargeChange = 10
            };
            var preview = new Image { Width = 320, HorizontalAlignment = HorizontalAlignment.Center };
            var caption = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.8 };
            var panel = new StackPanel { Spacing = 10, Width = 320 };
            panel.Children.Add(box);
            panel.Children.Add(preview);
            panel.Children.Add(caption);

            var dialog = new ContentDialog
            {
                Title = System.IO.Path.GetFileName(path),
                Content = panel,
                PrimaryButtonText = "Añadir",
                CloseButtonText = "Cancelar",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };

            PdfDocument? pdf = null;
            IRandomAccessStream? file = null;
            bool open = true;
            int version = 0;

            // Renders the chosen page at 320 pixels wide; each call takes a request number, and
            // only the newest call, with the dialog still open, updates the preview and caption.
            async System.Threading.Tasks.Task Render()
            {
                int request = ++version;
                try
                {
                    // A cleared NumberBox holds NaN, which leaves the current preview in place.
                    if (double.IsNaN(box.Value)) return;
                    // Converts the 1-based entry to a 0-based index inside the document; in a
                    // 5-page file an entry of 7 gives index 4 and an entry of 0 gives index 0.
                    uint index = (uint)Math.Clamp((int)box.Value - 1, 0, (int)pdf!.PageCount - 1);
                    using var page = pdf.GetPage(index);
                    using var stream = new InMemoryRandomAccessStream();
                    await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = 320 });
                    stream.Seek(0);
                    var bitmap = new BitmapImage();
                    await bitmap.SetSourceAsync(stream);
                    if (open && request == version)
                    {
                        preview.Source = bitmap;
                        caption.Text = $"Página {index + 1} de {pdf.PageCount}";
                    }
                }
                catch
                {
                    if (open && request == version)
                        caption.Text = "No se ha podido generar la vista previa";
                }
            }

            // Each change of page number starts a new render; earlier renders are not cancelled,
            // only ignored when they finish.
            box.ValueChanged += async (c, e) => await Render();

            try
            {
                // A damaged or protected file throws here and goes to the catch below.
                box.Header = $"Página (1 – {PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount})";
                // The preview uses Windows.Data.Pdf, which is separate from the PdfSharp reader
                // that counted the pages, and reads the file until the dialog closes.
                pdf = await PdfDocument.LoadFromStreamAsync(
                    file = await FileRandomAccessStream.OpenAsync(path, FileAccessMode.Read));
                box.Maximum = pdf.PageCount;
                await Render();
            }
            catch
            {
                // If the document cannot be loaded for preview, adding is disabled and the dialog
                // only offers Cancelar.
                dialog.IsPrimaryButtonEnabled = false;
                caption.Text = "No se ha podido previsualizar este documento";
            }

            bool added = ContentDialogResult.Primary == await dialog.ShowAsync();
            // Marks the dialog as closed so a render still in flight does not touch the controls.
            open = false;
            file?.Dispose();

            // The page number passed on is the 1-based value from the box, as the user typed it. A
            // cleared box adds nothing and says so, as the import dialog does.
            if (added && double.IsNaN(box.Value))
                await Error("Selecciona un número de página válido.");
            else if (added)
                AppendPdfPage(path, (uint)box.Value);
        }

        private async void ShowPageResizeDialog()
        {
            var width = new NumberBox
            {
                Header = "Ancho",
                Value = doc.PaperWidth,
                Minimum = 1,
                Maximum = 2000,
                SmallChange = 1,
                LargeChange = 10,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
            };
            var height = new NumberBox
            {
                Header = "Alto",
                Value = doc.PaperHeight,
                Minimum = 1,
                Maximum = 2000,
                SmallChange = 1,
                LargeChange = 10,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
            };
            // The checkbox starts from the paper's proportions setting.
            var keepProportions = new CheckBox
            {
                Content = "Mantener las proporciones",
                IsChecked = PaperRatio.IsChecked
            };

            // With the proportions locked, the other dimension follows the one
            // being edited.
            double ratio = doc.PaperWidth / doc.PaperHeight;
            // Setting one box from the other's handler raises that box's ValueChanged again;
            // changing blocks that echo so each edit updates the other box only once.
            bool changing = false;

            // Applies the starting width-to-height ratio; for A4 (210.058 × 296.926 mm) the ratio
            // is about 0.7074, so typing a width of 100 sets the height to about 141.4.
            void FollowWidth(NumberBox b, NumberBoxValueChangedEventArgs args)
            {
                // Ignores edits while unlocked, while already inside the other handler, or when
                // the value is cleared (NaN) or not positive.
                if (changing || keepProportions.IsChecked != true || double.IsNaN(args.NewValue) || args.NewValue <= 0) return;
                changing = true;
                height.Value = args.NewValue / ratio;
                changing = false;
            }
            void FollowHeight(NumberBox b, NumberBoxValueChangedEventArgs args)
            {
                // Same guard as for width; here the width is set to the height times the ratio, so
                // a height of 141.4 gives a width of about 100 for A4.
                if (changing || keepProportions.IsChecked != true || double.IsNaN(args.NewValue) || args.NewValue <= 0) return;
                changing = true;
                width.Value = args.NewValue * ratio;
                changing = false;
            }
            width.ValueChanged += FollowWidth;
            height.ValueChanged += FollowHeight;

            var panel = new StackPanel { Spacing = 12, Width = 360 };
            panel.Children.Add(width);
            panel.Children.Add(height);
            panel.Children.Add(keepProportions);

            var dialog = new ContentDialog
            {
                Title = "Redimensionar página",
                Content = panel,
                PrimaryButtonText = "Aceptar",
                CloseButtonText = "Cancelar",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };

            // Cancelling exits here, so neither the paper nor the proportions setting changes.
            if (ContentDialogResult.Primary != await dialog.ShowAsync())
                return;
            // Rejects cleared or non-positive sizes, since the boxes' Minimum does not stop the
            // user from emptying them.
            if (double.IsNaN(width.Value) || double.IsNaN(height.Value) || width.Value <= 0 || height.Value <= 0)
                return;

            // Only a real change records an undo step, resizes the paper and redraws.
            if (width.Value != doc.PaperWidth || height.Value != doc.PaperHeight)
            {
                Remember();
                doc.PaperWidth = width.Value;
                doc.PaperHeight = height.Value;
                Refresh();
            }
            // The checkbox state is saved whenever the dialog is accepted, even if the size did
            // not change.
            PaperRatio.IsChecked = keepProportions.IsChecked == true;
        }
    }
}
