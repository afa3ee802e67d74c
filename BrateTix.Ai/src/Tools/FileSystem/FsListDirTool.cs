/*
 * Lists the top-level subdirectories and files of one sandbox-checked directory and returns them
 * as a JSON envelope. ExecuteCoreAsync reads the arguments through the base-class helpers and
 * clamps the limit. It then asks the PathSandbox to validate and resolve the path, and fills one
 * list with directories first and files second, each group sorted by name ignoring case. All the
 * work is synchronous, so the result is wrapped with Task.FromResult. Exceptions other than access
 * denial surface through the base class as error results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrateTix.Ai.Security;

namespace BrateTix.Ai.Tools.FileSystem;

/// <summary>
/// <c>fs_list_dir</c> — list entries in a directory within the sandbox.
/// </summary>
/// <remarks>
/// Arguments: <c>{ "path": "&lt;sandboxed dir&gt;", "pattern": "*.bin"?, "limit": 200? }</c>.
/// Result JSON: <c>{ "rootPath": "...", "count": int, "truncated": bool, "entries": [ { "name": "...", "kind": "directory" | "file", "size": long?, "modified": ISO 8601 }, ... ] }</c>.
/// </remarks>
public sealed class FsListDirTool : AgentToolBase
{
    private readonly PathSandbox _sandbox;
    private const int DefaultLimit = 200;
    private const int MaxLimit = 2000;

    public FsListDirTool(PathSandbox sandbox)
    {
        _sandbox = sandbox ?? throw new ArgumentNullException(nameof(sandbox));
    }

    public override string Name => "fs_list_dir";

    public override string Description =>
        "List the immediate entries (files and subdirectories) of a directory inside the sandbox. " +
        "Optional 'pattern' is a glob filter (e.g. '*.bin'). 'limit' caps results (default 200, max 2000).";

    public override IReadOnlyList<ToolParameter> Parameters => new[]
    {
        new ToolParameter("path", ToolParameterType.String, "Directory path inside the sandbox.", required: true),
        new ToolParameter("pattern", ToolParameterType.String, "Optional glob filter, e.g. '*.bin'.", required: false),
        new ToolParameter("limit", ToolParameterType.Integer, $"Maximum number of entries to return (default {DefaultLimit}, max {MaxLimit}).", required: false),
    };

    protected override Task<ToolResult> ExecuteCoreAsync(JsonElement arguments, CancellationToken cancellationToken)
    {
        var raw = GetString(arguments, "path");
        var pattern = GetOptionalString(arguments, "pattern");
        if (string.IsNullOrWhiteSpace(pattern))
        {
            pattern = "*";
        }
        var limit = GetInt32(arguments, "limit", required: false, defaultValue: DefaultLimit);
        // Zero or negative limits fall back to the default, and oversized ones are capped:
        // "limit": -5 gives 200, and "limit": 5000 gives 2000. A value outside the int range makes
        // GetInt32's checked cast throw, which the base class turns into an error result.
        if (limit <= 0) limit = DefaultLimit;
        if (limit > MaxLimit) limit = MaxLimit;

        // From here on only the resolved path from the sandbox is used, and it is also the
        // rootPath reported back. A null error message falls back to a generic one.
        if (!_sandbox.TryValidate(raw, out var resolved, out var error))
        {
            return Task.FromResult(JsonError(error ?? "Path rejected by sandbox."));
        }
        if (!Directory.Exists(resolved))
        {
            return Task.FromResult(JsonError($"Directory not found: '{resolved}'."));
        }

        // Capacity is capped at 64 so that a large limit does not preallocate a big list.
        var entries = new List<object>(Math.Min(limit, 64));
        var truncated = false;

        try
        {
            // OrderBy buffers and sorts every matching entry before the limit applies, so the
            // entries returned are the alphabetically first ones, not whatever the file system
            // yields first. The same glob filters both directories and files.
            foreach (var dir in new DirectoryInfo(resolved).EnumerateDirectories(pattern, SearchOption.TopDirectoryOnly)
                         .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The check comes before Add, so truncated is set only when at least one entry
                // beyond the limit exists. With limit 3 and exactly three matches it stays false;
                // with a fourth match it becomes true.
                if (entries.Count >= limit)
                {
                    truncated = true;
                    break;
                }
                entries.Add(new
                {
                    name = dir.Name,
                    kind = "directory",
                    size = (long?)null,
                    modified = dir.LastWriteTimeUtc,
                });
            }

            // Files are enumerated only when the directories did not already overflow the limit.
            if (!truncated)
            {
                foreach (var file in new DirectoryInfo(resolved).EnumerateFiles(pattern, SearchOption.TopDirectoryOnly)
                             .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (entries.Count >= limit)
                    {
                        truncated = true;
                        break;
                    }
                    entries.Add(new
                    {
                        name = file.Name,
                        kind = "file",
                        size = (long?)file.Length,
                        modified = file.LastWriteTimeUtc,
                    });
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access denial during enumeration becomes a JSON error instead of the base class's
            // generic "failed" message.
            return Task.FromResult(JsonError($"Access denied: {ex.Message}"));
        }

        return Task.FromResult(JsonOk(new
        {
            rootPath = resolved,
            count = entries.Count,
            truncated,
            entries,
        }));
    }
}
