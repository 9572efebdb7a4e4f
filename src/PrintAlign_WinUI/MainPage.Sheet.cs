/*
 * Lays out the print sheet on a Canvas and handles the mouse and number-box edits of its elements.
 * Refresh rebuilds every element frame from the document. Pointer handlers then move or resize one
 * frame in place, keep the X/Y/W/H boxes in step, and record an undo snapshot on release. The
 * updating flag is shared state: it keeps Refresh from running twice at once, and it stops
 * ItemChanged and FormatChanged from treating values set in code as user edits. Document lengths
 * are drawn at 2 pixels per unit. The boxes show them divided by UnitFactor.
 */
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Text.Json.Nodes;

namespace PrintAlign_WinUI;
public sealed partial class MainPage
{
    async void Refresh()
    {
        // Refresh is async void and awaits bitmap loads, so a second call can arrive mid-run. That
        // call only sets refreshPending, and the finally block runs Refresh once more afterwards.
        if (updating) { refreshPending = true; return; }
        updating = true;
        try
        {
        doc.Page = Math.Clamp(doc.Page, 0, doc.Pages.Count - 1);
        var factor = UnitFactor;
        var u = preferences.Inches ? "pulgadas" : "mm";
        PaperWidth.Header = $"Ancho ({u})"; PaperHeight.Header = $"Alto ({u})";
        ItemX.Header = $"Izquierda ({u})"; ItemY.Header = $"Arriba ({u})"; ItemW.Header = $"Ancho ({u})"; ItemH.Header = $"Alto ({u})";
        // The limits are fixed in document units and divided by UnitFactor, so the boxes show them
        // in the unit the user chose.
        PaperWidth.Minimum = PaperHeight.Minimum = 1 / factor; PaperWidth.Maximum = PaperHeight.Maximum = 2000 / factor;
        ItemW.Minimum = ItemH.Minimum = .1 / factor; ItemW.Maximum = ItemH.Maximum = 20000 / factor;
        PaperWidth.Value = doc.PaperWidth / factor; PaperHeight.Value = doc.PaperHeight / factor;
        Cols.Value = doc.Cols; Rows.Value = doc.Rows;
        PageLabel.Text = $"{doc.Page + 1} / {doc.Pages.Count}";
        // A preset matches within 0.15 in either orientation. With no match, the index one past
        // the last preset is selected, and FormatChanged ignores that index.
        var format = Array.FindIndex(PaperSizes, p => Math.Abs(p.W - doc.PaperWidth) < .15 && Math.Abs(p.H - doc.PaperHeight) < .15 || Math.Abs(p.H - doc.PaperWidth) < .15 && Math.Abs(p.W - doc.PaperHeight) < .15);
        PaperFormat.SelectedIndex = format < 0 ? PaperSizes.Length : format;
        // The sheet holds Cols by Rows pages at 2 px per unit. For example, 2 columns of 210-wide
        // paper give a width of 2 × 210 × 2 = 840.
        Sheet.Children.Clear(); Sheet.Width = doc.PaperWidth * doc.Cols * CanvasScale; Sheet.Height = doc.PaperHeight * doc.Rows * CanvasScale;
        // ScheduleFit runs only when the sheet size really changes, not on every redraw.
        if (Sheet.Width != lastSheetWidth || Sheet.Height != lastSheetHeight) { lastSheetWidth = Sheet.Width; lastSheetHeight = Sheet.Height; ScheduleFit(); }
        // The loop runs over a copy, so a change to Items while a bitmap load is awaited cannot
        // break the iteration.
        foreach (var item in Items.ToArray())
        {
            var inner = new Grid();
            inner.Children.Add(new Image { Source = await Bitmap(item.Data), Stretch = Stretch.Fill });
            // The Tag ties each frame back to its element, and every pointer handler reads it.
            var frame = new Border { Width = item.W * CanvasScale, Height = item.H * CanvasScale, BorderThickness = new Thickness(0), Tag = item, Child = inner};
            if (item == selected)
            {
                // The outline does not take hit tests, so presses fall through to the frame and
                // start a drag.
                inner.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle { Stroke = new SolidColorBrush(Colors.Teal), StrokeThickness = 2, IsHitTestVisible = false });
                if (!item.Locked)
                {
                    // The transparent background makes the 16×16 bottom-right corner hit-testable.
                    // Its handlers mark events handled, so a resize never also starts a drag.
                    var handle = new Border { Width = 16, Height = 16, Background = new SolidColorBrush(Colors.Transparent), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom};
                    handle.PointerPressed += ResizePressed; handle.PointerMoved += ResizeMoved; handle.PointerReleased += ResizeReleased;
                    inner.Children.Add(handle);
                }
                var overlay = new Grid { Width = 24, Height = 24, Background = new SolidColorBrush(Colors.Teal) };
                overlay.Children.Add(new FontIcon { Glyph = "\uE712", FontSize = 14, Foreground = new SolidColorBrush(Colors.White)});
                // The 40×40 transparent button gives a larger hit area than the 24×24 teal badge
                // it carries in the top-right corner.
                var menuButton = new Button { Width = 40, Height = 40, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = new SolidColorBrush(Colors.Transparent), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, HorizontalContentAlignment = HorizontalAlignment.Right, VerticalContentAlignment = VerticalAlignment.Top, Content = overlay, Flyout = ItemMenu()};
                ToolTipService.SetToolTip(menuButton, "Opciones del elemento");
                AutomationProperties.SetName(menuButton, "Opciones del elemento");
                inner.Children.Add(menuButton);
            }
            Canvas.SetLeft(frame, item.X * CanvasScale); Canvas.SetTop(frame, item.Y * CanvasScale);
            frame.RightTapped += ItemRightTapped;
            frame.PointerPressed += ItemPressed; frame.PointerMoved += ItemMoved; frame.PointerReleased += ItemReleased;
            Sheet.Children.Add(frame);
        }
        // The dashed page dividers are added after the items, so they draw on top. They ignore hit
        // tests, so items under them can still be grabbed.
        for (var x = 1; x < doc.Cols; x++) Sheet.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = x * doc.PaperWidth * CanvasScale, X2 = x * doc.PaperWidth * CanvasScale, Y1 = 0, Y2 = Sheet.Height, Stroke = new SolidColorBrush(Colors.LightGray), StrokeThickness = 1, StrokeDashArray = [4, 4], IsHitTestVisible = false });
        for (var y = 1; y < doc.Rows; y++) Sheet.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = 0, X2 = Sheet.Width, Y1 = y * doc.PaperHeight * CanvasScale, Y2 = y * doc.PaperHeight * CanvasScale, Stroke = new SolidColorBrush(Colors.LightGray), StrokeThickness = 1, StrokeDashArray = [4, 4], IsHitTestVisible = false });
        UpdateOverlayButtons();
        SelectionLabel.Text = selected == null ? "Selecciona una imagen o texto" : selected.Locked ? "Elemento bloqueado" : "Arrastra el elemento o introduce sus medidas";
        foreach (var box in new[] { ItemX, ItemY, ItemW, ItemH }) box.IsEnabled = selected != null && !selected.Locked;
        if (selected != null) { ItemX.Value = selected.X / factor; ItemY.Value = selected.Y / factor; ItemW.Value = selected.W / factor; ItemH.Value = selected.H / factor; }
        else ItemX.Value = ItemY.Value = ItemW.Value = ItemH.Value = double.NaN;
        UpdateBottom();
        } catch (Exception e) { Status.Text = "No se pudo actualizar la hoja: " + e.Message; }
        finally { updating = false; if (refreshPending) { refreshPending = false; Refresh(); } }
    }
    void ItemRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        var frame = (Border)sender;
        if (frame.Tag is not ElementData item) return;
        // Right-tapping selects the element and cancels any drag. Refresh runs only when the menu
        // closes, so the frame it is anchored to stays on the Canvas while the menu is open.
        selected = item; dragging = false;
        UpdateBottom();
        var menu = ItemMenu();
        menu.Closed += (_, _) => Refresh();
        menu.ShowAt(frame, new FlyoutShowOptions { Position = e.GetPosition(frame) });
        e.Handled = true;
    }
    void ItemPressed(object sender, PointerRoutedEventArgs e)
    {
        var frame = (Border)sender;
        // A right-button press returns early, so ItemRightTapped handles it and no drag starts.
        if (e.GetCurrentPoint(frame).Properties.IsRightButtonPressed) return;
        if (frame.Tag is not ElementData item) return;
        selected = item; UpdateBottom();
        // A locked element can be selected but never dragged.
        if (item.Locked) { Refresh(); e.Handled = true; return; }
        // The start pointer, start position and a snapshot are saved here. ItemMoved works from
        // these, and ItemReleased decides from the snapshot whether to add an undo step.
        dragging = true; dragPoint = e.GetCurrentPoint(Sheet).Position; dragX = item.X; dragY = item.Y;
        dragSnapshot = Snapshot();
        frame.CapturePointer(e.Pointer); SelectionLabel.Text = "Arrastra el elemento o introduce sus medidas";
        // The boxes are filled directly instead of through Refresh. Refresh clears Sheet and would
        // remove the frame that holds the pointer capture. Setting updating keeps ItemChanged from
        // seeing these values as edits; its earlier value is put back, so a Refresh still awaiting a
        // bitmap keeps its flag.
        var wasUpdating = updating; updating = true; ItemX.Value = item.X / UnitFactor; ItemY.Value = item.Y / UnitFactor; ItemW.Value = item.W / UnitFactor; ItemH.Value = item.H / UnitFactor;
        foreach (var box in new[] { ItemX, ItemY, ItemW, ItemH }) box.IsEnabled = true;
        updating = wasUpdating;
        e.Handled = true;
    }
    void ItemMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!dragging || selected == null) return;
        var p = e.GetCurrentPoint(Sheet).Position;
        // The pointer is measured against Sheet, because the frame itself moves. Pixels are halved
        // into units, so a 40 px move right adds 20 to X.
        selected.X = dragX + (p.X - dragPoint.X) / CanvasScale; selected.Y = dragY + (p.Y - dragPoint.Y) / CanvasScale;
        ClampPosition(selected);
        var f = (Border)sender; Canvas.SetLeft(f, selected.X * CanvasScale); Canvas.SetTop(f, selected.Y * CanvasScale);
        var wasUpdating = updating; updating = true; ItemX.Value = selected.X / UnitFactor; ItemY.Value = selected.Y / UnitFactor; updating = wasUpdating;
        e.Handled = true;
    }
    void ItemReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!dragging) return;
        dragging = false;
        ((Border)sender).ReleasePointerCapture(e.Pointer);
        // The pre-drag snapshot is pushed only when it differs from the current state, so a click
        // without movement adds no undo step. Any new step clears redo.
        if (dragSnapshot != null && dragSnapshot != Snapshot()) { undo.Push(dragSnapshot); redo.Clear(); }
        Refresh();
        e.Handled = true;
    }
    MenuFlyout ItemMenu()
    {
        var menu = new MenuFlyout();
        // Duplicate and the lock toggle stay enabled on locked elements. Every other action needs
        // an unlocked selection.
        var canEdit = selected != null && !selected.Locked;
        void add(string label, string icon, RoutedEventHandler action, bool enabled, Transform? flip = null)
        {
            var icn = new FontIcon { Glyph = icon };
            if (flip != null) icn.RenderTransform = flip;
            var entry = new MenuFlyoutItem { Text = label, Icon = icn, IsEnabled = enabled };
            entry.Click += action;
            menu.Items.Add(entry);
        }
        add("Modificar tamaño", "\uE8A3", (_, _) => ShowSizeDialog(), canEdit);
        add("Duplicar", "\uE8C8", Duplicate, true);
        add("Recortar", "\uE7A8", Crop_Click, canEdit);
        add("Filtros", "\uE71C", Filters, canEdit);
        add("Color de fondo", "\uE790", FillBackground, canEdit);
        menu.Items.Add(new MenuFlyoutSeparator());
        // One rotate glyph serves three entries. Mirroring it with ScaleX -1 makes it point left.
        add("Girar a la izquierda", "\uE7AD", TurnLeft, canEdit, new ScaleTransform { ScaleX = -1 });
        add("Girar a la derecha", "\uE7AD", TurnRight, canEdit);
        add("Girar 180°", "\uE7AD", TurnHalf, canEdit);
        add("Voltear horizontalmente", "\uE8AB", FlipHorizontal, canEdit);
        // The flip glyph turned 90 degrees stands for the vertical flip.
        add("Voltear verticalmente", "\uE8AB", FlipVertical, canEdit, new RotateTransform { Angle = 90 });
        menu.Items.Add(new MenuFlyoutSeparator());
        add("Traer al frente", "\uE8CB", BringFront, canEdit);
        add("Enviar al fondo", "\uE8CA", SendBack, canEdit);
        add(selected?.Locked == true ? "Desbloquear" : "Bloquear", "\uE72E", ToggleLock, true);
        add("Eliminar", "\uE74D", DeleteItem, canEdit);
        return menu;
    }
    void ResizePressed(object sender, PointerRoutedEventArgs e)
    {
        if (selected == null || selected.Locked) return;
        resizing = true; resizePoint = e.GetCurrentPoint(Sheet).Position; originalWidth = selected.W; originalHeight = selected.H; resizeSnapshot = Snapshot();
        // The element's frame is found by its Tag, so ResizeMoved can resize it in place without a
        // full redraw.
        resizingBorder = Sheet.Children.OfType<Border>().FirstOrDefault(b => b.Tag == selected);
        ((Border)sender).CapturePointer(e.Pointer);
        e.Handled = true;
    }
    void ResizeMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!resizing || selected == null || resizingBorder == null) return;
        var p = e.GetCurrentPoint(Sheet).Position;
        var dx = (p.X - resizePoint.X) / CanvasScale; var dy = (p.Y - resizePoint.Y) / CanvasScale;
        // Each side stays between 0.1 and 20000 units before any ratio or sheet limit is applied.
        var width = Math.Clamp(originalWidth + dx, .1, 20000);
        var height = Math.Clamp(originalHeight + dy, .1, 20000);
        if (KeepRatio.IsChecked == true)
        {
            // The axis with the larger relative change sets the scale. For example, with a 100×50
            // original, dx 20 and dy 2 give 0.2 against 0.04, so the scale is 1.2 and the result
            // is 120×60.
            var scale = Math.Abs(dx / originalWidth) >= Math.Abs(dy / originalHeight) ? width / originalWidth : height / originalHeight;
            var maxScale = preferences.LimitDimensions ? Math.Min(doc.PaperWidth * doc.Cols / originalWidth, doc.PaperHeight * doc.Rows / originalHeight) : Math.Min(20000 / originalWidth, 20000 / originalHeight);
            // The lower bound keeps the shorter side at 0.1 or more. The upper bound is never
            // below the lower bound, so Math.Clamp always gets a valid range.
            scale = Math.Clamp(scale, Math.Max(.1 / originalWidth, .1 / originalHeight), Math.Max(Math.Max(.1 / originalWidth, .1 / originalHeight), maxScale));
            width = originalWidth * scale; height = originalHeight * scale;
        }
        else if (preferences.LimitDimensions) { width = Math.Min(width, doc.PaperWidth * doc.Cols); height = Math.Min(height, doc.PaperHeight * doc.Rows); }
        selected.W = width; selected.H = height;
        // Repositioning after the resize keeps a growing element inside the sheet when LockBounds
        // is on.
        ClampPosition(selected);
        resizingBorder.Width = width * CanvasScale; resizingBorder.Height = height * CanvasScale;
        Canvas.SetLeft(resizingBorder, selected.X * CanvasScale); Canvas.SetTop(resizingBorder, selected.Y * CanvasScale);
        var wasUpdating = updating; updating = true; ItemW.Value = width / UnitFactor; ItemH.Value = height / UnitFactor; ItemX.Value = selected.X / UnitFactor; ItemY.Value = selected.Y / UnitFactor; updating = wasUpdating;
        UpdateBottom();
        e.Handled = true;
    }
    void ResizeReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!resizing) return;
        resizing = false;
        ((Border)sender).ReleasePointerCapture(e.Pointer);
        // This follows the same rule as a drag: an undo step is added only if the size or position
        // actually changed.
        if (resizeSnapshot != null && resizeSnapshot != Snapshot()) { undo.Push(resizeSnapshot); redo.Clear(); }
        resizingBorder = null;
        Refresh();
        e.Handled = true;
    }
    void ClampPosition(ElementData item)
    {
        if (!preferences.LockBounds) return;
        // The Math.Max(0, …) guard handles an element larger than the sheet. For example, an
        // element 500 wide on a 420-wide sheet gets an upper limit of 0, so X is pinned to 0.
        item.X = Math.Clamp(item.X, 0, Math.Max(0, doc.PaperWidth * doc.Cols - item.W));
        item.Y = Math.Clamp(item.Y, 0, Math.Max(0, doc.PaperHeight * doc.Rows - item.H));
    }
    /// <summary>
    /// A width edit with KeepRatio and LimitDimensions caps both sides. For example, on a 420×297
    /// sheet a 100×50 element asked to be 700 wide gets min(420, 297 / 0.5) = 420, so it becomes
    /// 420×210.
    /// </summary>
    void ItemChanged(NumberBox sender, NumberBoxValueChangedEventArgs e)
    {
        // Edits are ignored while updating, when the box is empty (NaN), or when the change is
        // under .000051 display units. In those cases Remember is not called.
        if (updating || selected == null || selected.Locked || double.IsNaN(e.NewValue) || (!double.IsNaN(e.OldValue) && Math.Abs(e.NewValue - e.OldValue) < .000051)) return;
        // The display value is multiplied back into document units.
        var value = e.NewValue * UnitFactor;
        // Remember runs before any field changes, so it sees the old state.
        Remember();
        if (sender == ItemX) selected.X = value;
        else if (sender == ItemY) selected.Y = value;
        else if (sender == ItemW && value > 0) { var ratio = selected.H / selected.W; if (preferences.LimitDimensions) value = Math.Min(value, KeepRatio.IsChecked == true ? Math.Min(doc.PaperWidth * doc.Cols, doc.PaperHeight * doc.Rows / ratio) : doc.PaperWidth * doc.Cols); selected.W = value; if (KeepRatio.IsChecked == true) selected.H = value * ratio; }
        else if (sender == ItemH && value > 0) { var ratio = selected.W / selected.H; if (preferences.LimitDimensions) value = Math.Min(value, KeepRatio.IsChecked == true ? Math.Min(doc.PaperHeight * doc.Rows, doc.PaperWidth * doc.Cols / ratio) : doc.PaperHeight * doc.Rows); selected.H = value; if (KeepRatio.IsChecked == true) selected.W = value * ratio; }
        // Position is clamped after every kind of edit, because a larger W or H can push the
        // element past the sheet edge.
        ClampPosition(selected);
        Refresh();
    }
    void FormatChanged(object s, SelectionChangedEventArgs e)
    {
        if (updating || PaperFormat.SelectedIndex < 0 || PaperFormat.SelectedIndex >= PaperSizes.Length) return;
        var format = PaperSizes[PaperFormat.SelectedIndex];
        // The current paper orientation is kept. If the paper is 297×210 and the 210×297 preset is
        // picked, the result is still 297 wide and 210 high.
        var landscape = doc.PaperWidth > doc.PaperHeight;
        var width = landscape ? Math.Max(format.W, format.H) : Math.Min(format.W, format.H);
        var height = landscape ? Math.Min(format.W, format.H) : Math.Max(format.W, format.H);
        // Picking the size already in use returns early, so it adds no undo step and no redraw.
        if (width == doc.PaperWidth && height == doc.PaperHeight) return;
        Remember(); doc.PaperWidth = width; doc.PaperHeight = height; Refresh();
    }
}
