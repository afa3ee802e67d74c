/*
 * Runs model-supplied Python source with a venv interpreter and returns captured stdout, stderr,
 * exit code and a timeout flag as JSON. Each call writes the code to a uniquely named script in
 * the session work directory and starts the interpreter there with both streams redirected. The
 * streams are collected line by line into size-capped buffers while the call waits up to 30
 * seconds or until the caller cancels. On timeout the whole process tree is killed, and the script
 * file is deleted afterward whatever the outcome. Two static helpers build the interpreter path
 * from a venv folder and list the installed packages by running a one-line script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrateTix.Ai.Tools.Python;

/// <summary>
/// <c>python_execute</c> — runs a Python script inside the project venv.
/// The working directory is a persistent per-session folder so that output files
/// produced by the script survive between calls.
/// </summary>
public sealed class PythonExecuteTool : AgentToolBase
{
    private const int TimeoutSeconds = 30;
    /// <summary>
    /// Each stream's cap counts UTF-8 bytes, including the newline appended to every captured line.
    /// </summary>
    private const int MaxOutputBytes = 8 * 1024;

    private readonly string _pythonExe;
    private readonly string _workDir;
    private readonly string? _fontsDir;

    /// <summary>Resolves the python executable path from a venv directory.</summary>
    public static string GetPythonExe(string venvDirectory) =>
        Path.Combine(venvDirectory, "Scripts", "python.exe");

    /// <summary>
    /// Returns a comma-separated list of packages installed in the given venv,
    /// using <c>importlib.metadata</c>. Returns empty string on any failure.
    /// </summary>
    public static string QueryInstalledPackages(string pythonExe)
    {
        // Any failure, including a missing interpreter, yields an empty string rather than an
        // exception.
        if (!File.Exists(pythonExe))
        {
            return string.Empty;
        }

        try
        {
            const string script =
                "import importlib.metadata\n" +
                "pkgs=sorted(f'{d.name}=={d.version}' for d in importlib.metadata.distributions())\n" +
                "print(', '.join(pkgs))";

            var psi = new ProcessStartInfo
            {
                FileName = pythonExe,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(script);

            // Process.Start can return null, which is treated as a failure. Only stdout is read,
            // and it is read to the end before the bounded 10-second wait.
            using var proc = Process.Start(psi);
            if (proc is null) return string.Empty;
            var output = proc.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit(10_000);
            return output;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <param name="venvDirectory">Path to the project venv (contains <c>Scripts\python.exe</c>).</param>
    /// <param name="sessionWorkDirectory">Persistent per-session working directory.</param>
    /// <param name="fontsDirectory">Optional fonts directory passed to scripts in <c>BC2_FONTS_DIR</c>.</param>
    public PythonExecuteTool(string venvDirectory, string sessionWorkDirectory, string? fontsDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(venvDirectory))
        {
            throw new ArgumentException("venvDirectory must not be empty.", nameof(venvDirectory));
        }
        if (string.IsNullOrWhiteSpace(sessionWorkDirectory))
        {
            throw new ArgumentException("sessionWorkDirectory must not be empty.", nameof(sessionWorkDirectory));
        }

        // Uses the same layout as GetPythonExe: the venv folder, then Scripts, then python.exe.
        _pythonExe = Path.Combine(venvDirectory, "Scripts", "python.exe");
        _workDir = sessionWorkDirectory;
        // A blank fonts directory is stored as null, so BC2_FONTS_DIR is then not set at all.
        _fontsDir = string.IsNullOrWhiteSpace(fontsDirectory) ? null : fontsDirectory;
    }

    public override string Name => "python_execute";

    public override string Description =>
        "Execute a Python script inside the project venv. The working directory is a persistent per-session folder — files written there survive between calls. " +
        "stdout and stderr are each capped at 8 KB. Timeout: 30 seconds. " +
        "No internet access or pip install is available. " +
        "Returns: { stdout, stderr, exitCode, timedOut }.";

    public override IReadOnlyList<ToolParameter> Parameters => new[]
    {
        new ToolParameter(
            "code", ToolParameterType.String,
            "Python source code to execute.", required: true),
    };

    protected override async Task<ToolResult> ExecuteCoreAsync(JsonElement arguments, CancellationToken cancellationToken)
    {
        var code = GetString(arguments, "code", required: true);

        // The interpreter is checked on every call, so a venv created after construction is picked
        // up.
        if (!File.Exists(_pythonExe))
        {
            return JsonError($"Python interpreter not found at '{_pythonExe}'. Make sure the venv exists.");
        }

        // Creates the work directory if needed; an existing directory and its files are left as
        // they are, which is what lets output files persist between calls.
        Directory.CreateDirectory(_workDir);

        // Write script to a temp file inside the work dir so its path is stable.
        var scriptName = $"_bc2_run_{Guid.NewGuid():N}.py";
        // A new GUID per call keeps concurrent or repeated calls from overwriting each other's
        // script.
        var scriptPath = Path.Combine(_workDir, scriptName);

        try
        {
            await File.WriteAllTextAsync(scriptPath, code, Encoding.UTF8, cancellationToken).ConfigureAwait(false);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source fires on either the caller's token or the 30-second timer, so a
            // single wait covers both.
            cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));

            var psi = new ProcessStartInfo
            {
                FileName = _pythonExe,
                Arguments = $"\"{scriptPath}\"",
                WorkingDirectory = _workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            if (_fontsDir != null)
            {
                psi.Environment["BC2_FONTS_DIR"] = _fontsDir;
            }

            using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };

            var stdoutBuilder = new StringBuilder();
            var stderrBuilder = new StringBuilder();
            var stdoutBytes = 0;
            var stderrBytes = 0;

            // A line is kept only if it fits the remaining budget. Example: with 8,000 bytes
            // stored, a 300-byte line would reach 8,300, which is over 8,192. The marker is
            // appended instead and the count is pinned at 8,192. After that neither branch matches
            // and every later line is dropped, so the marker appears at most once.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                var line = e.Data + '\n';
                var lineBytes = Encoding.UTF8.GetByteCount(line);
                if (stdoutBytes + lineBytes <= MaxOutputBytes)
                {
                    stdoutBuilder.Append(line);
                    stdoutBytes += lineBytes;
                }
                else if (stdoutBytes < MaxOutputBytes)
                {
                    stdoutBuilder.Append("[output truncated]");
                    stdoutBytes = MaxOutputBytes;
                }
            };

            // Uses the same capping rule as stdout, with its own counter and buffer.
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                var line = e.Data + '\n';
                var lineBytes = Encoding.UTF8.GetByteCount(line);
                if (stderrBytes + lineBytes <= MaxOutputBytes)
                {
                    stderrBuilder.Append(line);
                    stderrBytes += lineBytes;
                }
                else if (stderrBytes < MaxOutputBytes)
                {
                    stderrBuilder.Append("[output truncated]");
                    stderrBytes = MaxOutputBytes;
                }
            };

            // Handlers are attached before Start and asynchronous reading begins right after it,
            // so early output is not lost.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            var timedOut = false;
            try
            {
                // If this wait is cancelled, timedOut is true only when the caller's own token is
                // not cancelled, meaning the 30-second timer fired.
                await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Timeout or the caller's cancellation — kill the process.
                timedOut = !cancellationToken.IsCancellationRequested;
                try
                {
                    // The whole process tree is killed so child processes started by the script do
                    // not outlive the timeout or the cancelled call.
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Ignore kill errors — process may have already exited.
                }
            }

            // After a caller cancellation the process has already been killed and the cancellation
            // propagates; the base class rethrows it unchanged, so only a timeout returns a result
            // here.
            cancellationToken.ThrowIfCancellationRequested();

            // TrimEnd drops the newlines appended to captured lines, so the text does not end with
            // a blank line.
            var stdout = stdoutBuilder.ToString().TrimEnd('\n');
            var stderr = stderrBuilder.ToString().TrimEnd('\n');

            // On timeout exitCode is reported as null instead of reading the killed process's
            // code.
            return JsonOk(new
            {
                stdout,
                stderr,
                exitCode = timedOut ? (int?)null : process.ExitCode,
                timedOut,
            });
        }
        finally
        {
            // Best-effort cleanup of the temp script.
            try { File.Delete(scriptPath); }
            catch { /* ignore */ }
        }
    }
}
