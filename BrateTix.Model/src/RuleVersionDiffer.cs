namespace BrateTix.Model;

/// <summary>
/// Computes structured change-list for two PatchRule snapshots. The differ does
/// NOT format the strings — instead returns a list of <see cref="RuleChangeEntry"/>
/// items (locale key + arguments). Presentation layers pick their language.
///
/// Arguments by key:
///   RuleVersion_OperationAdded     -> [position, type]
///   RuleVersion_OperationRemoved   -> [position, type]
///   RuleVersion_OperationModified  -> [position, previous type, current type]
///   RuleVersion_OperationMoved     -> [previous position, current position]
///   RuleVersion_DocumentReplaced   -> [mime, size in bytes]
///   RuleVersion_DocumentRemoved    -> []
///   RuleVersion_DocumentAttached   -> [mime, size in bytes]
///
/// Categories: meta (brand/feature/variant rename), document (attach/replace/remove),
/// operations (added/removed/modified/moved). The differ is conservative — when an
/// operation appears to be both removed and added in the same slot (same index +
/// different content), it's reported as a single Modified entry instead.
/// </summary>
public static class RuleVersionDiffer
{
    public static IReadOnlyList<RuleChangeEntry> Diff(
        RuleSnapshot? previous,
        RuleSnapshot current)
    {
        var changes = new List<RuleChangeEntry>();

        // Without an earlier snapshot only InitialSnapshot is returned, and none of the
        // comparisons below run.
        if (previous is null)
        {
            changes.Add(new RuleChangeEntry("RuleVersion_InitialSnapshot"));
            return changes;
        }

        // ── Metadata ──────────────────────────────────────────────────
        if (!string.Equals(previous.Brand, current.Brand, StringComparison.Ordinal))
            changes.Add(new RuleChangeEntry("RuleVersion_RenamedBrand", new object[] { previous.Brand, current.Brand }));
        if (!string.Equals(previous.Feature, current.Feature, StringComparison.Ordinal))
            changes.Add(new RuleChangeEntry("RuleVersion_RenamedFeature", new object[] { previous.Feature, current.Feature }));
        if (!string.Equals(previous.Variant, current.Variant, StringComparison.Ordinal))
            changes.Add(new RuleChangeEntry("RuleVersion_RenamedVariant", new object[] { previous.Variant, current.Variant }));

        // ── Document ──────────────────────────────────────────────────
        var prevDoc = previous.DocumentSha256;
        var currDoc = current.DocumentSha256;
        if (prevDoc is null && currDoc is not null)
            changes.Add(new RuleChangeEntry("RuleVersion_DocumentAttached",
                new object[] { current.DocumentMime ?? string.Empty, current.DocumentSizeBytes ?? 0L }));
        else if (prevDoc is not null && currDoc is null)
            changes.Add(new RuleChangeEntry("RuleVersion_DocumentRemoved"));
        else if (prevDoc is not null && currDoc is not null && !string.Equals(prevDoc, currDoc, StringComparison.OrdinalIgnoreCase))
            changes.Add(new RuleChangeEntry("RuleVersion_DocumentReplaced",
                new object[] { current.DocumentMime ?? string.Empty, current.DocumentSizeBytes ?? 0L }));

        // ── Operations ────────────────────────────────────────────────
        DiffOperations(previous.OperationJson, current.OperationJson, changes);

        // Whenever nothing differs the result holds a NoChanges entry, so callers never receive an
        // empty list.
        if (changes.Count == 0)
            changes.Add(new RuleChangeEntry("RuleVersion_NoChanges"));

        return changes;
    }

