/*
 * Applies a rule's operations, in list order, to a copy of the source file, all through one shared
 * read-write stream.
 */
namespace BrateTix.Model;

public sealed class PatchExecutor
{
    public delegate void ProgressHandler(int current, int total, PatchOperation operation);

    public void Execute(PatchRule rule, string sourceFilePath, string destinationFilePath, ProgressHandler? onProgress = null)
    {
        // The source stays untouched, and any existing destination file is overwritten.
        File.Copy(sourceFilePath, destinationFilePath, overwrite: true);

        using var stream = new FileStream(destinationFilePath, FileMode.Open, FileAccess.ReadWrite);

        var operations = rule.Operations;
        for (int i = 0; i < operations.Count; i++)
        {
            // Progress is reported before each operation runs and counts from one, so with three
            // operations the first call gives 1 of 3.
            onProgress?.Invoke(i + 1, operations.Count, operations[i]);
            operations[i].Execute(stream);
        }
    }
}
