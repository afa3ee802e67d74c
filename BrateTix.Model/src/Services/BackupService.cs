using System.IO.Compression;

namespace BrateTix.Model.Services;

/// <summary>
/// Packages an SQLite database (with its WAL sidecars) into a zip archive.
/// </summary>
public static class BackupService
{
    /// <summary>
    /// Writes the database and any -shm/-wal sidecars into a zip archive
    /// alongside the database file. Returns the zip file path.
    /// </summary>
    public static string CreateAutoBackup(string databasePath)
    {
        string directory = Path.GetDirectoryName(databasePath)
            ?? throw new InvalidOperationException($"Cannot resolve directory of database file '{databasePath}'.");
        string baseName = Path.GetFileNameWithoutExtension(databasePath);
        string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

        // Name is "<base>.<yyyyMMdd-HHmmss>.zip"; a second backup in the same second gets "-1",
        // then "-2", and so on.
        string zipPath = Path.Combine(directory, $"{baseName}.{timestamp}.zip");
        int collision = 1;
        while (File.Exists(zipPath))
        {
            zipPath = Path.Combine(directory, $"{baseName}.{timestamp}-{collision}.zip");
            collision++;
        }

        WriteZip(databasePath, zipPath);
        return zipPath;
    }

    /// <summary>
    /// Writes the database and any -shm/-wal sidecars into a .zip archive at
    /// the given path.
    /// </summary>
    public static void CreateBackupTo(string databasePath, string destinationZipPath)
    {
        WriteZip(databasePath, destinationZipPath);
    }

    private static void WriteZip(string databasePath, string zipPath)
    {
        string[] candidates =
        [
            databasePath,
            databasePath + "-shm",
            databasePath + "-wal",
        ];

        // FileMode.Create overwrites an existing archive at the destination.
        using var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);

        foreach (string src in candidates)
        {
            if (!File.Exists(src)) continue;
            using FileStream input = new(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Entries keep their bare file names, so the database and its sidecars sit side by
            // side when restored.
            ZipArchiveEntry entry = zip.CreateEntry(Path.GetFileName(src), CompressionLevel.NoCompression);
            using Stream output = entry.Open();
            input.CopyTo(output);
        }
    }
}
