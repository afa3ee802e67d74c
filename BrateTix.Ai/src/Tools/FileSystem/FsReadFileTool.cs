/*
 * Reads a bounded slice of a file that the sandbox accepts and returns it as UTF-8 text or as hex,
 * with the file size and whether more bytes follow. ExecuteCoreAsync validates the encoding and
 * offset, clamps maxBytes, resolves the path through PathSandbox.TryValidate, then opens the file
 * for shared reading and reads from offset in a loop. Access and I/O errors become JSON errors
 * instead of exceptions. The count of bytes actually read decides both the content and the
 * truncated flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrateTix.Ai.Security;

namespace BrateTix.Ai.Tools.FileSystem;

/// <summary>
/// Reads a file from the sandbox. By default returns the file as UTF-8 text, but the caller can
/// request a hex dump (useful for binary files). Use the
/// <c>offset</c>/<c>maxBytes</c> parameters to page through large files.
/// </summary>
public sealed class FsReadFileTool : AgentToolBase
{
    /// <summary>
    /// Used when maxBytes is missing, zero or negative.
    /// </summary>
    private const int DefaultMaxBytes = 64 * 1024;          // 64 KiB
    /// <summary>
    /// Upper bound on a single read, and so on the buffer allocated per call.
    /// </summary>
    private const int HardMaxBytes    = 1024 * 1024;        // 1 MiB

    private readonly PathSandbox _sandbox;

    public FsReadFileTool(PathSandbox sandbox)
    {
        _sandbox = sandbox ?? throw new ArgumentNullException(nameof(sandbox));
    }

    public override string Name => "fs_read_file";

    public override string Description =>
        "Read a file inside the sandbox. encoding='utf8' (default) returns text; " +
        "encoding='hex' returns an uppercase hex dump of the bytes. Reading is bounded: starts " +
        "at 'offset' (default 0) and reads at most 'maxBytes' (default 65536, max 1048576). The " +
        "result reports the actual size of the file and whether the response was truncated.";

    public override IReadOnlyList<ToolParameter> Parameters => new[]
    {
        new ToolParameter("path",      ToolParameterType.String,  "File path inside the sandbox.",                            required: true),
        new ToolParameter("encoding",  ToolParameterType.String,  "'utf8' (default) or 'hex'."),
        new ToolParameter("offset",    ToolParameterType.Integer, "Byte offset to start reading from (default 0)."),
        new ToolParameter("maxBytes",  ToolParameterType.Integer, "Maximum number of bytes to read (default 65536, max 1048576)."),
    };

    protected override async Task<ToolResult> ExecuteCoreAsync(JsonElement arguments, CancellationToken cancellationToken)
    {
        var path     = GetString(arguments, "path",     required: true);
        // Lower-casing lets values such as 'HEX' or 'Utf8' pass the check below.
        var encoding = (GetOptionalString(arguments, "encoding") ?? "utf8").ToLowerInvariant();
        var offset   = GetInt64(arguments, "offset", required: false, defaultValue: 0);
        var maxBytes = GetInt32(arguments, "maxBytes", required: false, defaultValue: DefaultMaxBytes);

        if (encoding != "utf8" && encoding != "hex")
            return JsonError($"Unsupported encoding '{encoding}'. Use 'utf8' or 'hex'.");

        if (offset < 0)
            return JsonError("offset must be >= 0.");

        // Non-positive values fall back to the default instead of failing, and 2000000 is cut to
        // 1048576.
        if (maxBytes <= 0) maxBytes = DefaultMaxBytes;
        if (maxBytes > HardMaxBytes) maxBytes = HardMaxBytes;

        // From here on only fullPath, the path as resolved by the sandbox, is used.
        if (!_sandbox.TryValidate(path, out var fullPath, out var error))
            return JsonError(error ?? "Path rejected by sandbox.");

        if (!File.Exists(fullPath))
            return JsonError($"File not found: '{fullPath}'.");

        long fileSize;
        byte[] buffer;
        int read;
        try
        {
            await using var fs = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                useAsync: true);

            fileSize = fs.Length;
            // An offset at or past the end is not an error: it returns empty content with
            // truncated false, so paging stops cleanly.
            if (offset >= fileSize)
            {
                return JsonOk(new
                {
                    path       = fullPath,
                    fileSize   = fileSize,
                    encoding   = encoding,
                    offset     = offset,
                    bytesRead  = 0,
                    truncated  = false,
                    content    = string.Empty,
                });
            }

            fs.Seek(offset, SeekOrigin.Begin);
            var remaining = fileSize - offset;
            // The cast cannot overflow because the minimum is at most 1 MiB. For a 100000-byte
            // file read from offset 90000 with the default limit, toRead is 10000.
            var toRead = (int)Math.Min(remaining, maxBytes);

            buffer = new byte[toRead];
            read = 0;
            // ReadAsync may return fewer bytes than requested, so the loop repeats until the
            // buffer is full or a read returns 0, for example when the file shrank after its
            // Length was taken.
            while (read < toRead)
            {
                var n = await fs.ReadAsync(buffer.AsMemory(read, toRead - read), cancellationToken).ConfigureAwait(false);
                if (n == 0) break;
                read += n;
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            return JsonError("Access denied: " + ex.Message);
        }
        catch (IOException ex)
        {
            return JsonError("I/O error: " + ex.Message);
        }

        // Based on the bytes actually read: reading 65536 bytes from offset 0 of a 100000-byte
        // file leaves 34464, so truncated is true.
        var truncated = offset + read < fileSize;
        string content;
        if (encoding == "hex")
        {
            content = Convert.ToHexString(buffer, 0, read);
        }
        else
        {
            // A slice can split a multi-byte character at either end, and those bytes decode as
            // replacement characters.
            content = System.Text.Encoding.UTF8.GetString(buffer, 0, read);
        }

        return JsonOk(new
        {
            path       = fullPath,
            fileSize   = fileSize,
            encoding   = encoding,
            offset     = offset,
            bytesRead  = read,
            truncated  = truncated,
            content    = content,
        });
    }
}
