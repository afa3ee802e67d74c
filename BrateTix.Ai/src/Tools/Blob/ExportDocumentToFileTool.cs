/*
 * Copies the document bytes stored for one patch rule out of the repository into a file in the
 * session directory, and reports where the file went. A fresh repository comes from the factory on
 * each call. The MIME type stored with the blob picks the file extension. The result JSON carries
 * the path, byte count and MIME type, so a later tool can open the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Blob;

/// <summary>
/// Exports a document (image/PDF) stored in the database to a file in the session working directory.
/// </summary>
public sealed class ExportDocumentToFileTool : AgentToolBase
{
    /// <summary>
    /// Lookup ignores case, so "IMAGE/PNG" also maps to png; a type not listed here falls back to
    /// the "bin" extension below.
    /// </summary>
    private static readonly Dictionary<string, string> MimeToExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/jpeg"] = "jpg",
        ["image/jpg"] = "jpg",
        ["image/png"] = "png",
        ["image/gif"] = "gif",
        ["image/bmp"] = "bmp",
        ["image/webp"] = "webp",
        ["application/pdf"] = "pdf",
    };

    private readonly Func<IPatchRepository> _repositoryFactory;
    private readonly string _sessionDir;

    /// <summary>Initialises the tool.</summary>
    /// <param name="repositoryFactory">Factory that returns a new read/write repository instance.</param>
    /// <param name="sessionDirectory">Path to the session working directory where the file will be written.</param>
    public ExportDocumentToFileTool(
        Func<IPatchRepository> repositoryFactory,
        string sessionDirectory)
    {
        _repositoryFactory = repositoryFactory
                             ?? throw new ArgumentNullException(nameof(repositoryFactory));
        // Only emptiness is checked here; the directory itself is created when a document is
        // exported.
        if (string.IsNullOrWhiteSpace(sessionDirectory))
        {
            throw new ArgumentException(
                "sessionDirectory must not be empty.",
                nameof(sessionDirectory));
        }

        _sessionDir = sessionDirectory;
    }

    /// <inheritdoc />
    public override string Name => "export_document_to_file";

    /// <inheritdoc />
    public override string Description =>
        "Reads the document (image/PDF) stored in the database for a given patch rule " +
        "and writes it to the session working directory. Returns the file path, size in bytes, " +
        "and MIME type. The file can then be processed by python_execute. " +
        "Returns an error when the rule has no document.";

    /// <inheritdoc />
    public override IReadOnlyList<ToolParameter> Parameters { get; } =
    [
        new ToolParameter(
            name: "ruleId",
            type: ToolParameterType.Integer,
            description: "The numeric id of the patch rule whose document should be exported.",
            required: true),
    ];

    /// <inheritdoc />
    protected override Task<ToolResult> ExecuteCoreAsync(
        JsonElement arguments,
        CancellationToken cancellationToken)
    {
        var ruleId = GetInt64(arguments, "ruleId", required: true);

        var repo = _repositoryFactory();

        (byte[] blob, string mimeType)? doc;
        try
        {
            // A rule id the repository does not know surfaces as KeyNotFoundException and is
            // returned as an error result with its message; a known rule without a document comes
            // back as null instead.
            doc = repo.GetDocumentBlob(ruleId);
        }
        catch (KeyNotFoundException ex)
        {
            return Task.FromResult(JsonError(ex.Message));
        }

        if (doc is null)
        {
            return Task.FromResult(JsonError($"Rule id={ruleId} has no document stored."));
        }

        var ext = MimeToExtension.TryGetValue(doc.Value.mimeType, out var x) ? x : "bin";
        // Example: rule 42 with "image/png" becomes doc_42.png; exporting the same rule again
        // overwrites that file, since File.WriteAllBytes replaces an existing one.
        var fileName = $"doc_{ruleId}.{ext}";
        var filePath = Path.Combine(_sessionDir, fileName);

        // Creating a directory that already exists does nothing, so this only has an effect on the
        // first export into a new session directory.
        Directory.CreateDirectory(_sessionDir);
        File.WriteAllBytes(filePath, doc.Value.blob);

        return Task.FromResult(JsonOk(new
        {
            filePath,
            sizeBytes = doc.Value.blob.Length,
            mimeType = doc.Value.mimeType,
        }));
    }
}
