using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrateTix.Ai.Security;

/// <summary>
/// Path sandbox enforcing that candidate paths resolve to a location under one of
/// a set of allowed root directories. Prevents directory traversal (../) and
/// absolute-path breakouts. Always canonicalises paths (Path.GetFullPath) before
/// comparison.
/// </summary>
public sealed class PathSandbox
{
    private readonly List<string> _allowedRoots;

    /// <summary>Letter case tells paths apart except on Windows and macOS, whose file systems ignore it.</summary>
    internal static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Initialises the sandbox with the given allowed roots.</summary>
    /// <param name="allowedRoots">Absolute directory paths under which access is permitted.</param>
    public PathSandbox(IEnumerable<string>? allowedRoots = null)
    {
        // With no roots every path is rejected, not allowed.
        _allowedRoots = [];
        if (allowedRoots is not null)
        {
            foreach (var root in allowedRoots)
            {
                AddRoot(root);
            }
        }
    }

    /// <summary>Gets the currently allowed roots (canonicalised full paths).</summary>
    public IReadOnlyList<string> AllowedRoots => _allowedRoots;

    /// <summary>Adds a new allowed root directory.</summary>
    /// <param name="rootDirectory">Root directory path (absolute or relative; will be canonicalised).</param>
    /// <returns>The same sandbox, for fluent chaining.</returns>
    public PathSandbox AddRoot(string rootDirectory)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
        {
            throw new ArgumentException("Root directory must not be empty.", nameof(rootDirectory));
        }

        // Roots are stored without trailing separators so the prefix checks can append exactly
        // one; duplicates are skipped, ignoring case where the file system does.
        var full = Path.GetFullPath(rootDirectory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (!_allowedRoots.Contains(full, StringComparer.FromComparison(PathComparison)))
        {
            _allowedRoots.Add(full);
        }

        return this;
    }

    /// <summary>Returns true when the given path resolves inside one of the allowed roots.</summary>
    /// <param name="path">Candidate absolute or relative path.</param>
    /// <param name="fullPath">Receives the canonicalised path on success.</param>
    /// <param name="errorMessage">Receives the reason on failure.</param>
    /// <returns>True when the path is valid.</returns>
    public bool TryValidate(string path, out string? fullPath, out string? errorMessage)
    {
        fullPath = null;
        errorMessage = null;

        if (string.IsNullOrWhiteSpace(path))
        {
            errorMessage = "Path is empty.";
            return false;
        }

        string canonical;
        try
        {
            // GetFullPath resolves relative paths against the process working directory and
            // collapses .. before comparison.
            canonical = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            errorMessage = $"Invalid path: {ex.Message}";
            return false;
        }

        if (_allowedRoots.Count == 0)
        {
            errorMessage = $"Sandbox has no allowed roots; path '{canonical}' rejected.";
            return false;
        }

        var normalised = canonical.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        foreach (var root in _allowedRoots)
        {
            // Matches the root itself or anything beneath it; appending a separator stops
            // "C:\data2" matching root "C:\data".
            if (normalised.Equals(root, PathComparison) ||
                normalised.StartsWith(root + Path.DirectorySeparatorChar, PathComparison) ||
                normalised.StartsWith(root + Path.AltDirectorySeparatorChar, PathComparison))
            {
                // The returned path keeps any trailing separator that was trimmed only for
                // comparison.
                fullPath = canonical;
                return true;
            }
        }

        errorMessage = $"Path '{canonical}' is outside of allowed sandbox roots.";
        return false;
    }

    /// <summary>Validates the path or throws.</summary>
    /// <param name="path">Candidate path.</param>
    /// <returns>Canonicalised full path.</returns>
    /// <exception cref="PathOutsideSandboxException">Thrown when the path is outside allowed roots.</exception>
    public string Validate(string path)
    {
        if (!TryValidate(path, out var fullPath, out var error))
        {
            throw new PathOutsideSandboxException(path);
        }

        return fullPath!;
    }
}

/// <summary>Raised when a path is rejected by the sandbox.</summary>
public sealed class PathOutsideSandboxException : Exception
{
    /// <summary>Initialises the exception with the rejected path.</summary>
    public PathOutsideSandboxException(string attemptedPath)
        : base($"Path '{attemptedPath}' is outside of the allowed sandbox roots.")
    {
        AttemptedPath = attemptedPath;
    }

    /// <summary>The path that was rejected.</summary>
    public string AttemptedPath { get; }
}