    private static void DiffOperations(
        IReadOnlyList<string> previous,
        IReadOnlyList<string> current,
        List<RuleChangeEntry> changes)
    {
        var prevList = previous.ToList();
        var currList = current.ToList();

        var moves = new List<(int from, int to)>();
        var matchedPrev = new bool[prevList.Count];
        var matchedCurr = new bool[currList.Count];

        // Determine moves: each item in curr is matched with the first identical,
        // not yet matched item in prev; a match at a different index is a move.
        for (int j = 0; j < currList.Count; j++)
        {
            // Each earlier match is consumed, so duplicate operations pair up in order: prev [A,A]
            // with curr [A] matches index 0 and reports index 1 as removed.
            for (int i = 0; i < prevList.Count; i++)
            {
                if (matchedPrev[i]) continue;
                if (string.Equals(prevList[i], currList[j], StringComparison.Ordinal))
                {
                    matchedPrev[i] = true;
                    matchedCurr[j] = true;
                    // A pure insertion counts as a move for every item after it: prev [A,B] to
                    // curr [X,A,B] reports X added plus moves 1→2 and 2→3.
                    if (i != j) moves.Add((i, j));
                    break;
                }
            }
        }

        // Items still unmatched in either list = removed/added (or modified inline).
        for (int i = 0; i < prevList.Count; i++)
        {
            if (matchedPrev[i]) continue;
            // Conservative Modified detection: item at index i in prev is unmatched and
            // the item at the same index i in curr is unmatched too.
            if (i < currList.Count && !matchedCurr[i])
            {
                // Positions are reported one-based: index 0 shows as #1.
                changes.Add(new RuleChangeEntry("RuleVersion_OperationModified",
                    new object[] { i + 1, ExtractType(prevList[i]), ExtractType(currList[i]) }));
                // Marking the current slot here keeps the add loop below from also reporting it as
                // Added.
                matchedPrev[i] = true;
                matchedCurr[i] = true;
            }
            else
            {
                changes.Add(new RuleChangeEntry("RuleVersion_OperationRemoved",
                    new object[] { i + 1, ExtractType(prevList[i]) }));
            }
        }
        // Runs after the removal loop so that slots it claimed as Modified are skipped.
        for (int j = 0; j < currList.Count; j++)
        {
            if (matchedCurr[j]) continue;
            changes.Add(new RuleChangeEntry("RuleVersion_OperationAdded",
                new object[] { j + 1, ExtractType(currList[j]) }));
        }

        // Moves are appended last, so their entries always follow the adds, removals and edits.
        foreach (var (from, to) in moves)
        {
            changes.Add(new RuleChangeEntry("RuleVersion_OperationMoved", new object[] { from + 1, to + 1 }));
        }
    }

    private static string ExtractType(string operationJson)
    {
        // Cheap parse for {"type":"write",...} — avoids full deserialization
        // when only the type tag matters for the diff message.
        var idx = operationJson.IndexOf("\"type\":\"", StringComparison.Ordinal);
        if (idx < 0) return "?";
        var start = idx + "\"type\":\"".Length;
        var end = operationJson.IndexOf('"', start);
        // For {"type":"write"} the slice is taken from the character after the opening
        // quote up to the next quote, giving write.
        return end < 0 ? "?" : operationJson[start..end];
    }

    /// <summary>
    /// Convenience: format a list of entries with the legacy English strings, for
    /// log lines, audit logs, debug output — anywhere that doesn't have a UI locale.
    /// Each message is on its own line (joined with "\n").
    /// </summary>
    public static string FormatComment(
        IEnumerable<RuleChangeEntry> entries,
        Func<string, object[], string>? formatter = null)
    {
        formatter ??= DefaultFormatter;
        var lines = new List<string>();
        foreach (var entry in entries)
        {
            var line = formatter(entry.Key, entry.Args);
            // Lines the formatter returns as null, empty or whitespace are dropped, so a formatter
            // can hide a key by returning "".
            if (!string.IsNullOrWhiteSpace(line)) lines.Add(line);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Unknown keys fall back to the key itself, and each case indexes args directly, so an entry
    /// with too few arguments throws.
    /// </summary>
    private static string DefaultFormatter(string key, object[] args) => key switch
    {
        "RuleVersion_InitialSnapshot"   => "Initial version.",
        "RuleVersion_NoChanges"         => "No changes.",
        "RuleVersion_RenamedBrand"      => $"Renamed brand: \"{args[0]}\" → \"{args[1]}\".",
        "RuleVersion_RenamedFeature"    => $"Renamed feature: \"{args[0]}\" → \"{args[1]}\".",
        "RuleVersion_RenamedVariant"    => $"Renamed variant: \"{args[0]}\" → \"{args[1]}\".",
        "RuleVersion_DocumentAttached"  => $"Document attached ({args[0]}, {args[1]} B).",
        "RuleVersion_DocumentReplaced"  => $"Document replaced ({args[0]}, {args[1]} B).",
        "RuleVersion_DocumentRemoved"   => "Document removed.",
        "RuleVersion_OperationAdded"    => $"Added operation #{args[0]}: {args[1]}.",
        "RuleVersion_OperationRemoved"  => $"Removed operation #{args[0]}: {args[1]}.",
        "RuleVersion_OperationModified" => $"Modified operation #{args[0]} ({args[1]} → {args[2]}).",
        "RuleVersion_OperationMoved"    => $"Moved operation #{args[0]} → #{args[1]}.",
        "RuleVersion_RestoredFromVersion" => $"Restored from v{args[0]}.",
        _ => key
    };
}
