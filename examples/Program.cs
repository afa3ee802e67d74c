// Does a caller's part for the library calls that nothing in the program makes; no logic of its own.
using System.Text.Json;
using BrateTix.Ai.Confirmation;
using BrateTix.Ai.Security;
using BrateTix.Ai.Tools;
using BrateTix.Model;
using BrateTix.Model.ImportByExample;
using BrateTix.Model.Services;
using BrateTix.Shared.Services.Localization;
using BrateTix.Shared.ViewModels;

// Matched before the switch. The list pattern needs "tool" plus four arguments, and the slice
// collects any trailing arguments into flags, so --admin and --yes may come in any order or be
// left out. Every switch arm below matches an exact argument count.
if (args is ["tool", var toolDb, var sessionDir, var toolName, var argumentsJson, .. var flags])
    return await Tool(toolDb, sessionDir, toolName, argumentsJson, flags);

// Each arm returns the exit code: 0 on success, 1 when the command fails, and 2 from Usage when no
// arm matches the command word and argument count.
return args switch
{
    ["seed", var json, var documents, var db] => Seed(json, documents, db),
    ["apply", var db, var brand, var feature, var variant, var source, var destination] =>
        Apply(db, brand, feature, variant, source, destination),
    ["import", var original, var modified] => Import(original, modified),
    ["backup", var db] => Backup(db),
    ["edit", var db, var brand, var feature, var variant, var typeKey] => Edit(db, brand, feature, variant, typeKey),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("usage: seed <rules.json> <documentsDir> <db> | apply <db> <brand> <feature> <variant> <source> <destination> | import <original> <modified> | backup <db> | edit <db> <brand> <feature> <variant> <typeKey> | tool <db> <sessionDir> <toolName> <argumentsJson> [--admin] [--yes]");
    return 2;
}

static int Seed(string json, string documents, string db)
{
    new SeedImporter(json, documents, db).Run(Console.WriteLine);
    return 0;
}

static int Apply(string db, string brand, string feature, string variant, string source, string destination)
{
    using var repository = new PatchRepository(db);
    var rule = repository.GetRule(brand, feature, variant);
    // A brand/feature/variant triple with no rule is reported and ends with 1 before the executor
    // runs.
    if (rule is null)
    {
        Console.Error.WriteLine($"No rule {brand} / {feature} / {variant}.");
        return 1;
    }

    try
    {
        // The callback gets the 1-based step, the operation count and the operation, printing
        // lines such as 2/3 WriteOperation. Only PatchException becomes exit code 1; other
        // exceptions propagate.
        new PatchExecutor().Execute(rule, source, destination,
            (current, total, operation) => Console.WriteLine($"{current}/{total} {operation.GetType().Name}"));
    }
    catch (PatchException e)
    {
        Console.Error.WriteLine(e.Message);
        return 1;
    }

    // Execute leaves each ReadBytesOperation's bytes in Result, printed after the run with a hex
    // offset, e.g. read 0x5: 050607.
    foreach (var read in rule.Operations.OfType<ReadBytesOperation>())
        Console.WriteLine($"read 0x{read.Offset:X}: {Convert.ToHexString(read.Result)}");
    return 0;
}

static int Import(string original, string modified)
{
    using var originalStream = File.OpenRead(original);
    using var modifiedStream = File.OpenRead(modified);
    try
    {
        // Prints the operations that turn the original into the modified file, in the JSON
        // PatchOperationJson reads back. Files of different lengths end in the PatchException
        // branch.
        Console.WriteLine(PatchOperationJson.Serialize(Importer.Import(originalStream, modifiedStream)));
    }
    catch (PatchException e)
    {
        Console.Error.WriteLine(e.Message);
        return 1;
    }
    return 0;
}

static int Backup(string db)
{
    // Prints the path of the archive CreateAutoBackup made; each call makes a new one.
    Console.WriteLine(BackupService.CreateAutoBackup(db));
    return 0;
}

static async Task<int> Tool(string db, string sessionDir, string toolName, string argumentsJson, string[] flags)
{
    // Made absolute so the sandbox root, the default venv and the folders handed to the Python and
    // document tools don't depend on the current directory.
    sessionDir = Path.GetFullPath(sessionDir);
    var registry = new ToolRegistry();
    var policy = new ToolPermissionPolicy();
    // Each call opens a new writable repository on the same file.
    Func<IPatchRepository> repositoryFactory = () => new PatchRepository(db, readOnly: false);
    // BRATETIX_VENV overrides the interpreter environment; without it, the venv folder inside the
    // session folder is used.
    var venv = Environment.GetEnvironmentVariable("BRATETIX_VENV") ?? Path.Combine(sessionDir, "venv");
    registry.AddFileReadTools(new PathSandbox([sessionDir]), policy)
        .AddRuleEditorTools(repositoryFactory, policy)
        .AddSqlTools(repositoryFactory, () => db, policy)
        .AddPythonTools(venv, sessionDir, policy)
        .AddDocumentBlobTools(repositoryFactory, () => db, sessionDir, policy);

    // The role check runs before the arguments are parsed, so a refused tool exits with 1 even
    // when its JSON is malformed.
    var role = flags.Contains("--admin") ? UserRole.Admin : UserRole.User;
    if (!policy.IsAllowed(toolName, role))
    {
        Console.Error.WriteLine($"{toolName} is not allowed for role {role}.");
        return 1;
    }

    using var document = JsonDocument.Parse(argumentsJson);
    // A tool that isn't an IConditionalConfirmation makes the middle test null, and null != false
    // still counts as needing confirmation. Only a tool that answers false for these arguments
    // skips the --yes requirement.
    registry.TryGet(toolName, out var tool);
    if (policy.RequiresConfirmation(toolName)
        && (tool as IConditionalConfirmation)?.RequiresConfirmation(document.RootElement) != false
        && !flags.Contains("--yes"))
    {
        Console.Error.WriteLine($"Needs confirmation (--yes) to run {toolName} {argumentsJson}");
        return 1;
    }

    // Tool failures arrive in the result rather than as exceptions; both the printed prefix and
    // the exit code follow IsError.
    var result = await registry.InvokeAsync(toolName, document.RootElement, CancellationToken.None);
    Console.WriteLine((result.IsError ? "error: " : "ok: ") + result.Content);
    return result.IsError ? 1 : 0;
}

static int Edit(string db, string brand, string feature, string variant, string typeKey)
{
    using var repository = new PatchRepository(db, readOnly: false);
    var editor = new RuleEditorViewModel(repository, new DescriptionGeneratorService(new PluralizeService()))
    {
        VersioningEnabled = true,
    };
    // CurrentUserEmail gets the OS account name.
    var main = new MainViewModel(editor) { CurrentUserEmail = Environment.UserName };

    var rule = repository.GetRule(brand, feature, variant);
    if (rule is null)
    {
        Console.Error.WriteLine($"No rule {brand} / {feature} / {variant}.");
        return 1;
    }

    editor.LoadRule(rule);
    try
    {
        // An unknown type key throws ArgumentException, which ends with 1 before any version is
        // committed.
        editor.AddOperation(typeKey);
    }
    catch (ArgumentException e)
    {
        Console.Error.WriteLine(e.Message);
        return 1;
    }

    foreach (var operation in editor.Operations)
        Console.WriteLine($"{operation.TypeLabel}: {operation.Description}");

    // Null means no new version was recorded; otherwise the version number, author and comment are
    // printed.
    var version = main.CommitCurrentRuleVersion();
    Console.WriteLine(version is null ? "No new version." : $"v{version.Version} by {version.Author}: {version.Comment}");
    return 0;
}
