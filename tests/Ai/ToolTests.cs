/*
 * Runs each AI tool through ToolRegistry.InvokeAsync against a temporary rule database and a
 * session folder. The constructor wires the registry and permission policy the way the example
 * program's Tool command does. It also seeds one rule b/f/v with two operations and points a
 * venv's Scripts/python.exe at the real interpreter. Tests pass anonymous objects or dictionaries
 * to Call, which serializes them to the tool's JSON arguments and hands back the error flag with
 * the reply as JSON. What a tool stored is read back through fresh repositories, so each check
 * sees the database file rather than the tool's own connection.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using BrateTix.Ai.Security;
using BrateTix.Ai.Tools;
using BrateTix.Model;

namespace BrateTix.Tests.Ai;

/// <summary>
/// Every tool through <see cref="ToolRegistry.InvokeAsync"/>, registered as ToolRegistryExtensions does.
/// </summary>
public sealed class ToolTests : IDisposable
{
    /// <summary>
    /// Owns the temporary folder and rules database that every tool and check in this class uses;
    /// it is disposed in Dispose.
    /// </summary>
    private readonly TestFiles _files = new();
    private readonly ToolRegistry _registry = new();
    private readonly ToolPermissionPolicy _policy = new();
    /// <summary>
    /// Absolute path of the sandbox root, which is also the working folder for Python and the
    /// target folder for document files.
    /// </summary>
    private readonly string _session;
    /// <summary>
    /// Id of the seeded rule, used by the document tools; _ruleId + 50 serves as an id with no rule
    /// behind it.
    /// </summary>
    private readonly long _ruleId;

    public ToolTests()
    {
        _session = Directory.CreateDirectory(_files.PathOf("session")).FullName;
        var venv = Path.Combine(_files.Folder, "venv");
        Directory.CreateDirectory(Path.Combine(venv, "Scripts"));
        // Links venv/Scripts/python.exe to the interpreter RealPython found, so the venv folder
        // needs no real environment built inside it.
        File.CreateSymbolicLink(Path.Combine(venv, "Scripts", "python.exe"), Python);

        // Each call opens a new writable repository on the same file, so tool writes and test
        // reads never share a connection.
        Func<IPatchRepository> factory = () => new PatchRepository(_files.DatabasePath, readOnly: false);
        _registry.AddFileReadTools(new PathSandbox([_session]), _policy)
            .AddRuleEditorTools(factory, _policy)
            .AddSqlTools(factory, () => _files.DatabasePath, _policy)
            .AddPythonTools(venv, _session, _policy)
            .AddDocumentBlobTools(factory, () => _files.DatabasePath, _session, _policy);

        using var repository = _files.OpenRepository();
        _ruleId = repository.InsertRule("b", "f", "v");
        // Seeds [W(1, AA), F(2, 2, BB)], the starting list the rule-editing test traces from.
        repository.UpdateOperations(_ruleId, [new WriteOperation(1, [0xAA]), new FillOperation(2, 2, [0xBB])]);
    }

    public void Dispose() => _files.Dispose();

    /// <summary>The interpreter behind python3 (not a version manager's shim), looked up once.</summary>
    private static readonly string Python = RealPython();

    /// <summary>
    /// Runs python3 to print sys.executable and takes its trimmed stdout; ReadToEnd returns once
    /// the process closes its output. If python3 cannot be started, the static initializer throws
    /// and every test in the class fails with a TypeInitializationException.
    /// </summary>
    private static string RealPython()
    {
        var start = new ProcessStartInfo("python3", "-c \"import sys; print(sys.executable)\"") { RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        return process.StandardOutput.ReadToEnd().Trim();
    }

    /// <summary>
    /// Replies starting with '{' are parsed as JSON objects and cloned so they outlive their
    /// document; any other reply, such as a plain error message, is wrapped as a JSON string
    /// element for GetString.
    /// </summary>
    private async Task<(bool IsError, JsonElement Json)> Call(string tool, object arguments)
    {
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(arguments));
        var result = await _registry.InvokeAsync(tool, document.RootElement, CancellationToken.None);
        return (result.IsError, result.Content.StartsWith('{') ? JsonDocument.Parse(result.Content).RootElement.Clone() : JsonSerializer.SerializeToElement(result.Content));
    }

    /// <summary>
    /// Reads the seeded rule back through a fresh repository, so only what a tool actually stored
    /// is seen.
    /// </summary>
    private List<PatchOperation> Operations()
    {
        using var repository = _files.OpenRepository();
        return repository.GetRule("b", "f", "v")!.Operations.ToList();
    }

    /// <summary>
    /// Serialized form of the stored operations, so whole lists compare as one string.
    /// </summary>
    private string OperationsJson() => PatchOperationJson.Serialize(Operations());

    [Fact]
    public async Task FileToolsReadInsideTheSandboxAndRefuseOutside()
    {
        File.WriteAllText(Path.Combine(_session, "a.txt"), "hello world");
        File.WriteAllText(Path.Combine(_session, "b.bin"), "x");
        File.WriteAllText(Path.Combine(_session, "c.bin"), "y");

        // The file holds "hello world", which is 11 bytes.
        var (_, stat) = await Call("fs_stat", new { path = Path.Combine(_session, "a.txt") });
        Assert.Equal(11, stat.GetProperty("size").GetInt64());

        // Two files match *.bin but limit is 1, so one entry comes back with truncated set; the
        // test expects b.bin ahead of c.bin.
        var (_, list) = await Call("fs_list_dir", new { path = _session, pattern = "*.bin", limit = 1 });
        Assert.Equal(1, list.GetProperty("count").GetInt32());
        Assert.True(list.GetProperty("truncated").GetBoolean());
        Assert.Equal("b.bin", list.GetProperty("entries")[0].GetProperty("name").GetString());

        // Offset 6 skips "hello " and leaves "world".
        var (_, text) = await Call("fs_read_file", new { path = Path.Combine(_session, "a.txt"), offset = 6 });
        Assert.Equal("world", text.GetProperty("content").GetString());
        // maxBytes 2 keeps the first two bytes, "he", as hex 6865, and the file's 11 bytes make
        // the reply truncated.
        var (_, hex) = await Call("fs_read_file", new { path = Path.Combine(_session, "a.txt"), encoding = "hex", maxBytes = 2 });
        Assert.Equal("6865", hex.GetProperty("content").GetString());
        Assert.True(hex.GetProperty("truncated").GetBoolean());

        // The .. segment leads out of the session folder, so the read is refused with a message
        // naming it outside.
        var (refused, error) = await Call("fs_read_file", new { path = Path.Combine(_session, "..", "rules.db") });
        Assert.True(refused);
        Assert.Contains("outside", error.GetProperty("error").GetString());
        // A sibling folder named like the session folder in upper case is still outside the
        // sandbox.
        var sibling = Directory.CreateDirectory(_files.PathOf("SESSION")).FullName;
        File.WriteAllText(Path.Combine(sibling, "a.txt"), "x");
        Assert.True((await Call("fs_read_file", new { path = Path.Combine(sibling, "a.txt") })).IsError);
        // Validate throws rather than returning a flag, and the exception carries the path exactly
        // as given.
        var exception = Assert.Throws<PathOutsideSandboxException>(() => new PathSandbox([_session]).Validate("/etc/passwd"));
        Assert.Equal("/etc/passwd", exception.AttemptedPath);
    }

    [Fact]
    public async Task GetRuleAndQuerySqlReadRulesAndRefuseWhatTheyCannot()
    {
        var (_, rule) = await Call("get_rule", new { brand = "b", feature = "f", variant = "v" });
        // Counts the two seeded operations.
        Assert.Equal(2, rule.GetProperty("operationsCount").GetInt32());
        Assert.True((await Call("get_rule", new { brand = "b", feature = "f", variant = "x" })).IsError);

        // Rows come back as arrays in column order, so [0][1] is the variant of the first rule.
        var (_, rows) = await Call("query_sql", new { query = "SELECT brand, variant FROM patch_rules" });
        Assert.Equal("v", rows.GetProperty("rows")[0][1].GetString());
        // A plain DELETE, a second statement after a SELECT and a WITH clause that leads into a
        // DELETE are each refused.
        Assert.True((await Call("query_sql", new { query = "DELETE FROM patch_rules" })).IsError);
        Assert.True((await Call("query_sql", new { query = "SELECT 1; DROP TABLE patch_rules" })).IsError);
        Assert.True((await Call("query_sql", new { query = "WITH x AS (SELECT 1)\nDELETE FROM patch_operations" })).IsError);
        // Confirms that none of the refused queries removed the seeded operations.
        Assert.Equal(2, Operations().Count);
        Assert.True((await Call("query_sql", new { query = "PRAGMA user_version = 7" })).IsError);
    }

    [Fact]
    public async Task WriteToolsPreviewByDefaultAndChangeTheRuleWhenApplied()
    {
        var rule = new { brand = "b", feature = "f", variant = "v" };
        var before = OperationsJson();
        // Each dictionary gets the rule keys added in the first loop and dryRun in the second, so
        // both passes send the same calls.
        var calls = new (string Tool, Dictionary<string, object> Arguments)[]
        {
            ("add_rule_operation", new() { ["type"] = "read_bytes", ["offset"] = 0, ["length"] = 1, ["index"] = 0 }),
            ("replace_rule_operation", new() { ["index"] = 1, ["type"] = "write", ["offset"] = "0x5", ["data"] = "CC" }),
            ("move_rule_operation", new() { ["fromIndex"] = 1, ["toIndex"] = 0 }),
            ("remove_rule_operation", new() { ["index"] = 1 }),
        };
        // Without dryRun each call only previews: it succeeds, yet the stored list stays equal to
        // before.
        foreach (var (tool, extra) in calls)
        {
            foreach (var (key, value) in new Dictionary<string, object> { ["brand"] = rule.brand, ["feature"] = rule.feature, ["variant"] = rule.variant })
                extra[key] = value;
            var (isError, _) = await Call(tool, extra);
            Assert.False(isError, tool);
            Assert.Equal(before, OperationsJson());
        }

        // Applied in order, the remove step takes R out of [W5, R, F], which leaves the two
        // operations asserted below.
        foreach (var (tool, extra) in calls)
        {
            extra["dryRun"] = false;
            Assert.False((await Call(tool, extra)).IsError, tool);
        }

        // [R, W1, F] after the insert, [R, W5, F] after the replace, [W5, R, F] after the move.
        Assert.Equal(PatchOperationJson.Serialize([new WriteOperation(5, [0xCC]), new FillOperation(2, 2, [0xBB])]), OperationsJson());

        // The list now has two operations, so index 2 is out of range.
        Assert.True((await Call("remove_rule_operation", new { rule.brand, rule.feature, rule.variant, index = 2, dryRun = false })).IsError);
        // Sent without dryRun, so even a preview rejects an out-of-range target index.
        Assert.True((await Call("move_rule_operation", new { rule.brand, rule.feature, rule.variant, fromIndex = 0, toIndex = 5 })).IsError);
        Assert.True((await Call("add_rule_operation", new { rule.brand, rule.feature, rule.variant, type = "nope" })).IsError);

        Assert.False((await Call("clear_rule_operations", new { rule.brand, rule.feature, rule.variant, dryRun = false })).IsError);
        Assert.Empty(Operations());

        // A preview of create_rule leaves no rule behind.
        Assert.False((await Call("create_rule", new { brand = "b", feature = "f", variant = "new" })).IsError);
        using (var repository = _files.OpenRepository())
            Assert.Null(repository.GetRule("b", "f", "new"));
        var (_, created) = await Call("create_rule", new { brand = "b", feature = "f", variant = "new", dryRun = false });
        using (var repository = _files.OpenRepository())
            Assert.NotNull(repository.GetRule("b", "f", "new"));
        Assert.Equal("created", created.GetProperty("state").GetString());
        // After a soft delete, create_rule reports restored instead of created, so it brings the
        // deleted variant back.
        using (var repository = _files.OpenRepository())
            repository.SoftDeleteVariant("b", "f", "new");
        var (_, restored) = await Call("create_rule", new { brand = "b", feature = "f", variant = "new", dryRun = false });
        Assert.Equal("restored", restored.GetProperty("state").GetString());
    }

    [Fact]
    public async Task ExecuteSqlRollsBackItsDryRunAndBacksUpBeforeApplying()
    {
        var update = "UPDATE patch_rules SET brand = 'x'";
        // The preview counts the one affected row but leaves the brand as b, so the dry run's
        // change is rolled back.
        var (_, preview) = await Call("execute_sql", new { statement = update });
        Assert.Equal(1, preview.GetProperty("rowsAffected").GetInt32());
        using (var repository = _files.OpenRepository())
            Assert.Equal(["b"], repository.GetBrands());

        // Applying the statement returns the path of a zip backup holding rules.db, and the change
        // then sticks.
        var (_, applied) = await Call("execute_sql", new { statement = update, dryRun = false });
        var backup = applied.GetProperty("backupFile").GetString()!;
        using (var archive = ZipFile.OpenRead(backup))
            Assert.Contains(archive.Entries, e => e.Name == "rules.db");
        using (var repository = _files.OpenRepository())
            Assert.Equal(["x"], repository.GetBrands());
        // A SELECT is refused by execute_sql even when applied.
        Assert.True((await Call("execute_sql", new { statement = "SELECT 1", dryRun = false })).IsError);
    }

    [Fact]
    public async Task PythonExecuteRunsTheScriptInTheSessionFolder()
    {
        // The script's working folder is the session folder, and a nonzero exit code is reported
        // in exitCode rather than as a tool error.
        var (isError, result) = await Call("python_execute", new { code = "import os, sys\nprint(os.path.basename(os.getcwd()))\nsys.exit(3)" });
        Assert.False(isError);
        Assert.Equal("session", result.GetProperty("stdout").GetString()!.Trim());
        Assert.Equal(3, result.GetProperty("exitCode").GetInt32());

        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        using var late = JsonDocument.Parse(JsonSerializer.Serialize(new { code = "import time\ntime.sleep(3)\nopen('late.txt', 'w').write('x')" }));
        // The token fires after 1 s while the script sleeps 3 s; ThrowsAnyAsync also accepts
        // subclasses of OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _registry.InvokeAsync("python_execute", late.RootElement, cancel.Token));
        // Waits past the script's 3 s sleep; late.txt still missing shows the process was stopped,
        // not just abandoned.
        await Task.Delay(TimeSpan.FromSeconds(3.5));
        Assert.False(File.Exists(Path.Combine(_session, "late.txt")));
    }

    [Fact]
    public async Task DocumentsExportToAndImportFromTheSessionFolderOnly()
    {
        using (var repository = _files.OpenRepository())
            repository.UpdateDocument(_ruleId, [1, 2, 3], "application/pdf");

        // Export writes the stored bytes to a file and returns its path.
        var (_, exported) = await Call("export_document_to_file", new { ruleId = _ruleId });
        var path = exported.GetProperty("filePath").GetString()!;
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));

        File.WriteAllBytes(Path.Combine(_session, "new.png"), [9, 8]);
        // filePath is taken relative to the session folder, and the stored MIME type follows the
        // .png file.
        Assert.False((await Call("import_file_to_document", new { ruleId = _ruleId, filePath = "new.png", dryRun = false })).IsError);
        using (var repository = _files.OpenRepository())
            Assert.Equal("image/png", repository.GetDocumentBlob(_ruleId)!.Value.MimeType);

        // Relative paths that climb out of the session folder are refused, including one that
        // lands in the upper-case sibling folder.
        Assert.True((await Call("import_file_to_document", new { ruleId = _ruleId, filePath = "../rules.db", dryRun = false })).IsError);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(_files.PathOf("SESSION")).FullName, "new.png"), [7]);
        Assert.True((await Call("import_file_to_document", new { ruleId = _ruleId, filePath = "../SESSION/new.png", dryRun = false })).IsError);
        // No rule has this id, so the export fails.
        Assert.True((await Call("export_document_to_file", new { ruleId = _ruleId + 50 })).IsError);
    }

    [Fact]
    public async Task RegistryRefusesUnknownToolsAndTurnsExceptionsIntoErrors()
    {
        // An unknown tool name yields an error result naming it instead of throwing.
        var (unknown, message) = await Call("no_such_tool", new { });
        Assert.True(unknown);
        Assert.Contains("no_such_tool", message.GetString());

        // The missing feature and variant arguments make the tool throw, and the registry turns
        // that into a message starting with get_rule failed:.
        var (failed, error) = await Call("get_rule", new { brand = "b" });
        Assert.True(failed);
        Assert.StartsWith("get_rule failed:", error.GetString());

        // Registering a tool name a second time throws.
        Assert.Throws<InvalidOperationException>(() => _registry.Register(_registry.Tools.First()));
    }

    [Fact]
    public void ExtensionsSeedRolesAndConfirmation()
    {
        // Fifteen tools are registered across the five groups.
        Assert.Equal(15, _registry.Tools.Count);
        // Read-only tools are open to User and run without confirmation.
        foreach (var tool in new[] { "fs_stat", "fs_list_dir", "fs_read_file", "get_rule", "query_sql" })
        {
            Assert.True(_policy.IsAllowed(tool, UserRole.User), tool);
            Assert.False(_policy.RequiresConfirmation(tool), tool);
        }
        // Tools that change rules or data are open to User but each needs confirmation.
        foreach (var tool in new[] { "create_rule", "add_rule_operation", "clear_rule_operations", "execute_sql" })
        {
            Assert.True(_policy.IsAllowed(tool, UserRole.User), tool);
            Assert.True(_policy.RequiresConfirmation(tool), tool);
        }
        // Python and the document file tools are for Admin only; of these, only the import needs
        // confirmation.
        foreach (var tool in new[] { "python_execute", "export_document_to_file", "import_file_to_document" })
        {
            Assert.False(_policy.IsAllowed(tool, UserRole.User), tool);
            Assert.True(_policy.IsAllowed(tool, UserRole.Admin), tool);
        }
        Assert.True(_policy.RequiresConfirmation("import_file_to_document"));
        Assert.False(_policy.RequiresConfirmation("export_document_to_file"));
        // A name the policy does not know is denied even to Admin.
        Assert.False(_policy.IsAllowed("unknown", UserRole.Admin));
    }

    [Fact]
    public void ApiKeyProviderRefusesAnEmptyVariable()
    {
        // A whitespace-only value counts as missing, and the exception names the variable that was
        // read.
        Environment.SetEnvironmentVariable("BRATETIX_TEST_KEY", "  ");
        var error = Assert.Throws<MissingApiKeyException>(() => ApiKeyProvider.GetRequired("BRATETIX_TEST_KEY"));
        Assert.Equal("BRATETIX_TEST_KEY", error.EnvironmentVariableName);
        Environment.SetEnvironmentVariable("BRATETIX_TEST_KEY", "k");
        Assert.Equal("k", ApiKeyProvider.GetRequired("BRATETIX_TEST_KEY"));
    }
}
