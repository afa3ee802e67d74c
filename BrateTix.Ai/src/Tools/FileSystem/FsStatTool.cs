/*
 * Reports whether a path accepted by the sandbox is a directory, a file or absent, with its size
 * and last-write time in UTC. The path is resolved through PathSandbox.TryValidate and then
 * checked as a directory before a file. A missing path is still a successful result, with exists
 * false and nulls in the other fields. Nothing is awaited, so each result is wrapped in an already
 * completed task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrateTix.Ai.Security;

namespace BrateTix.Ai.Tools.FileSystem;

public sealed class FsStatTool : AgentToolBase
{
    private readonly PathSandbox _sandbox;

    public FsStatTool(PathSandbox sandbox)
    {
        _sandbox = sandbox ?? throw new ArgumentNullException(nameof(sandbox));
    }

    public override string Name => "fs_stat";

    public override string Description =>
        "Return metadata for a file or directory inside the sandbox: kind, size in bytes and last-write time (UTC).";

    public override IReadOnlyList<ToolParameter> Parameters => new[]
    {
        new ToolParameter("path", ToolParameterType.String, "Absolute or relative path inside the sandbox.", required: true),
    };

    protected override Task<ToolResult> ExecuteCoreAsync(JsonElement arguments, CancellationToken cancellationToken)
    {
        var path = GetString(arguments, "path", required: true);

        if (!_sandbox.TryValidate(path, out var fullPath, out var error))
            return Task.FromResult(JsonError(error ?? "Path rejected by sandbox."));

        // Checked first, and a directory reports a null size because only files carry a length
        // here.
        if (Directory.Exists(fullPath))
        {
            var dir = new DirectoryInfo(fullPath);
            return Task.FromResult(JsonOk(new
            {
                path         = fullPath,
                exists       = true,
                kind         = "directory",
                size         = (long?)null,
                lastWriteUtc = dir.LastWriteTimeUtc,
            }));
        }

        if (File.Exists(fullPath))
        {
            var file = new FileInfo(fullPath);
            return Task.FromResult(JsonOk(new
            {
                path         = fullPath,
                exists       = true,
                kind         = "file",
                size         = file.Length,
                lastWriteUtc = file.LastWriteTimeUtc,
            }));
        }

        // Absence is returned as data rather than as an error, so callers can test for existence
        // without handling a failure.
        return Task.FromResult(JsonOk(new
        {
            path   = fullPath,
            exists = false,
            kind   = (string?)null,
            size   = (long?)null,
            lastWriteUtc = (DateTime?)null,
        }));
    }
}
