/*
 * Builds and edits a layout of images, PDF pages and text on a grid of Cols × Rows paper sheets,
 * measured in millimetres, and prints it one sheet per page. Every editing handler follows the
 * same pattern: check the selected item (and often its lock), call Remember before changing
 * anything, change doc, Items or selected, then call Refresh. Pictures are stored on each item as
 * Base64 image bytes. Pixel work (crop, rotate, flip) decodes them to premultiplied BGRA, colour
 * filters to straight BGRA, changes the pixels and re-encodes them as PNG. Imports from the
 * picker, drag and drop and text all end in Insert, which sizes and centres the new item. Printing
 * slices the whole grid into sheet-sized clipped views.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Printing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using SkiaSharp;
namespace PrintAlign_WinUI;
public sealed partial class MainPage: Page
{
void PaperChanged(NumberBox s,NumberBoxValueChangedEventArgs e)
{
// Ignores calls while updating is set, empty or non-positive values, and changes smaller than
// about 0.00005 in display units. UnitFactor turns display units into millimetres.
if(updating || double.IsNaN(e.NewValue) || e.NewValue <= 0 || (!double.IsNaN(e.OldValue) && Math.Abs(e.NewValue-e.OldValue) < .000051))return;
double value=e.NewValue*UnitFactor;
if(s==PaperWidth&&doc.PaperWidth!=value)
{
Remember();
// With the ratio locked, the value is clamped so that both sides stay between 1 and 2000 mm.
// Example for 210×297: ratio 1.414, so a new width of 1500 becomes 1414.4 and the height becomes
// 2000.
if(PaperRatio.IsChecked==true)
{
double ratio = doc.PaperHeight/doc.PaperWidth;
value=Math.Clamp(value,Math.Max(1,1/ratio),Math.Min(2000,2000/ratio));
doc.PaperHeight=value*ratio;
}
doc.PaperWidth=value;
}
else if(s==PaperHeight&&doc.PaperHeight!=value)
{
Remember();
if(PaperRatio.IsChecked==true)
{
double ratio = doc.PaperWidth/doc.PaperHeight;
value=Math.Clamp(value,Math.Max(1,1/ratio),Math.Min(2000,2000/ratio));
doc.PaperWidth=value*ratio;
}
doc.PaperHeight=value;
}
Refresh();
}
/// <summary>
/// The truncated value is clamped to 1..10 columns or rows, so the grid is at most ten sheets
/// across or down.
/// </summary>
void MatrixChanged(NumberBox s,NumberBoxValueChangedEventArgs e){if(updating||double.IsNaN(e.NewValue))return;int value=Math.Clamp((int)e.NewValue,1,10);if(s==Cols&&value!=doc.Cols){Remember();doc.Cols=value;}else if(s==Rows&&value!=doc.Rows){Remember();doc.Rows=value;}Refresh();}

/// <summary>
/// Swaps the sheet's width and height. Item positions are left as they are.
/// </summary>
void RotatePaper(object s,RoutedEventArgs e){Remember();(doc.PaperWidth,doc.PaperHeight)=(doc.PaperHeight,doc.PaperWidth);Refresh();}
void PreviousPage(object s,RoutedEventArgs e){doc.Page=Math.Max(0,doc.Page-1);selected=null;Refresh();}
void NextPage(object s,RoutedEventArgs e){doc.Page=Math.Min(doc.Pages.Count-1,doc.Page+1);selected=null;Refresh();}
void AddPage(object s,RoutedEventArgs e){Remember();doc.Pages.Add([]);doc.Page=doc.Pages.Count-1;selected=null;Refresh();}
async void DeletePage(object s,RoutedEventArgs e)
{
// "Borrar contenido" goes through ClearPage, which shows its own confirmation. "Borrar página"
// removes the page only when another one remains; otherwise the page is kept as it is.
switch(await new ContentDialog{Title="Borrar página",Content="Puedes borrar solo el contenido o eliminar también la página.",PrimaryButtonText="Borrar contenido",SecondaryButtonText="Borrar página",CloseButtonText="Cancelar",XamlRoot=XamlRoot,}.ShowAsync())
{
case ContentDialogResult.Primary:ClearPage(s,e);break;
case ContentDialogResult.Secondary:Remember();
// After removal, the current page index is pulled back so it still points at an existing page.
if(doc.Pages.Count>1){doc.Pages.RemoveAt(doc.Page);doc.Page=Math.Min(doc.Page,doc.Pages.Count-1);}
selected=null;Refresh();break;
}
}
async Task<StorageFile?> PickFile(string[] extensions)
{
var picker=new FileOpenPicker();
// A desktop WinUI picker needs the main window's handle before it can be shown.
// PickSingleFileAsync returns null when the user cancels.
InitializeWithWindow.Initialize(picker,WindowNative.GetWindowHandle(App.MainWindow!));
picker.FileTypeFilter.Clear();
foreach(var extension in extensions)picker.FileTypeFilter.Add(extension);
return await picker.PickSingleFileAsync();
}
async void OpenImages(object s,RoutedEventArgs e){try{var picker=new FileOpenPicker();
InitializeWithWindow.Initialize(picker,WindowNative.GetWindowHandle(App.MainWindow!));
picker.FileTypeFilter.Add(".png");picker.FileTypeFilter.Add(".jpg");picker.FileTypeFilter.Add(".jpeg");picker.FileTypeFilter.Add(".bmp");
// Any import failure, including an unsupported extension, is shown through Error rather than
// thrown from the async void handler.
var selection=await picker.PickMultipleFilesAsync();if(selection?.Count>0)await ImportDocuments(selection.Select(file=>file.Path));}catch(Exception x){await Error(x.Message);}}
async void OpenPdf(object s,RoutedEventArgs e){
try{var file=await PickFile([".pdf"]);if(file is not null)await ImportDocuments([file.Path]);}catch(Exception x){await Error(x.Message);}
}
/// <summary>
/// Files are handled in order. The first unsupported extension throws, but files before it have
/// already been added.
/// </summary>
async Task AddPaths(IEnumerable<string> paths)
{
foreach(var path in paths)
{
var file=await StorageFile.GetFileFromPathAsync(path);
string extension=Path.GetExtension(file.Path).ToLowerInvariant();
if(extension == ".pdf")await AddPdf(file);
else if(extension == ".png" || extension == ".jpg" || extension == ".jpeg" || extension == ".bmp")await AddImage(file);
else throw new Exception("Solo se admiten PDF, PNG, JPG y BMP.");
}
}
async Task Insert(byte[] bytes,double width,double height,double? physicalWidth=null)
{
if(width<=0||height<=0)throw new Exception("Imagen vacía");
Remember();
// The usable area is the whole grid less 10 mm, never under 1 mm. For 2×1 sheets of 210×297 mm,
// that is 410 × 287 mm.
var maxWidth=Math.Max(1,doc.PaperWidth*doc.Cols-10);var maxHeight=Math.Max(1,doc.PaperHeight*doc.Rows-10);
double finalWidth=Math.Min(physicalWidth??50,maxWidth),finalHeight=finalWidth*height/width;
if(finalHeight>maxHeight){finalHeight=maxHeight;finalWidth=finalHeight*width/height;}
// Centres the item on the whole grid. In the 2×1 example it lands at X=(420−50)/2=185 and
// Y=129.75. The new item becomes the selection.
selected=new(){Data=Convert.ToBase64String(bytes),W=finalWidth,H=finalHeight,X=(doc.PaperWidth*doc.Cols-finalWidth)/2,Y=(doc.PaperHeight*doc.Rows-finalHeight)/2};
Items.Add(selected);Refresh();await Task.CompletedTask;
}
async Task AppendPdfPage(string path,uint pageNumber)
{
var document=await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(path));
if(document.PageCount<1)throw new Exception("PDF sin páginas");
using var page=document.GetPage(pageNumber-1);
// The page number is one-based. PDF page sizes are in 1/96-inch units, so a scale of 300/96 renders
// at 300 DPI. A 793.7-unit-wide A4 page becomes 2481 px, and its physical width is 210 mm.
double dpi=300,scale=dpi/96;
uint width=(uint)Math.Ceiling(page.Size.Width*scale),height=(uint)Math.Ceiling(page.Size.Height*scale);
using var output=new InMemoryRandomAccessStream();
await page.RenderToStreamAsync(output,new Windows.Data.Pdf.PdfPageRenderOptions{DestinationWidth=width,DestinationHeight=height,BackgroundColor=Microsoft.UI.Colors.White});
var bytes=new byte[output.Size];output.Seek(0);await output.ReadAsync(bytes.AsBuffer(),(uint)bytes.Length,InputStreamOptions.None);
await Insert(bytes,width,height,page.Size.Width/96*25.4);
}

void Duplicate(object s,RoutedEventArgs e)
{
if(selected==null)return;Remember();
// The copy takes only the data, position and size, moved 5 mm right and down. Lock, clip and
// background start at their defaults.
selected=new(){Data=selected.Data,X=selected.X+5,Y=selected.Y+5,W=selected.W,H=selected.H};
Items.Add(selected);Refresh();
}
void ToggleLock(object s,RoutedEventArgs e)
{
if(selected==null)return;Remember();selected.Locked=!selected.Locked;Refresh();
}
void BringFront(object s,RoutedEventArgs e)
{if(selected==null||selected.Locked)return;Remember();Items.Remove(selected);Items.Add(selected);Refresh();}
void SendBack(object s,RoutedEventArgs e)
{if(selected==null||selected.Locked)return;Remember();Items.Remove(selected);Items.Insert(0,selected);Refresh();}
void DeleteItem(object s,RoutedEventArgs e)
{if(selected==null||selected.Locked)return;Remember();Items.Remove(selected);selected=null;Refresh();}
async void ClearPage(object s,RoutedEventArgs e)
{
var dialog=new ContentDialog{Title="Borrar página",Content="Se borrarán todos los elementos de la página actual.",PrimaryButtonText="Borrar todo",CloseButtonText="Cancelar",XamlRoot=XamlRoot,};
if(await dialog.ShowAsync()==ContentDialogResult.Primary){Remember();Items.Clear();selected=null;Refresh();}
}
void Organize(object s,RoutedEventArgs e)
{
if(Items.Count==0)return;
if(Items.Any(i=>i.Locked))
{_=Error("Desbloquea los elementos antes de organizarlos.");return;}
Remember();
// Uses a near-square grid of cells. For 5 items: cols=ceil(√5)=3, rows=ceil(5/3)=2, and each cell
// is a third of the grid width and half its height.
int cols=(int)Math.Ceiling(Math.Sqrt(Items.Count)),rows=(int)Math.Ceiling(Items.Count/(double)cols);
double width=doc.PaperWidth*doc.Cols/cols,height=doc.PaperHeight*doc.Rows/rows;
for(int i=0;i<Items.Count;i++)
{
// Scales each item, up or down, to fill 90% of its cell while keeping its aspect ratio. Item i
// goes to column i%cols and row i/cols, centred in that cell.
var item=Items[i];double factor=Math.Min(width*.9/item.W,height*.9/item.H);
item.W*=factor;item.H*=factor;item.X=i%cols*width+(width-item.W)/2;item.Y=i/cols*height+(height-item.H)/2;
}
Refresh();
}
async Task<(byte[] bytes,uint width,uint height)> DecodePremultiplied(ElementData item)
{
var decoder=await BitmapDecoder.CreateAsync(new MemoryStream(Convert.FromBase64String(item.Data)).AsRandomAccessStream());
// Pixels come out as BGRA, premultiplied and EXIF-oriented, four bytes per pixel with a row stride
// of width×4. Crop indexes the array on this basis.
var bitmap=await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied,new BitmapTransform(),ExifOrientationMode.RespectExifOrientation,ColorManagementMode.DoNotColorManage);
var data=new byte[4*bitmap.PixelWidth*bitmap.PixelHeight];bitmap.CopyToBuffer(data.AsBuffer());
return (data,(uint)bitmap.PixelWidth,(uint)bitmap.PixelHeight);
}
static async Task<string> EncodePremultiplied(byte[] pixels,uint w,uint h)
{
var stream=new InMemoryRandomAccessStream();
var encoder=await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId,stream);
// Writes PNG at 96 DPI. Physical size is kept in the item's W and H, not in the file.
encoder.SetPixelData(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied,w,h,96,96,pixels);
await encoder.FlushAsync();
stream.Seek(0);
var bytes=new byte[stream.Size];await stream.ReadAsync(bytes.AsBuffer(),(uint)bytes.Length,InputStreamOptions.None);
return Convert.ToBase64String(bytes);
}
async void Crop(object s,RoutedEventArgs e)
{
// The element is taken once, so a selection change during the awaits below does not redirect
// the result to another element.
var item=selected;
if(item==null)return;
var clip=item.Clip;
if(clip.Width<=0||clip.Height<=0||item.W<=0||item.H<=0)return;
var (bytes,w,h)=await DecodePremultiplied(item);
// Clip is in millimetres relative to the item's top-left corner, and scale turns it into pixels.
// Example: 1000×500 px shown at 100×50 mm, clip (10,5,30,20) → scale 10 → pixels 100..400 ×
// 50..250.
double scaleX=w/item.W,scaleY=h/item.H;
// Floor and ceiling widen the clip to whole pixels, clamped to the image. A clip that collapses to
// nothing leaves the item unchanged.
int left=(int)Math.Max(0,Math.Floor(clip.X*scaleX)),top=(int)Math.Max(0,Math.Floor(clip.Y*scaleY));
int right=(int)Math.Min(w,Math.Ceiling((clip.X+clip.Width)*scaleX)),bottom=(int)Math.Min(h,Math.Ceiling((clip.Y+clip.Height)*scaleY));
if(right<=left||bottom<=top)return;
int width=right-left,height=bottom-top;
var pixels=new byte[width*height*4];
// Copies each row of the clipped rectangle, using offsets from the top-left pixel in the BGRA
// buffer.
for(int y=0;y<height;y++)Array.Copy(bytes,((top+y)*(int)w+left)*4,pixels,y*width*4,width*4);
Remember();
item.Data=await EncodePremultiplied(pixels,(uint)width,(uint)height);
// Moves the item by the clip offset so the kept area stays where it was on the sheet, then clears
// the clip.
item.X+=clip.X;item.Y+=clip.Y;item.W=clip.Width;item.H=clip.Height;item.Clip=default;
Refresh();
}
static byte[] FilterPixels(byte[] source,int effect,double saturation,double brightness,double contrast)
{
// Reads from source and writes to a clone, so all three channels use the pixel's original values.
// Alpha bytes are never changed.
var result=(byte[])source.Clone();
for(int i=0;i<result.Length;i+=4)
{
double blue=source[i],green=source[i+1],red=source[i+2],gray=.213*red+.715*green+.072*blue;
// Effect 0 gives gray, 1 mixes toward or away from gray, 2 inverts, and 3 scales around 128 and
// then adds brightness. Saturation only matters for effect 1, and brightness and contrast only for
// effect 3.
double Apply(double value) => effect switch
{
0=>gray,
1=>gray+(value-gray)*saturation,
2=>255-value,
3=>(value-128)*contrast+128+brightness,
_=>value
};
result[i]=(byte)Math.Clamp(Math.Round(Apply(blue)),0,255);
result[i+1]=(byte)Math.Clamp(Math.Round(Apply(green)),0,255);
result[i+2]=(byte)Math.Clamp(Math.Round(Apply(red)),0,255);
}
return result;
}
async void Filters(object s,RoutedEventArgs e)
{
// The element is taken once, so a selection change during the awaits below does not redirect
// the result to another element.
var item=selected;
if(item==null)return;
// Slider state lives in these locals. Changed, DrawPreview and the Save branch all read them.
double saturation=100,brightness=0,contrast=100,intensity=1;const int
grayscaleEffect=0,saturationEffect=1,invertEffect=2,contrastEffect=3;int effect=saturationEffect;
StackPanel Row(string label,Control control,string value){var header=new Grid();header.Children.Add(new TextBlock{Text=label});
header.Children.Add(new TextBlock{Text=value,HorizontalAlignment=HorizontalAlignment.Right});
var row=new StackPanel();row.Children.Add(header);row.Children.Add(control);return row;}
var saturationSlider=new Slider{Minimum=0,Maximum=200,Value=saturation};
var brightnessSlider=new Slider{Minimum=-255,Maximum=255,Value=brightness};
var contrastSlider=new Slider{Minimum=0,Maximum=200,Value=contrast};
var intensitySlider=new Slider{Minimum=0,Maximum=1,Value=intensity,StepFrequency=.05};
var preview=new Image{MaxWidth=360,MaxHeight=360};
var controls=new StackPanel{Width=390,Spacing=8};
var effectCombo=new ComboBox();
effectCombo.Items.Add("Escala de grises");
effectCombo.Items.Add("Saturación");
effectCombo.Items.Add("Invertir color");
effectCombo.Items.Add("Contraste");
effectCombo.SelectedIndex=1;
var colorRows=new StackPanel{Spacing=8,Visibility=Visibility.Visible};
colorRows.Children.Add(Row("Saturación",saturationSlider,$"{saturation:0}%"));
colorRows.Children.Add(Row("Brillo",brightnessSlider,$"{brightness:0}%"));
colorRows.Children.Add(Row("Contraste",contrastSlider,$"{contrast:0}%"));
controls.Children.Add(new TextBlock{Text="Efecto",Margin=new(0,0,0,4)});
controls.Children.Add(effectCombo);
controls.Children.Add(colorRows);
controls.Children.Add(new TextBlock{Text="Intensidad",Margin=new(0,4,0,4)});
controls.Children.Add(intensitySlider);
var panel=new Grid();panel.ColumnDefinitions.Add(new());panel.ColumnDefinitions.Add(new());
var previewHost=new Grid{MinWidth=360};previewHost.Children.Add(preview);panel.Children.Add(previewHost);Grid.SetColumn(controls,1);panel.Children.Add(controls);
static byte[] Filter(byte[] source,double amount,int effect,double saturation,double brightness,double contrast)
{
// With the saturation effect and neutral values the source is returned as is, so saving then only
// re-encodes the image.
if(effect==saturationEffect&&saturation==100&&brightness==0&&contrast==100)return source;
var result=FilterPixels(source,effect,saturation/100,brightness,contrast/100);
amount=Math.Clamp(amount,0,1);
// Intensity blends the filtered result back toward the original. For example, source 100, result
// 200 and amount 0.25 give 125.
if(amount<1)for(int i=0;i<result.Length;i++)result[i]=(byte)Math.Round(source[i]+(result[i]-source[i])*amount);
return result;
}
async Task DrawPreview()
{
var (bytes,width,height)=await Decode(item);
// For the preview, images larger than 360 px on either side are decoded again, scaled to fit, so
// the filter runs on fewer pixels.
if(Math.Max(width,height)>360)
{
double scale=360/(double)Math.Max(width,height);
var box=new BitmapTransform{ScaledWidth=(uint)Math.Max(1,width*scale),ScaledHeight=(uint)Math.Max(1,height*scale)};
var decoder=await BitmapDecoder.CreateAsync(new MemoryStream(Convert.FromBase64String(item.Data)).AsRandomAccessStream());
bytes=(await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Straight,box,ExifOrientationMode.RespectExifOrientation,ColorManagementMode.DoNotColorManage)).DetachPixelData();
width=box.ScaledWidth;height=box.ScaledHeight;
}
var bitmap=new SoftwareBitmap(BitmapPixelFormat.Bgra8,(int)width,(int)height,BitmapAlphaMode.Straight);
bitmap.CopyFromBuffer(Filter(bytes,intensity,effect,saturation,brightness,contrast).AsBuffer());
var source=new SoftwareBitmapSource();await source.SetBitmapAsync(SoftwareBitmap.Convert(bitmap,BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied));preview.Source=source;
}
void Changed(object s,RangeBaseValueChangedEventArgs e)
{
saturation=saturationSlider.Value;brightness=brightnessSlider.Value;contrast=contrastSlider.Value;intensity=intensitySlider.Value;
// Walks from the slider to its row's value label. The intensity slider is not inside a Row, so the
// pattern does not match and no label changes.
if(((FrameworkElement)s).Parent is StackPanel row&&row.Children[0] is Grid header&&header.Children[1] is TextBlock label)label.Text=e.NewValue.ToString("0");
_=DrawPreview();
}
saturationSlider.ValueChanged+=Changed;brightnessSlider.ValueChanged+=Changed;contrastSlider.ValueChanged+=Changed;intensitySlider.ValueChanged+=Changed;
// Grayscale ignores the sliders, so their rows are hidden for it.
effectCombo.SelectionChanged+=(_,__)=>{effect=effectCombo.SelectedIndex;colorRows.Visibility=effect==grayscaleEffect?Visibility.Collapsed:Visibility.Visible;_=DrawPreview();};
_=DrawPreview();
if(await new ContentDialog{Title="Restablecer color",Content=panel,PrimaryButtonText="Guardar",CloseButtonText="Cancelar",XamlRoot=XamlRoot}.ShowAsync()==ContentDialogResult.Primary)
{
// On Save, the full-size image is decoded again and filtered with the last slider values. Only the
// preview ever used the scaled pixels.
var (bytes,width,height)=await Decode(item);
Remember();item.Data=await Encode(Filter(bytes,intensity,effect,saturation,brightness,contrast),width,height);Refresh();
}
else Refresh();
}

async void BackgroundColor(object s,RoutedEventArgs e)
{
if(selected==null||selected.Locked)return;
var dialog=new ContentDialog{Title="Color de fondo",Content="Elige el color que aparecerá bajo la imagen.",PrimaryButtonText="OK",CloseButtonText="Cancelar",XamlRoot=XamlRoot};
var panel=new VariableSizedWrapGrid{Orientation=Orientation.Horizontal,MaximumRowsOrColumns=9,ItemWidth=34,ItemHeight=34};
Button? current=null;
// The swatch equal to the item's current background starts highlighted. current tracks the
// outlined button so a click can reset it.
Color selectedColor=selected.Background;
foreach(var color in new[]{Microsoft.UI.Colors.Transparent,Microsoft.UI.Colors.White,Color.FromArgb(255,245,245,245),Color.FromArgb(255,238,238,238),Color.FromArgb(255,231,231,231),Color.FromArgb(255,225,225,225),Color.FromArgb(255,218,218,218),Color.FromArgb(255,211,211,211),Color.FromArgb(255,204,204,204),Color.FromArgb(255,197,197,197),Color.FromArgb(255,190,190,190),Color.FromArgb(255,184,184,184),Color.FromArgb(255,177,177,177),Color.FromArgb(255,170,170,170),Color.FromArgb(255,163,163,163),Color.FromArgb(255,156,156,156),Color.FromArgb(255,150,150,150),Color.FromArgb(255,143,143,143),Color.FromArgb(255,136,136,136),Color.FromArgb(255,129,129,129),Color.FromArgb(255,122,122,122),Color.FromArgb(255,115,115,115),Color.FromArgb(255,109,109,109),Color.FromArgb(255,102,102,102),Color.FromArgb(255,95,95,95),Color.FromArgb(255,88,88,88),Color.FromArgb(255,81,81,81),Color.FromArgb(255,75,75,75),Color.FromArgb(255,68,68,68),Color.FromArgb(255,61,61,61),Color.FromArgb(255,61,61,61),Color.FromArgb(255,49,49,49),Color.FromArgb(255,42,42,42),Color.FromArgb(255,36,36,36),Color.FromArgb(255,29,29,29),Color.FromArgb(255,29,29,29),Color.FromArgb(255,16,16,16),Color.FromArgb(255,9,9,9),Color.FromArgb(255,0,0,0),Color.FromArgb(255,255,214,220),Color.FromArgb(255,255,228,214),Color.FromArgb(255,255,240,219),Color.FromArgb(255,255,253,208),Color.FromArgb(255,230,251,211),Color.FromArgb(255,219,237,244),Color.FromArgb(255,229,233,245),Color.FromArgb(255,240,231,247),Color.FromArgb(255,141,143,145),Color.FromArgb(255,250,204,204),Color.FromArgb(255,246,216,0),Color.FromArgb(255,247,214,239),Color.FromArgb(255,251,210,0),Color.FromArgb(255,250,206,246),Color.FromArgb(255,209,214,248),Color.FromArgb(255,252,212,244),Color.FromArgb(255,208,214,245),Color.FromArgb(255,248,207,177),Color.FromArgb(255,249,199,210),Color.FromArgb(255,249,232,182),Color.FromArgb(255,249,251,176),Color.FromArgb(255,217,234,185),Color.FromArgb(255,218,239,251),Color.FromArgb(255,220,225,239),Color.FromArgb(255,224,219,252),Color.FromArgb(255,138,141,142),Color.FromArgb(255,204,154,130),Color.FromArgb(255,200,146,153),Color.FromArgb(255,193,164,120),Color.FromArgb(255,199,196,133),Color.FromArgb(255,138,168,156),Color.FromArgb(255,155,175,194),Color.FromArgb(255,149,148,199),Color.FromArgb(255,155,151,177),Color.FromArgb(255,165,104,70),Color.FromArgb(255,167,96,97),Color.FromArgb(255,151,115,72),Color.FromArgb(255,164,160,91),Color.FromArgb(255,107,142,121),Color.FromArgb(255,116,142,166),Color.FromArgb(255,108,105,167),Color.FromArgb(255,113,107,141),Color.FromArgb(255,79,48,29),Color.FromArgb(255,80,41,41),Color.FromArgb(255,76,54,31),Color.FromArgb(255,72,69,36),Color.FromArgb(255,59,85,67),Color.FromArgb(255,53,69,85),Color.FromArgb(255,57,51,92),Color.FromArgb(255,52,48,59)})
{
var button=new Button{Width=30,Height=30,Background=color==Microsoft.UI.Colors.Transparent?new SolidColorBrush(Microsoft.UI.Colors.White):new SolidColorBrush(color),BorderBrush=color==selectedColor?new SolidColorBrush(Microsoft.UI.Colors.DodgerBlue):new SolidColorBrush(Microsoft.UI.Colors.Gray),BorderThickness=new Thickness(color==selectedColor?2:1)};
// Transparent is shown as a white swatch with a red diagonal line.
if(color==Microsoft.UI.Colors.Transparent){var mark=new Microsoft.UI.Xaml.Shapes.Line{X1=2,Y1=28,X2=28,Y2=2,Stroke=new SolidColorBrush(Microsoft.UI.Colors.Red),StrokeThickness=3};button.Content=mark;}
button.Click+=(sender,_)=>{selectedColor=color;if(current!=null){current.BorderBrush=new SolidColorBrush(Microsoft.UI.Colors.Gray);current.BorderThickness=new Thickness(1);}current=button;button.BorderBrush=new SolidColorBrush(Microsoft.UI.Colors.DodgerBlue);button.BorderThickness=new Thickness(2);};
panel.Children.Add(button);if(color==selectedColor)current=button;
}
dialog.Content=new ScrollViewer{Width=308,MaxHeight=520,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=panel};
// Commits only when the user presses OK and the colour actually changed, so an unchanged choice
// records nothing.
if(await dialog.ShowAsync()==ContentDialogResult.Primary&&selectedColor!=selected.Background)
{Remember();selected.Background=selectedColor;Refresh();}
}

async Task Transform(BitmapRotation rotation,BitmapFlip flip)
{
// The element is taken once, so a selection change during the awaits below does not redirect
// the result to another element.
var item=selected;
if(item==null||item.Locked)return;
var input=new MemoryStream(Convert.FromBase64String(item.Data)).AsRandomAccessStream();
var decoder=await BitmapDecoder.CreateAsync(input);
var transform=new BitmapTransform{Rotation=rotation,Flip=flip};
var pixels=await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied,transform,ExifOrientationMode.RespectExifOrientation,ColorManagementMode.DoNotColorManage);
// A quarter turn swaps the pixel dimensions passed to Encode and the item's size in millimetres.
bool swap=rotation is BitmapRotation.Clockwise90Degrees or BitmapRotation.Clockwise270Degrees;
Remember();
item.Data=await EncodePremultiplied(pixels.DetachPixelData(),swap?decoder.OrientedPixelHeight:decoder.OrientedPixelWidth,swap?decoder.OrientedPixelWidth:decoder.OrientedPixelHeight);
var clip=item.Clip;
// The clip is remapped before W and H are swapped, because the formulas use the old size. Example:
// item 100×50, clip (10,5,30,20) turned 90° clockwise → (50−5−20, 10, 20, 30) = (25,10,20,30).
if(clip.Width>0&&clip.Height>0)item.Clip=rotation switch
{
BitmapRotation.Clockwise90Degrees=>new(item.H-clip.Y-clip.Height,clip.X,clip.Height,clip.Width),
BitmapRotation.Clockwise270Degrees=>new(clip.Y,item.W-clip.X-clip.Width,clip.Height,clip.Width),
BitmapRotation.Clockwise180Degrees=>new(item.W-clip.X-clip.Width,item.H-clip.Y-clip.Height,clip.Width,clip.Height),
_=>flip==BitmapFlip.Horizontal?new(item.W-clip.X-clip.Width,clip.Y,clip.Width,clip.Height):new(clip.X,item.H-clip.Y-clip.Height,clip.Width,clip.Height)
};
// Swaps width and height around the item's centre so a turned item stays in place.
if(swap)
{
double centerX=item.X+item.W/2,centerY=item.Y+item.H/2;
(item.W,item.H)=(item.H,item.W);
item.X=centerX-item.W/2;item.Y=centerY-item.H/2;
}
Refresh();
}
/// <summary>
/// A left turn is a 270° clockwise rotation.
/// </summary>
async void TurnLeft(object s,RoutedEventArgs e){await Transform(BitmapRotation.Clockwise270Degrees,BitmapFlip.None);}
async void TurnRight(object s,RoutedEventArgs e){await Transform(BitmapRotation.Clockwise90Degrees,BitmapFlip.None);}
async void TurnHalf(object s,RoutedEventArgs e){await Transform(BitmapRotation.Clockwise180Degrees,BitmapFlip.None);}
async void FlipHorizontal(object s,RoutedEventArgs e){await Transform(BitmapRotation.None,BitmapFlip.Horizontal);}
async void FlipVertical(object s,RoutedEventArgs e){await Transform(BitmapRotation.None,BitmapFlip.Vertical);}

async void AddText(object s,RoutedEventArgs e)
{
// Text is only added when the grid's larger side is at least 64 mm.
if(Math.Max(doc.PaperWidth*doc.Cols,doc.PaperHeight*doc.Rows)<64)return;
var text=new TextBox{AcceptsReturn=true,Height=96};
var families=SKFontManager.Default.FontFamilies.OrderBy(f=>f).ToList();
var family=new ComboBox{Width=240,ItemsSource=families,SelectedIndex=families.Count>0?0:-1};
var size=new NumberBox{Value=24,Minimum=1,Maximum=512};
Color textColor=Microsoft.UI.Colors.Black;
var color=new Button{Margin=new(8,0,0,0),Content=new Border{Width=28,Height=28,Background=new SolidColorBrush(textColor)}};
var picker=new ColorPicker{ColorSpectrumShape=ColorSpectrumShape.Ring,Color=textColor};
picker.ColorChanged+=(_,args)=>{textColor=args.NewColor;((Border)color.Content).Background=new SolidColorBrush(args.NewColor);};
color.Flyout=new Flyout{Content=picker};
var stack=new StackPanel();stack.Children.Add(new TextBlock{Text="Texto"});stack.Children.Add(text);stack.Children.Add(new TextBlock{Text="Tipografía",Margin=new(0,8,0,0)});
var row=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};row.Children.Add(family);row.Children.Add(new TextBlock{Text="Tamaño",VerticalAlignment=VerticalAlignment.Center});row.Children.Add(size);row.Children.Add(color);
stack.Children.Add(row);var dialog=new ContentDialog{Title="Añadir texto",Content=stack,PrimaryButtonText="OK",SecondaryButtonText="Restablecer",CloseButtonText="Cancelar",XamlRoot=XamlRoot};
// "Restablecer" sets cancel so the dialog stays open, then restores the first font, 24 pt and
// black.
dialog.SecondaryButtonClick+=(_,args)=>{
args.Cancel=true;
family.SelectedIndex=families.Count>0?0:-1;size.Value=24;
picker.Color=Microsoft.UI.Colors.Black;
};
if(await dialog.ShowAsync()!=ContentDialogResult.Primary||text.Text.Length==0)return;
double points=double.IsNaN(size.Value)?24:size.Value,dpi=300;
using var typeface=SKTypeface.FromFamilyName(family.SelectedItem as string);
// Text is rasterised at 300 DPI, so pixel size = points × 300 / 72. For example, 24 pt becomes 100
// px.
using var font=new SKFont(typeface,(float)(points*dpi/72));
using var paint=new SKPaint{Color=new SKColor(textColor.R,textColor.G,textColor.B,textColor.A),IsAntialias=true};
// Windows line breaks are joined first, so a CRLF pair does not produce an empty extra line.
var lines=text.Text.Replace("\r\n","\n").Split('\r','\n');
float lineHeight=font.Spacing;
float width=Math.Max(1,lines.Max(line=>font.MeasureText(line)));
// The bitmap is as wide as the widest line and as tall as the font's line spacing times the number
// of lines.
int pixelWidth=(int)Math.Ceiling(width),pixelHeight=(int)Math.Ceiling(lineHeight*lines.Length);
using var bitmap=new SKBitmap(pixelWidth,pixelHeight,SKColorType.Bgra8888,SKAlphaType.Premul);
using(var canvas=new SKCanvas(bitmap))
{
canvas.Clear(SKColors.Transparent);
// Skia's ascent is negative, so −Ascent puts the first baseline just far enough down for the
// tallest glyphs.
for(int i=0;i<lines.Length;i++)canvas.DrawText(lines[i],0,-font.Metrics.Ascent+lineHeight*i,font,paint);
}
using var image=SKImage.FromBitmap(bitmap);using var data=image.Encode(SKEncodedImageFormat.Png,100);
// Physical width is pixels / 300 × 25.4 mm, so text keeps its point size on paper. A 100 px wide
// line gives about 8.47 mm.
await Insert(data.ToArray(),pixelWidth,pixelHeight,pixelWidth/dpi*25.4);
}
void ApplyTheme()
{
// Only "Claro" and "Oscuro" force a theme. Any other value, including "Sistema", follows the
// system.
var currentTheme=preferences.Theme switch
{
"Claro"=>ElementTheme.Light,
"Oscuro"=>ElementTheme.Dark,
_=>ElementTheme.Default,
};
// Setting the theme on the window's root element themes the whole window, not just this page.
if(App.MainWindow?.Content is FrameworkElement root)root.RequestedTheme=currentTheme;
else RequestedTheme=currentTheme;
}
void UpdateSendToOnUpgrade()
{
// Adjusts an existing SendTo shortcut so it points at this executable. It never creates one, and
// skips shortcuts that carry arguments.
string exe=Environment.ProcessPath??throw new InvalidOperationException("No se encuentra el ejecutable.");
string shortcut=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo),"Print Align.lnk");
if(!File.Exists(shortcut))return;
// Reads and writes the .lnk file through the WScript.Shell COM object via dynamic. This throws if
// the ProgID is not registered.
dynamic? shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")??throw new InvalidOperationException("No se encuentra el servicio de accesos directos."));
dynamic link=shell!.CreateShortcut(shortcut);
string target=link.TargetPath;
string arguments=link.Arguments;
if(arguments!="")return;
var version=typeof(MainPage).Assembly.GetName().Version??new(0,0);
bool sameTarget=string.Equals(target,exe,StringComparison.OrdinalIgnoreCase);
// Also repoints the shortcut when it still targets the path recorded in preferences and this
// assembly version is newer than the recorded one.
bool oldOwnedTarget=preferences.SendToTarget is not null&&
string.Equals(target,preferences.SendToTarget,StringComparison.OrdinalIgnoreCase)&&
Version.TryParse(preferences.SendToVersion,out var lastVersion)&&version>lastVersion;
bool previousSibling=IsPreviousSibling(target,exe);
if(!sameTarget&&!oldOwnedTarget&&!previousSibling)return;
// Saves the shortcut only when its target differs. The preferences are then updated so they name
// this executable and version.
if(!sameTarget){
link.TargetPath=exe;
link.WorkingDirectory=Path.GetDirectoryName(exe);
link.Save();
}
if(!string.Equals(preferences.SendToTarget,exe,StringComparison.OrdinalIgnoreCase)||
preferences.SendToVersion!=version.ToString()){
preferences.SendToTarget=exe;
preferences.SendToVersion=version.ToString();
SavePreferences();
}
}
static bool IsPreviousSibling(string target,string exe)
{
// Gives a build number for a folder name: "PrintAlign-WinUI" counts as 1, "PrintAlign-WinUI-vN"
// counts as N, and anything else counts as 0.
int Build(string path)
{
string name=Path.GetFileName(path);
if(name.Equals("PrintAlign-WinUI",StringComparison.OrdinalIgnoreCase))return 1;
return name.StartsWith("PrintAlign-WinUI-v",StringComparison.OrdinalIgnoreCase)
&&int.TryParse(name.Substring("PrintAlign-WinUI-v".Length),out int version)?version:0;
}
string? targetDir=Path.GetDirectoryName(target),currentDir=Path.GetDirectoryName(exe);
// True when both executables sit in sibling folders under one parent and this one's folder has a
// higher build. For example, a target in PrintAlign-WinUI-v3 and this executable in
// PrintAlign-WinUI-v5 gives 3 < 5.
return targetDir is not null&&currentDir is not null&&
string.Equals(Path.GetFileName(target),"PrintAlign.WinUI.exe",StringComparison.OrdinalIgnoreCase)&&
string.Equals(Path.GetDirectoryName(targetDir),Path.GetDirectoryName(currentDir),StringComparison.OrdinalIgnoreCase)&&
Build(targetDir)>0&&Build(currentDir)>Build(targetDir);
}
async void Settings(object s,RoutedEventArgs e)
{
var panel=new StackPanel{Spacing=12};
var theme=new ComboBox{ItemsSource=new[]{"Sistema","Claro","Oscuro"},SelectedItem=preferences.Theme};
// The chosen theme goes into preferences at once, but it is only saved and applied by the dialog's
// buttons; Cancelar puts the previous one back.
var previousTheme=preferences.Theme;
theme.SelectionChanged+=(_,args)=>{if(args.AddedItems.Count>0)preferences.Theme=(string)args.AddedItems[0];};
var sendTo=new ToggleSwitch{Header="SendTo",OnContent="Crear enlace de Print Align en SendTo",OffContent="Eliminar el SendTo",IsOn=SendToInstaller.IsInstalled};
// The SendTo switch acts immediately, separately from Save. If install or removal throws, the
// switch is flipped back, without acting on that flip, and the error is shown.
bool reverting=false;
sendTo.Toggled+=(_,__)=>{if(reverting)return;try{if(sendTo.IsOn)SendToInstaller.Install();else SendToInstaller.Uninstall();}catch(Exception x){reverting=true;sendTo.IsOn=!sendTo.IsOn;reverting=false;_=Error(x.Message);}};
panel.Children.Add(new TextBlock{Text="Preferencias personales"});panel.Children.Add(new TextBlock{Text="Tema",Margin=new(0,8,0,0)});panel.Children.Add(theme);
panel.Children.Add(sendTo);
var dialog=new ContentDialog{Title="Ajustes",Content=panel,PrimaryButtonText="Guardar",SecondaryButtonText="Restablecer",CloseButtonText="Cancelar",XamlRoot=XamlRoot};
switch(await dialog.ShowAsync(ContentDialogPlacement.Popup))
{
// "Restablecer" returns the theme to "Sistema" and saves it.
case ContentDialogResult.Secondary: preferences.Theme="Sistema";SavePreferences();ApplyTheme();break;
case ContentDialogResult.Primary:SavePreferences();ApplyTheme();break;
default:preferences.Theme=previousTheme;break;
}
}
void PrintTrace(string message){}
async void Print(object s,RoutedEventArgs e)
{PrintTrace("start");
// XAML units are 1/96 inch, so one millimetre is 96/25.4 ≈ 3.78 units.
double mm=96/25.4;
var sheets=new List<UIElement>();
// Makes one sheet per page, row and column, in that order. A 2×2 grid over three pages gives 12
// printed sheets.
foreach(var page in doc.Pages)
for(int row=0;row<doc.Rows;row++)
for(int col=0;col<doc.Cols;col++)
{
// Each sheet holds the whole grid shifted left and up by its column and row. With 210×297 mm
// sheets, row 1 column 0 shows x 0–210 mm and y 297–594 mm.
var content=new Canvas{Width=doc.PaperWidth*doc.Cols*mm,Height=doc.PaperHeight*doc.Rows*mm,RenderTransform=new TranslateTransform{X=-col*doc.PaperWidth*mm,Y=-row*doc.PaperHeight*mm}};
foreach(var item in page)
{
var bitmap=new BitmapImage();
// Each item's image is decoded again for every sheet, because an element can only be a child of
// one canvas.
using(var stream=new MemoryStream(Convert.FromBase64String(item.Data)))await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
var holder=new Border{Width=item.W*mm,Height=item.H*mm,Background=new SolidColorBrush(item.Background),Child=new Image{Source=bitmap,Stretch=Stretch.Fill}};
Canvas.SetLeft(holder,item.X*mm);Canvas.SetTop(holder,item.Y*mm);content.Children.Add(holder);
}
// The sheet canvas is clipped to one paper size on a white background, so the rest of the shifted
// grid is not drawn.
sheets.Add(new Canvas{Width=doc.PaperWidth*mm,Height=doc.PaperHeight*mm,Background=new SolidColorBrush(Microsoft.UI.Colors.White),Clip=new RectangleGeometry{Rect=new(0,0,doc.PaperWidth*mm,doc.PaperHeight*mm)},Children={content}});
}
PrintTrace("images");
var document=new PrintDocument();
document.Paginate+=(_,args)=>document.SetPreviewPageCount(sheets.Count,PreviewPageCountType.Final);
// Preview page numbers start at 1, so sheet n is sheets[n−1].
document.GetPreviewPage+=(_,args)=>document.SetPreviewPage(args.PageNumber,sheets[args.PageNumber-1]);
document.AddPages+=(_,args)=>{foreach(var sheet in sheets)document.AddPage(sheet);document.AddPagesComplete();};
// Stored in a field because PrintRequested has to hand this source to the print task later.
printSource=document.DocumentSource;
PrintTrace("source created");
var window=WindowNative.GetWindowHandle(App.MainWindow!);
var printManager=PrintManagerInterop.GetForWindow(window);
// Removing before adding keeps exactly one PrintRequested handler, however many times Print runs.
printManager.PrintTaskRequested-=PrintRequested;
printManager.PrintTaskRequested+=PrintRequested;
PrintTrace("task assigned");
try{await PrintManagerInterop.ShowPrintUIForWindowAsync(window);PrintTrace("ui shown");}catch(Exception x){PrintTrace(x.ToString());await Error(x.Message);}
}
void PrintRequested(PrintManager sender,PrintTaskRequestedEventArgs e)
{
PrintTrace("task requested");
e.Request.CreatePrintTask("Print Align",args=>
{
PrintTrace("source requested");
args.SetSource(printSource!);
PrintTrace("source set");
}).Options.Orientation=requestedPrintOrientation;
}
}
