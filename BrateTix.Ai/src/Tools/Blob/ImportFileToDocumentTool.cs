/*
 * Loads a file from the session directory and stores its bytes as the document of one patch rule,
 * with a MIME type chosen from the file extension. The base class opens the repository and passes
 * the dryRun flag, which defaults to true. A dry run reads the file and reports its size and type
 * without writing. A real run first makes a database backup when a database file is present, then
 * writes, and it is the case the base class marks as needing confirmation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BrateTix.Ai.Security;
using BrateTix.Ai.Tools.Database.Write;
using BrateTix.Model;
using BrateTix.Model.Services;

namespace BrateTix.Ai.Tools.Blob;

/// <summary>
/// Imports a file from the session working directory into the database as the document for a patch rule.
/// MIME type is detected from the file extension. Always supports dryRun (default true).
/// </summary>
public sealed class ImportFileToDocumentTool : WriteToolBase
{
    /// <summary>
    /// Keys include the leading dot, matching what Path.GetExtension returns; an extension not
    /// listed here yields application/octet-stream.
    /// </summary>
    private static readonly Dictionary<string, string> ExtensionToMime = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".gif"] = "image/gif",
        [".bmp"] = "image/bmp",
        [".webp"] = "image/webp",
        [".pdf"] = "application/pdf",
    };

    /// <summary>
    /// Called on each applied import; a null or empty result, or a path with no file behind it,
    /// skips the backup step.
    /// </summary>
    private readonly Func<string?> _databasePathProvider;
    private readonly string _sessionDir;

    /// <summary>Initialises the tool.</summary>
    /// <param name="repositoryFactory">Factory that returns a new read/write repository instance.</param>
    /// <param name="databasePathProvider">
    /// Provides the database path for backup creation; may return null in test contexts.
    /// </param>
    /// <param name="sessionDirectory">Path to the session working directory file must reside in.</param>
    public ImportFileToDocumentTool(
        Func<IPatchRepository> repositoryFactory,
        Func<string?> databasePathProvider,
        string sessionDirectory)
        : base(repositoryFactory)
    {
        _databasePathProvider = databasePathProvider
                                ?? throw new ArgumentNullException(nameof(databasePathProvider));
        if (string.IsNullOrWhiteSpace(sessionDirectory))
        {
            throw new ArgumentException(
                "sessionDirectory must not be empty.",
                nameof(sessionDirectory));
        }

        _sessionDir = sessionDirectory;
    }

    /// <inheritdoc />
    public override string Name => "import_file_to_document";

    /// <inheritdoc />
    public override string Description =>
        "Reads a file from the session working directory and saves it as the document (image/PDF) for the specified " +
        "patch rule. MIME type is detected from the file extension. " +
        "Use dryRun:true first to preview (file size, detected MIME type, affected ruleId). " +
        "dryRun:false requires user confirmation, creates a database backup, then writes the document.";

    /// <inheritdoc />
    public override IReadOnlyList<ToolParameter> Parameters { get; } = WithDryRun(
        new ToolParameter(
            name: "ruleId",
            type: ToolParameterType.Integer,
            description: "The numeric id of the patch rule to update.",
            required: true),
        new ToolParameter(
            name: "filePath",
            type: ToolParameterType.String,
            description:
            "Path to the file inside the session working directory (absolute or relative to the session dir).",
            required: true));

    /// <inheritdoc />
    protected override ToolResult Execute(
        IPatchRepository repo, JsonElement arguments, bool dryRun)
    {
        var ruleId = GetInt64(arguments, "ruleId", required: true);
        var filePath = GetString(arguments, "filePath", required: true);

        // A relative path such as "scan.pdf" is taken as relative to the session directory, not to
        // the process working directory.
        if (!Path.IsPathRooted(filePath))
        {
            filePath = Path.Combine(_sessionDir, filePath);
        }

        // Canonicalising before the prefix check resolves segments like "..", so "../other/x.pdf"
        // ends up outside the session directory and is rejected below.
        filePath = Path.GetFullPath(filePath);

        var sessionFull = Path.GetFullPath(_sessionDir);
        // The trailing separator stops a sibling such as "/work/session2/a.pdf" from matching
        // "/work/session"; it also means the session directory itself never passes. Case is
        // ignored only on Windows and macOS, following PathSandbox.PathComparison.
        var sessionPrefix = sessionFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                            + Path.DirectorySeparatorChar;
        if (!filePath.StartsWith(sessionPrefix, PathSandbox.PathComparison))
        {
            return JsonError(
                $"File path must be inside the session working directory '{sessionFull}'.");
        }

        if (!File.Exists(filePath))
        {
            return JsonError($"File not found: '{filePath}'.");
        }

        var ext = Path.GetExtension(filePath);
        var detectedMime = ExtensionToMime.TryGetValue(ext, out var m)
            ? m
            : "application/octet-stream";

        // The whole file is read even in a dry run, so the preview can report its real size.
        var bytes = File.ReadAllBytes(filePath);

        if (dryRun)
        {
            return JsonDryRun(new
            {
                ruleId,
                filePath,
                sizeBytes = bytes.Length,
                mimeType = detectedMime,
                applied = false,
            });
        }

        var dbPath = _databasePathProvider();
        string? backupPath = null;
        if (!string.IsNullOrEmpty(dbPath) && File.Exists(dbPath))
        {
            // The repository is checkpointed before the backup service copies the database file,
            // and the backup runs before UpdateDocument so it holds the state from before this
            // write.
            repo.Checkpoint();
            backupPath = BackupService.CreateAutoBackup(dbPath);
        }

        // backupPath in the result stays null when no backup was made.
        repo.UpdateDocument(ruleId, bytes, detectedMime);

        return JsonOk(new
        {
            ruleId,
            filePath,
            sizeBytes = bytes.Length,
            mimeType = detectedMime,
            applied = true,
            backupPath,
        });
    }
}
