namespace BrateTix.Shared.Services;

/// <summary>
/// The main window's saved state. X = -1 means no saved position, and 1200 x 800 is the first size.
/// </summary>
public sealed class WindowState
{
    public int X { get; set; } = -1;
    public int Y { get; set; } = -1;
    public int Width { get; set; } = 1200;
    public int Height { get; set; } = 800;
    public bool IsMaximized { get; set; }
    public string? Theme { get; set; }
    public string? LastBackupFolder { get; set; }
    public string? Filter { get; set; }
}
