using BrateTix.Model;

// The language of the Shared part is process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrateTix.Tests;

/// <summary>
/// A temporary folder with a fresh database in it, removed on dispose.
/// </summary>
public sealed class TestFiles : IDisposable
{
    public TestFiles()
    {
        Folder = Directory.CreateTempSubdirectory("bratetix-").FullName;
        DatabasePath = Path.Combine(Folder, "rules.db");
        DatabaseInitializer.EnsureCreated(DatabasePath);
    }

    public string Folder { get; }
    public string DatabasePath { get; }

    public string PathOf(string name) => Path.Combine(Folder, name);

    public PatchRepository OpenRepository() => new(DatabasePath, readOnly: false);

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
