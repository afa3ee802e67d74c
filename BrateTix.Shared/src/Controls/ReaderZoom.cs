using Microsoft.UI.Xaml.Controls;

namespace BrateTix.Shared.Controls;

/// <summary>The zoom steps that <see cref="ImageReader"/> and <see cref="PdfReader"/> share.</summary>
internal static class ReaderZoom
{
    /// <summary>Width in pixels a document is drawn at in demo mode: too few to read it.</summary>
    public const int ObscuredPixelWidth = 24;

    private const float Step = 1.25f;

    public static ScrollViewer CreateScroller() => new()
    {
        ZoomMode = ZoomMode.Enabled,
        MinZoomFactor = 0.1f,
        MaxZoomFactor = 10f,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    public static void ZoomIn(ScrollViewer scroller) => scroller.ChangeView(null, null, scroller.ZoomFactor * Step);

    public static void ZoomOut(ScrollViewer scroller) => scroller.ChangeView(null, null, scroller.ZoomFactor / Step);
}
