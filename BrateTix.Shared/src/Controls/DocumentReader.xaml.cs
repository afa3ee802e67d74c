/*
 * A user control that shows one document at a time and accepts a dropped file. SetDocument routes
 * by MIME type: "image/" types go to ImageReaderControl, "application/pdf" goes to
 * PdfReaderControl, and anything else, null or a render error shows Placeholder. Which child is
 * visible is the only state the handlers share; the zoom buttons on the overlay toolbar use it to
 * pick which control to drive. A drop reads the first file with a listed extension, guesses its
 * MIME type from that extension and hands bytes and type to FileDropped subscribers, which may
 * pass them back through SetDocument.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace BrateTix.Shared.Controls;

public sealed partial class DocumentReader : UserControl
{
    /// <summary>
    /// Matched against the lowercased extension of each dropped file name, so "scan.JPG" passes.
    /// GuessMime maps every entry here to a specific type, so a drop never yields
    /// "application/octet-stream".
    /// </summary>
    private static readonly string[] SupportedExtensions = { ".png", ".jpg", ".jpeg", ".pdf" };

    public DocumentReader()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read on each SetDocument call and passed to ShowAsync, so changing it has no effect until
    /// the next call.
    /// </summary>
    public bool Obscure { get; set; }

    /// <summary>
    /// async void, so callers cannot await it; errors from ShowAsync are caught and logged here.
    /// Both viewers are cleared and every part hidden first, so nothing from the previous document
    /// stays on screen.
    /// </summary>
    public async void SetDocument(BrateTix.Model.PatchDocument? doc)
    {
        ImageReaderControl.Clear();
        PdfReaderControl.Clear();
        ImageReaderControl.Visibility = Visibility.Collapsed;
        PdfReaderControl.Visibility = Visibility.Collapsed;
        Placeholder.Visibility = Visibility.Collapsed;
        OverlayToolbar.Visibility = Visibility.Collapsed;

        if (doc is null)
        {
            Placeholder.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            // A prefix test, so any image subtype such as "image/gif" is routed here, not only the
            // types a drop produces.
            if (doc.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                ImageReaderControl.Visibility = Visibility.Visible;
                OverlayToolbar.Visibility = Visibility.Visible;
                await ImageReaderControl.ShowAsync(doc.Data, Obscure);
                // Queued at Low priority, so the reset runs after the dispatcher's higher-priority
                // pending work instead of inline once ShowAsync returns.
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => ImageReaderControl.ZoomReset());
            }
            else if (doc.MimeType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase))
            {
                PdfReaderControl.Visibility = Visibility.Visible;
                OverlayToolbar.Visibility = Visibility.Visible;
                await PdfReaderControl.ShowAsync(doc.Data, Obscure);
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => PdfReaderControl.ZoomReset());
            }
            else
            {
                // Unknown types get the placeholder with the toolbar left hidden.
                Placeholder.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            // Restores the same state as an unsupported type, then logs the MIME type, the Obscure
            // flag and the exception type and message, but not the document bytes.
            ImageReaderControl.Clear();
            PdfReaderControl.Clear();
            ImageReaderControl.Visibility = Visibility.Collapsed;
            PdfReaderControl.Visibility = Visibility.Collapsed;
            OverlayToolbar.Visibility = Visibility.Collapsed;
            Placeholder.Visibility = Visibility.Visible;
            Services.GuiOperationLog.Write("document_render_failed", new Dictionary<string, object?>
            {
                ["mimeType"] = doc.MimeType,
                ["obscure"] = Obscure,
                ["error"] = ex.GetType().Name + ": " + ex.Message
            });
        }
    }

    public event EventHandler? OpenInNewTabClicked;

    public bool ShowOpenInNewTab
    {
        // Derived from the container's visibility, with no backing field.
        get => OpenInNewTabContainer.Visibility == Visibility.Visible;
        set => OpenInNewTabContainer.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnOpenInNewTab(object sender, RoutedEventArgs e)
    {
        Services.GuiOperationLog.Write("document_open_in_new_tab_clicked");
        OpenInNewTabClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnZoomIn(object sender, RoutedEventArgs e)
    {
        Services.GuiOperationLog.Write("document_zoom_in_clicked");
        // SetDocument makes at most one viewer visible, so only that one zooms; with neither
        // visible the click is only logged.
        if (ImageReaderControl.Visibility == Visibility.Visible)
            ImageReaderControl.ZoomIn();
        else if (PdfReaderControl.Visibility == Visibility.Visible)
            PdfReaderControl.ZoomIn();
    }

    private void OnZoomOut(object sender, RoutedEventArgs e)
    {
        Services.GuiOperationLog.Write("document_zoom_out_clicked");
        if (ImageReaderControl.Visibility == Visibility.Visible)
            ImageReaderControl.ZoomOut();
        else if (PdfReaderControl.Visibility == Visibility.Visible)
            PdfReaderControl.ZoomOut();
    }

    private void OnZoomReset(object sender, RoutedEventArgs e)
    {
        Services.GuiOperationLog.Write("document_zoom_reset_clicked");
        if (ImageReaderControl.Visibility == Visibility.Visible)
            ImageReaderControl.ZoomReset();
        else if (PdfReaderControl.Visibility == Visibility.Visible)
            PdfReaderControl.ZoomReset();
    }

    public event EventHandler<DocumentDroppedEventArgs>? FileDropped;

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Only drags carrying storage items are offered Copy; Handled keeps the event from
        // bubbling further.
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
            e.AcceptedOperation = DataPackageOperation.Copy;
        else
            e.AcceptedOperation = DataPackageOperation.None;
        e.Handled = true;
    }

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            // The overlay appears only for storage items; OnDragLeave and OnDrop hide it again.
            DropOverlay.Visibility = Visibility.Visible;
            e.AcceptedOperation = DataPackageOperation.Copy;
        }
        e.Handled = true;
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            return;
        var items = await e.DataView.GetStorageItemsAsync();
        // Folders and unlisted files are skipped: dropping "notes.txt" and "scan.JPG" picks
        // "scan.JPG", which GuessMime turns into "image/jpeg".
        var file = items.OfType<StorageFile>()
            .FirstOrDefault(f => SupportedExtensions.Contains(Path.GetExtension(f.Name).ToLowerInvariant()));
        // Nothing supported in the drop means a silent return with no event.
        if (file is null) return;
        byte[] data;
        try
        {
            data = await ReadAllBytesAsync(file);
        }
        catch (Exception ex)
        {
            // A file that can't be read (locked, removed) is logged and the drop ignored.
            Services.GuiOperationLog.Write("document_drop_failed", new Dictionary<string, object?>
            {
                ["file"] = file.Name,
                ["error"] = ex.GetType().Name + ": " + ex.Message
            });
            return;
        }
        // The type comes from the file name only, not the file's content.
        var mime = GuessMime(file.Name);
        FileDropped?.Invoke(this, new DocumentDroppedEventArgs(data, mime));
    }

    private static async Task<byte[]> ReadAllBytesAsync(StorageFile file)
    {
        // Copies the whole file into memory; both streams are disposed when the method returns.
        using var stream = await file.OpenStreamForReadAsync();
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        return ms.ToArray();
    }

    private static string GuessMime(string name)
    {
        return Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };
    }
}

/// <summary>
/// Carries the bytes and guessed MIME type of a dropped file to FileDropped subscribers, holding
/// the array as passed in.
/// </summary>
public sealed class DocumentDroppedEventArgs : EventArgs
{
    public DocumentDroppedEventArgs(byte[] data, string mimeType)
    {
        Data = data;
        MimeType = mimeType;
    }

    public byte[] Data { get; }
    public string MimeType { get; }
}
