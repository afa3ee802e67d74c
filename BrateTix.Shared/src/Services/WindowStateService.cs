/*
 * Loads and saves WindowState as JSON in a fixed file under local application data. A missing,
 * unreadable or malformed file loads as defaults, but Save lets its errors reach the caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BrateTix.Shared.Services;

/// <summary>
/// Keeps the window state as JSON in the user's local application data folder.
/// </summary>
public sealed class WindowStateService : IWindowStateService
{
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrateTix", "window-state.json");

    public WindowState Load()
    {
        try
        {
            // A file containing JSON null deserializes to null and is replaced by the defaults.
            return JsonSerializer.Deserialize<WindowState>(File.ReadAllText(StatePath)) ?? new WindowState();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new WindowState();
        }
    }

    public void Save(WindowState state)
    {
        // The folder may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
    }
}
