/*
 * Adds styled text to the sheet by building a text element from dialog choices, rendering it to a
 * BGRA bitmap while it is briefly attached to Sheet, encoding the pixels as PNG and passing the
 * bytes to Insert with the bitmap's pixel size. FillBackground flattens the selected item's
 * transparency onto a solid grey level, re-encodes the pixels and stores them in the item's Data.
 * LoadImage turns base64 image data into a BitmapImage and caches it by the exact string, so the
 * same data reuses one instance. Both handlers report failures through Error.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Canvas = Microsoft.UI.Xaml.Controls.Canvas;
namespace PrintAlign_WinUI;

public sealed partial class MainPage:Page {
	async void AddStyledText(object _,RoutedEventArgs __) {
		var text=new TextBox { Header="Texto",PlaceholderText="Escribe aquí" };
		var bold=new CheckBox { Content="Negrita" };
		var italic=new CheckBox { Content="Cursiva" };
		var underline=new CheckBox { Content="Subrayado" };
		var strike=new CheckBox { Content="Tachado" };
		var font=new ComboBox { Header="Fuente",HorizontalAlignment=HorizontalAlignment.Stretch };
		foreach(var value in new[] { "Segoe UI","Arial","Calibri","Georgia","Times New Roman","Verdana","Consolas" })font.Items.Add(value);
		font.SelectedIndex=0;
		var color=new ColorPicker { Color=Colors.Black,IsAlphaEnabled=false,IsMoreButtonVisible=false,IsColorSliderVisible=true,IsColorChannelTextInputVisible=false,IsHexInputVisible=true };
		var panel=new StackPanel { Spacing=10,Width=400 };
		panel.Children.Add(text);panel.Children.Add(font);
		var styles=new Grid { RowSpacing=4,ColumnSpacing=10 };
		styles.ColumnDefinitions.Add(new ColumnDefinition());
		styles.ColumnDefinitions.Add(new ColumnDefinition());
		styles.RowDefinitions.Add(new RowDefinition());
		styles.RowDefinitions.Add(new RowDefinition());
		var checks=new[] { bold,italic,underline,strike };
		// Lays the four checkboxes out two per row: index 2 goes to column 0, row 1.
		for(int i=0;i<checks.Length;i++) {
			Grid.SetColumn(checks[i],i%2);
			Grid.SetRow(checks[i],i/2);
			styles.Children.Add(checks [i]);
		}
		panel.Children.Add(styles);
		panel.Children.Add(new TextBlock { Text="Color" });
		panel.Children.Add(color);
		var dialog=new ContentDialog { Title="Añadir texto",Content=new ScrollViewer {
Content=panel,MaxHeight=520,VerticalScrollBarVisibility=ScrollBarVisibility.Auto },PrimaryButtonText="Añadir",
CloseButtonText="Cancelar",XamlRoot=XamlRoot };
		// Nothing is added if the dialog is cancelled or the text is empty or whitespace.
		if(await dialog.ShowAsync()!=ContentDialogResult.Primary||string.IsNullOrWhiteSpace(text.Text))return;
		try {
			// Strikethrough and underline are flags, so both can be set at once.
			var decoration=Windows.UI.Text.TextDecorations.None;
			if(strike.IsChecked==true)decoration|=Windows.UI.Text.TextDecorations.Strikethrough;
			if(underline.IsChecked==true)decoration|=Windows.UI.Text.TextDecorations.Underline;
			var block=new TextBlock { Text=text.Text,FontFamily=new FontFamily((string)font.SelectedItem),FontSize=72,
Foreground=new SolidColorBrush(color.Color),FontWeight=bold.IsChecked==true ? FontWeights.Bold
: FontWeights.Normal,FontStyle=italic.IsChecked==true ? Windows.UI.Text.FontStyle.Italic
: Windows.UI.Text.FontStyle.Normal,TextDecorations=decoration };
			// RenderTargetBitmap.RenderAsync can only render an element that is in the visual
			// tree, so the block is attached to Sheet until its pixels are captured.
			Sheet.Children.Add(block);
			Canvas.SetLeft(block,0);Canvas.SetTop(block,0);block.Measure(new(double.PositiveInfinity,double.PositiveInfinity));
			// Arrange adds 8 to the rounded-up measured size on each axis, so the bitmap is
			// slightly larger than the text's natural box.
			block.Arrange(new(0,0,Math.Ceiling(block.DesiredSize.Width)+8,Math.Ceiling(block.DesiredSize.Height)+8));
			var bitmap=new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
			await bitmap.RenderAsync(block);
			var pixels=await bitmap.GetPixelsAsync();
			Sheet.Children.Remove(block);
			using var stream=new InMemoryRandomAccessStream();
			var encoder=await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId,stream);
			var pixelReader=DataReader.FromBuffer(pixels);var pixelBytes=new byte[(int)pixels.Length];pixelReader.ReadBytes(pixelBytes);
			// RenderTargetBitmap pixels are BGRA8 with premultiplied alpha, so the encoder is told
			// that same layout.
			encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,(uint)bitmap.PixelWidth,(uint)bitmap.PixelHeight,96,96,pixelBytes);
			await encoder.FlushAsync();
			// The PNG is read back from the start of the in-memory stream into a plain byte array.
			stream.Seek(0);var reader=new DataReader(stream.GetInputStreamAt(0));
			await reader.LoadAsync((uint)stream.Size);var bytes=new byte[stream.Size];reader.ReadBytes(bytes);
			await Insert(bytes,bitmap.PixelWidth,bitmap.PixelHeight);
		} catch(Exception error) { await Error(error.Message);Refresh(); }
	}
	async void FillBackground(object _,RoutedEventArgs __) {
		// Does nothing when no item is selected or the selected item is locked. The item is taken
		// once, so a selection change during the awaits below does not redirect the result.
		var item=selected;
		if(item==null||item.Locked)return;
		var combo=new ComboBox { Header="Rellenar zonas transparentes",HorizontalAlignment=HorizontalAlignment.Stretch };
		foreach(var value in new[] { "Blanco","Negro","Gris" })combo.Items.Add(value);
		combo.SelectedIndex=0;var dialog=new ContentDialog { Title="Color de fondo",Content=combo,PrimaryButtonText="Aplicar",CloseButtonText="Cancelar",XamlRoot=XamlRoot };
		if(await dialog.ShowAsync()!=ContentDialogResult.Primary)return;
		try {
			var (pixels,width,height)=await Decode(item);
			// Index 0 fills with 255, index 1 with 0, and any other index with 211 on each colour
			// channel.
			int background=combo.SelectedIndex==0 ? 255 : combo.SelectedIndex==1 ? 0 : 211;
			// Blends each channel over the background with rounding, then makes the pixel opaque;
			// with channel 100, alpha 128 and background 255: (12800+32385+127)/255 = 177.
			for(int i=0;i<pixels.Length;i+=4) {int a=pixels [i+3];for(int c=0;c<3;c++)pixels[i+c]=(byte)((pixels[i+c]*a+background*(255-a)+127)/255);pixels[i+3]=255;}
			var data=await Encode(pixels,width,height);
			// Remember is called while the item still holds its previous data.
			Remember();item.Data=data;Refresh();
		} catch(Exception error) { await Error(error.Message); }
	}

	async Task<Microsoft.UI.Xaml.Media.Imaging.BitmapImage> LoadImage(string data) {
		// Keyed by the full base64 string, so identical data returns the same BitmapImage.
		if(bitmapCache.TryGetValue(data, out var cached)) {
			return cached;
		}

		using var stream=new InMemoryRandomAccessStream();
		// Invalid base64 makes Convert.FromBase64String throw; the seek back to 0 lets
		// SetSourceAsync read from the start.
		await WriteBytes(stream,Convert.FromBase64String(data));stream.Seek(0);
		var image=new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();await image.SetSourceAsync(stream);
		// Only images that loaded without throwing are cached.
		bitmapCache[data]=image;
		return image;
	}
}
