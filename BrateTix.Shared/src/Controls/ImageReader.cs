using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace BrateTix.Shared.Controls;

/// <summary>
/// Shows an image in a zoomable ScrollViewer; at zoom 1 the image fits the view.
/// </summary>
public sealed partial class ImageReader : UserControl
{
    private readonly ScrollViewer _scroller = ReaderZoom.CreateScroller();
    private readonly Image _image = new() { Stretch = Stretch.Uniform };

    public ImageReader()
    {
        _scroller.Content = _image;
        // The image is sized to the view, so zoom factor 1 is the fitted size.
        _scroller.SizeChanged += (_, e) =>
        {
            _image.Width = e.NewSize.Width;
            _image.Height = e.NewSize.Height;
        };
        Content = _scroller;
    }

    public void Clear() => _image.Source = null;

    /// <summary>
    /// With <paramref name="obscure"/> (demo mode) the image is decoded a few pixels wide and
    /// stretched, so it can't be read.
    /// </summary>
    public async Task ShowAsync(byte[] data, bool obscure)
    {
        var bitmap = new BitmapImage();
        if (obscure)
            bitmap.DecodePixelWidth = ReaderZoom.ObscuredPixelWidth;
        await bitmap.SetSourceAsync(new MemoryStream(data).AsRandomAccessStream());
        _image.Source = bitmap;
    }

    public void ZoomIn() => ReaderZoom.ZoomIn(_scroller);

    public void ZoomOut() => ReaderZoom.ZoomOut(_scroller);

    public void ZoomReset() => _scroller.ChangeView(0, 0, 1f);
}
