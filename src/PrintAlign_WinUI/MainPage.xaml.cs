/*
 * Hosts the layout editor's page: it restores saved preferences and the last session when loaded,
 * then wires printing and imports any files it was handed. Edits are undone and redone through
 * stacks of JSON snapshots of the whole document. The session and the preferences are each written
 * to a temporary file and then committed over the real one. File paths that arrive before loading
 * finishes are queued and imported afterwards. Zoom, overlay button sizes and pane layout follow
 * the viewport width and the zoom factor, and decoded images are cached by their base64 text.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Printing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Printing;
using Windows.Graphics.Printing.PrintSupport;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace PrintAlign_WinUI;

public sealed partial class MainPage : Page
{
    private const double CanvasScale = 2;
    private static string SessionDirectory() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PrintAlignWinUI");
    /// <summary>
    /// Settings sit in the same folder as session.json, so both follow sessionPath.
    /// </summary>
    private string SettingsPath => Path.Combine(Path.GetDirectoryName(sessionPath)!,"settings.json");
    /// <summary>
    /// Sizes are in millimetres. The constructor adds them to PaperFormat in this order and then
    /// "Personalizado", so a combo index below PaperSizes.Length is also an index into this array.
    /// </summary>
    private static readonly (string Name,double W,double H)[] PaperSizes={("Folio",210,330),("Oficio",216,356),("Carta",216,279),("A5",148,210),("A4",210,297),("Media carta",140,216),("A6",105,148),("Media oficio",108,140),("Etiqueta",101,152)};
    /// <summary>
    /// Document values stay in millimetres; an inch value is the millimetre value divided by 25.4,
    /// so 210 mm shows as 8.2677.
    /// </summary>
    private double UnitFactor=>preferences.Inches?25.4:1.0;
    private nint Hwnd => WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
    /// <summary>
    /// Only valid while doc.Page is inside doc.Pages; Restore clamps it for that reason.
    /// </summary>
    private List<ElementData> Items=>doc.Pages[doc.Page];
    private DocumentData doc=new();
    /// <summary>
    /// Starts true and is cleared in OnLoaded just before the first Refresh.
    /// </summary>
    private bool updating=true;
    /// <summary>
    /// Both stacks hold JSON snapshots of doc; Remember caps undo at 30 entries.
    /// </summary>
    private readonly Stack<string> undo=new(),redo=new();
    private ElementData? selected;
    private bool refreshPending,dragging,resizing;
    private Point dragPoint,resizePoint;
    private double dragX,dragY,originalWidth,originalHeight,lastSheetWidth=-1,lastSheetHeight=-1;
    private string? dragSnapshot,resizeSnapshot;
    private Border? resizingBorder;
    /// <summary>
    /// Keyed by the full base64 text, so identical image data shares one BitmapImage.
    /// </summary>
    private readonly Dictionary<string,BitmapImage> bitmapCache=new();
    /// <summary>
    /// Null until the first layout pass, so that pass always sets the display mode and pane state.
    /// </summary>
    private bool? narrowLayout;
    private PrintOrientation requestedPrintOrientation=PrintOrientation.Landscape;
    private PrintDocument? printDocument;
    private IPrintDocumentSource? printSource;
    private PrintManager? printManager;
    private readonly List<UIElement> printPages=new();
    private readonly SemaphoreSlim importLock=new(1,1);
    /// <summary>
    /// Holds paths received through ReceivePaths before ready is set; OnLoaded drains it.
    /// </summary>
    private readonly List<string> pendingPaths=new();
    private AppPreferences preferences=new();
    private readonly string sessionPath=Path.Combine(SessionDirectory(),"session.json");
    private bool ready;
    public MainPage(){InitializeComponent();
        // One PointerPressed handler on the workspace, also for handled events,
        // clears the selection when the press lands outside every element.
        Workspace.AddHandler(PointerPressedEvent,new Microsoft.UI.Xaml.Input.PointerEventHandler(WorkspacePointerPressed),true);
        // Zoom changes arrive as view changes, so overlay buttons are rescaled to keep a constant
        // on-screen size.
        EditorScroll.ViewChanged+=(_,_)=>UpdateOverlayButtons();
        // Every number box gets a formatter with four fraction digits and no grouping.
        foreach(var p in PaperSizes)PaperFormat.Items.Add($"{p.Name} · {p.W:0.##} × {p.H:0.##} mm");PaperFormat.Items.Add("Personalizado");var format=new Windows.Globalization.NumberFormatting.DecimalFormatter{FractionDigits=4,IsGrouped=false};foreach(var box in new[]{PaperWidth,PaperHeight,ItemX,ItemY,ItemW,ItemH})box.NumberFormatter=format;Loaded+=OnLoaded;Unloaded+=OnUnloaded;}

    private async void OnLoaded(object sender,RoutedEventArgs e)
    {
        // A missing, unreadable or invalid settings file leaves the default preferences in place.
        try{if(File.Exists(SettingsPath)){string previous=await File.ReadAllTextAsync(SettingsPath);preferences=JsonSerializer.Deserialize<AppPreferences>(previous)??new AppPreferences();}}
        catch{preferences=new AppPreferences();}
        try{UpdateSendToOnUpgrade();}
        catch(Exception ex){Status.Text="No se pudo actualizar «Enviar a»: " + ex.Message;}
        // These IsExpanded changes happen while ready is false, so SectionChanged does not save
        // them back.
        ApplyTheme();PaperSection.IsExpanded=preferences.PaperSectionExpanded;ItemSection.IsExpanded=preferences.ItemSectionExpanded;ToolsSection.IsExpanded=preferences.ToolsSectionExpanded;
        // If the session cannot be read, doc stays as the empty new document and only the status
        // line reports it.
        try{if(File.Exists(sessionPath)){string json=await File.ReadAllTextAsync(sessionPath);doc=ProjectCodec.Read(json);}}
        catch{Status.Text="No se pudo recuperar la sesión anterior";}
        updating=false;Refresh();
        try
        {
            // Any failure while registering for printing is swallowed, which can leave
            // printManager null; OnUnloaded checks for that.
            printDocument=new PrintDocument();printSource=printDocument.DocumentSource;
            printDocument.Paginate+=PrintPaginate;printDocument.GetPreviewPage+=PrintPreview;printDocument.AddPages+=PrintAddPages;
            printManager=PrintManagerInterop.GetForWindow(Hwnd);printManager.PrintTaskRequested+=PrintRequested;
        }catch{}
        // ready must be true before ScheduleFit, which returns early otherwise, and before the
        // queued paths are read.
        ready=true;ApplyResponsiveLayout();ScheduleFit();
        // The first argument is skipped, and only existing files are kept; they are merged with
        // the paths queued before loading finished.
        string[] paths=Environment.GetCommandLineArgs().Skip(1).Where(File.Exists).Concat(pendingPaths).ToArray();pendingPaths.Clear();if(paths.Length>0)await ImportDocuments(paths);
    }
    public async void ReceivePaths(IEnumerable<string> paths)
    {
        // Paths are checked for existence when they arrive, not when the queue is later drained.
        string[] valid=paths.Where(File.Exists).ToArray();
        if(!ready){pendingPaths.AddRange(valid);return;}
        if(valid.Length>0)await ImportDocuments(valid);
    }
    private void WorkspacePointerPressed(object sender,Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // With nothing selected there is nothing to clear.
        if(selected==null)return;
        DependencyObject? o=e.OriginalSource as DependencyObject;
        while(o!=null && o!=Workspace)
        {
            // A press inside an element card, a Border tagged with ElementData, keeps the
            // selection.
            if(o is Border{Tag:ElementData})return;
            o=VisualTreeHelper.GetParent(o);
        }
        selected=null;dragging=false;resizing=false;Refresh();
    }
    private void ToggleSide(object sender,RoutedEventArgs e){EditorSplit.IsPaneOpen=!EditorSplit.IsPaneOpen;ScheduleFit();}
    private void FocusSelectionWidth(object sender,RoutedEventArgs e)
    {
        if(selected==null)return;EditorSplit.IsPaneOpen=true;ItemSection.IsExpanded=true;
        // Deferred so the pane and expander have opened before the width box is scrolled into view
        // and focused.
        DispatcherQueue.TryEnqueue(()=>{ItemW.StartBringIntoView();ItemW.Focus(FocusState.Programmatic);});
    }
    private void SplitSizeChanged(object sender,SizeChangedEventArgs e){if(ready)ApplyResponsiveLayout();}
    private void ApplyResponsiveLayout()
    {
        // Below 860 pixels the pane overlays the sheet and starts closed. Below 1100 the command
        // labels collapse.
        bool narrow=EditorSplit.ActualWidth<860;
        // Only a change between narrow and wide resets the pane, so a pane the user opened or
        // closed survives ordinary resizes.
        if(narrowLayout!=narrow)
        {
            narrowLayout=narrow;EditorSplit.DisplayMode=narrow?SplitViewDisplayMode.Overlay:SplitViewDisplayMode.Inline;
            EditorSplit.IsPaneOpen=!narrow;
        }
        MainCommands.DefaultLabelPosition=EditorSplit.ActualWidth<1100?CommandBarDefaultLabelPosition.Collapsed:CommandBarDefaultLabelPosition.Right;
        // Pane width is the split width minus 30, held between 240 and 340: 300 gives 270, 250
        // gives 240 and 900 gives 340.
        EditorSplit.OpenPaneLength=Math.Min(340,Math.Max(240,EditorSplit.ActualWidth-30));
        BrandName.Visibility=EditorSplit.ActualWidth<620?Visibility.Collapsed:Visibility.Visible;
        WorkspaceHint.Visibility=EditorSplit.ActualWidth<700?Visibility.Collapsed:Visibility.Visible;
        ScheduleFit();
    }
    private void ViewportSizeChanged(object sender,SizeChangedEventArgs e)
    {
        if(ready)ScheduleFit();
    }
    private void ScheduleFit()
    {
        // Queued on the dispatcher so that it reads sizes after the pending layout pass.
        DispatcherQueue.TryEnqueue(()=>
        {
            if(!ready || Sheet.Width<=0 || Sheet.Height<=0 || EditorScroll.ActualWidth<1 || EditorScroll.ActualHeight<1)return;
            // Fits the sheet with a 48-unit margin. For an 800 × 600 viewport and a 420 × 594
            // sheet, min(800/468, 600/642) ≈ 0.934, which is then clamped to 0.10–3.00 and applied
            // without animation.
            double zoom=Math.Min(EditorScroll.ActualWidth/(Sheet.Width+48),EditorScroll.ActualHeight/(Sheet.Height+48));
            EditorScroll.ChangeView(null,null,(float)Math.Clamp(zoom,0.10,3.00),true);
        });
    }
    private void UpdateOverlayButtons()
    {
        // Kept at 0.10 or above so the division cannot blow up; at zoom 0.5 a button is 80 units
        // wide and still shows as 40 pixels.
        double z=Math.Max(0.10,EditorScroll.ZoomFactor);
        foreach(Border card in Sheet.Children.OfType<Border>())
        {
            if(card.Child is not Grid g)continue;
            foreach(Button button in g.Children.OfType<Button>())
            {
                button.Width=40.0/z;button.Height=40.0/z;
                if(button.Content is Grid content)
                {
                    content.Width=24.0/z;content.Height=24.0/z;
                    // Assumes the icon is the first child of the button's content grid.
                    if(content.Children[0] is FontIcon icon)icon.FontSize=14.0/z;
                }
            }
        }
    }
    /// <summary>
    /// A write failure propagates to the caller; the temporary file is removed in every case, and
    /// errors from that cleanup are ignored.
    /// </summary>
    private void SavePreferences()
    {
        string? tempPath=null;
        try{
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            tempPath=OutputFiles.TemporaryPath(SettingsPath);
            File.WriteAllText(tempPath,JsonSerializer.Serialize(preferences));
            OutputFiles.Commit(tempPath,SettingsPath);
        }finally{if(tempPath!=null)try{OutputFiles.Cleanup(tempPath);}catch{}}
    }
    private void SectionChanged(Expander sender,object e)
    {
        // Ignores the expander events raised while OnLoaded restores the saved states.
        if(!ready)return;
        preferences.PaperSectionExpanded=PaperSection.IsExpanded;preferences.ItemSectionExpanded=ItemSection.IsExpanded;preferences.ToolsSectionExpanded=ToolsSection.IsExpanded;
        try{SavePreferences();}catch(Exception ex){Status.Text="No se pudo guardar el estado de los apartados: " + ex.Message;}
    }
    /// <summary>
    /// Inches get up to four decimals and millimetres up to two.
    /// </summary>
    private string Measure(double mm)=>preferences.Inches?(mm/25.4).ToString("0.####"):mm.ToString("0.##");
    private void UpdateBottom()
    {
        string unit=preferences.Inches?"pulgadas":"mm";
        bool targeted=selected!=null;
        SelectedSummary.Visibility=targeted?Visibility.Visible:Visibility.Collapsed;
        PaperMetrics.Visibility=targeted?Visibility.Collapsed:Visibility.Visible;
        BottomPages.Visibility=targeted?Visibility.Collapsed:Visibility.Visible;
        if(selected!=null)
        {
            SelectionMetrics.Text=$"Selección · {Measure(selected.W)} × {Measure(selected.H)} {unit}";
            return;
        }
        // The name lookup depends on PaperFormat items sharing PaperSizes' order.
        int index=PaperFormat.SelectedIndex;string format=index>=0 && index<PaperSizes.Length?PaperSizes[index].Name:"Personalizado";
        PaperMetrics.Text=$"{format} · {Measure(doc.PaperWidth)} × {Measure(doc.PaperHeight)} {unit}";
        // Pages are shown one-based, so page index 0 of 3 reads "1 / 3".
        BottomPageLabel.Text=$"{doc.Page + 1} / {doc.Pages.Count}";
    }
    private void OnUnloaded(object sender,RoutedEventArgs e)
    {
        Persist();
        try{if(printManager!=null)printManager.PrintTaskRequested-=PrintRequested;}catch{}
    }
    /// <summary>
    /// Returns false after showing the error, so a caller can keep the window open as the message
    /// promises.
    /// </summary>
    public bool Persist()
    {
        string? tempPath=null;
        try{Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);tempPath=OutputFiles.TemporaryPath(sessionPath);File.WriteAllText(tempPath,Snapshot());OutputFiles.Commit(tempPath,sessionPath);return true;}
        catch(Exception ex){Error("No se pudo guardar la sesión. La ventana permanecerá abierta para que puedas guardar el proyecto.\n\n" + ex.Message);return false;}
        finally{if(tempPath!=null)try{OutputFiles.Cleanup(tempPath);}catch{}}
    }
    private string Snapshot()=>JsonSerializer.Serialize(doc);
    /// <summary>
    /// Must be called before a change, since it records the current state and clears redo because a
    /// new edit ends the redo branch.
    /// </summary>
    private void Remember()
    {
        undo.Push(Snapshot());if(undo.Count>30)
        {
            // Take reads from the top, newest first, and the reverse lets the pushes rebuild the
            // stack with the newest on top again; with 31 entries, the oldest is dropped.
            string[] keep=undo.Take(30).Reverse().ToArray();undo.Clear();foreach(string item in keep)undo.Push(item);
        }
        redo.Clear();
    }
    private void Restore(string json)
    {
        doc=ProjectCodec.Read(json);
        // The page index is clamped to the restored pages, and the selection is cleared because it
        // referred to an element of the replaced document.
        doc.Page=Math.Clamp(doc.Page,0,doc.Pages.Count-1);selected=null;Refresh();
    }
    /// <summary>
    /// The current state goes onto the opposite stack first, so Undo and Redo can alternate without
    /// losing a state.
    /// </summary>
    private void Undo(object s,RoutedEventArgs e){if(undo.Count==0)return;redo.Push(Snapshot());Restore(undo.Pop());}
    private void Redo(object s,RoutedEventArgs e){if(redo.Count==0)return;undo.Push(Snapshot());Restore(redo.Pop());}
    private async Task<BitmapImage?> Bitmap(string? data)
    {
        if(string.IsNullOrEmpty(data))return null;
        if(bitmapCache.TryGetValue(data,out BitmapImage? cached))return cached;
        // The stream is disposed once the image has read it; invalid base64 or a failure while
        // loading returns null and is not cached, so the same data is tried again next time.
        var stream=new InMemoryRandomAccessStream();try{
        await WriteBytes(stream,Convert.FromBase64String(data));stream.Seek(0);BitmapImage image=new();await image.SetSourceAsync(stream);
        bitmapCache[data]=image;return image;}catch{return null;}finally{stream.Dispose();}
    }
}
