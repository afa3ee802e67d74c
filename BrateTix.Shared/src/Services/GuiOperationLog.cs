using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BrateTix.Shared.Services;

/// <summary>
/// Appends what the user does in the GUI, one JSON line per event, to a log file in the user's
/// local application data folder. Writing never fails the caller.
/// </summary>
public static class GuiOperationLog
{
    private static readonly object Gate = new();

    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrateTix", "gui-operations.log");

    public static void Write(string eventName, IReadOnlyDictionary<string, object?>? properties = null)
    {
        try
        {
            var line = JsonSerializer.Serialize(new { time = DateTime.UtcNow, @event = eventName, properties });
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch (Exception)
        {
            // The log is a diagnostic aid; a full disk or a locked file must not stop the editor.
        }
    }
}
