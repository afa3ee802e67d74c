using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace BrateTix.Shared.Controls;

/// <summary>
/// Shows every page of a PDF, each rendered to an image, in a zoomable ScrollViewer; reset fits
/// the widest page to the view.
/// </summary>
public sealed partial class PdfReader : UserControl
{
    private readonly ScrollViewer _scroller = ReaderZoom.CreateScroller();
    private readonly StackPanel _pages = new() { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
    private double _widestPage;

    public PdfReader()
    {
        _scroller.Content = _pages;
        Content = _scroller;
    }

    public void Clear()
    {
        _pages.Children.Clear();
        _widestPage = 0;
    }

    /// <summary>
    /// With <paramref name="obscure"/> (demo mode) each page is rendered a few pixels wide and
    /// stretched to its size, so it can't be read.
    /// </summary>
    public async Task ShowAsync(byte[] data, bool obscure)
    {
        Clear();
        var document = await PdfDocument.LoadFromStreamAsync(new MemoryStream(data).AsRandomAccessStream());
        for (uint i = 0; i < document.PageCount; i++)
        {
            using var page = document.GetPage(i);
            var options = new PdfPageRenderOptions();
            if (obscure)
                options.DestinationWidth = ReaderZoom.ObscuredPixelWidth;

            using var rendered = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(rendered, options);
            rendered.Seek(0);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(rendered);

            _pages.Children.Add(new Image
            {
                Source = bitmap,
                Stretch = Stretch.Fill,
                Width = page.Size.Width,
                Height = page.Size.Height,
            });
            _widestPage = Math.Max(_widestPage, page.Size.Width);
        }
    }

    public void ZoomIn() => ReaderZoom.ZoomIn(_scroller);

    public void ZoomOut() => ReaderZoom.ZoomOut(_scroller);

    public void ZoomReset()
    {
        if (_widestPage > 0 && _scroller.ViewportWidth > 0)
            _scroller.ChangeView(0, 0, (float)Math.Clamp(_scroller.ViewportWidth / _widestPage, _scroller.MinZoomFactor, _scroller.MaxZoomFactor));
    }
}
