/*
 * Registers groups of built-in tools on a ToolRegistry and, when a ToolPermissionPolicy is given,
 * seeds one Allow entry per tool with a minimum role and a boolean third argument. Each method
 * validates its required arguments, builds its tools from the shared dependencies, registers them
 * in a fixed order and returns the same registry so that calls can be chained. Register rejects
 * duplicate names, so calling the same method twice on one registry throws
 * InvalidOperationException partway through and leaves the earlier tools registered. Without a
 * policy the tools are registered but no permissions are seeded.
 */
using System;
using BrateTix.Ai.Security;
using BrateTix.Ai.Tools.Database;
using BrateTix.Ai.Tools.Database.Write;
using BrateTix.Ai.Tools.FileSystem;
using BrateTix.Ai.Tools.Python;
using BrateTix.Ai.Tools.Blob;
using BrateTix.Model;

namespace BrateTix.Ai.Tools;

/// <summary>
/// Convenience helpers for wiring the typical built-in tool buckets into a
/// <see cref="ToolRegistry"/> and seeding the matching permission policy.
/// </summary>
public static class ToolRegistryExtensions
{
    /// <summary>Registers the read-only file-system tools (<c>fs_stat</c>, <c>fs_list_dir</c>, <c>fs_read_file</c>).</summary>
    public static ToolRegistry AddFileReadTools(
        this ToolRegistry registry,
        PathSandbox sandbox,
        ToolPermissionPolicy? policy = null,
        UserRole minimumRole = UserRole.User)
    {
        if (registry is null) throw new ArgumentNullException(nameof(registry));
        if (sandbox is null) throw new ArgumentNullException(nameof(sandbox));

        // All three tools share one sandbox instance, so they enforce the same path rules.
        IAgentTool[] tools = [new FsStatTool(sandbox), new FsListDirTool(sandbox), new FsReadFileTool(sandbox)];
        foreach (var tool in tools)
        {
            registry.Register(tool);
            // Register runs first, so a duplicate-name throw leaves the policy untouched for that
            // tool. The read tools always pass false as the third argument.
            policy?.Allow(tool.Name, minimumRole, false);
        }

        return registry;
    }

    /// <summary>Registers the metadata-rule inspection tool (<c>get_rule</c>) and the rule write tools.</summary>
    public static ToolRegistry AddRuleEditorTools(
        this ToolRegistry registry,
        Func<IPatchRepository> repositoryFactory,
        ToolPermissionPolicy? policy = null,
        UserRole minimumRole = UserRole.User,
        bool requireConfirmation = true)
    {
        if (registry is null) throw new ArgumentNullException(nameof(registry));
        if (repositoryFactory is null) throw new ArgumentNullException(nameof(repositoryFactory));

        var getRule = new GetRuleTool(repositoryFactory);
        registry.Register(getRule);
        // The inspection tool is always allowed at User level with false, whatever minimumRole and
        // requireConfirmation are; those two apply only to the write tools below.
        policy?.Allow(getRule.Name, UserRole.User, false);

        IAgentTool[] tools =
        [
            new CreateRuleTool(repositoryFactory),
            new AddRuleOperationTool(repositoryFactory),
            new RemoveRuleOperationTool(repositoryFactory),
            new ReplaceRuleOperationTool(repositoryFactory),
            new MoveRuleOperationTool(repositoryFactory),
            new ClearRuleOperationsTool(repositoryFactory),
        ];

        foreach (var tool in tools)
        {
            registry.Register(tool);
            policy?.Allow(tool.Name, minimumRole, requireConfirmation);
        }

        return registry;
    }

    /// <summary>Registers <c>query_sql</c> and <c>execute_sql</c>. Powerful — gate behind a restricted role.</summary>
    public static ToolRegistry AddSqlTools(
        this ToolRegistry registry,
        Func<IPatchRepository> repositoryFactory,
        Func<string> databasePathProvider,
        ToolPermissionPolicy? policy = null,
        UserRole minimumRole = UserRole.User,
        bool requireConfirmation = true)
    {
        if (registry is null) throw new ArgumentNullException(nameof(registry));
        if (repositoryFactory is null) throw new ArgumentNullException(nameof(repositoryFactory));
        if (databasePathProvider is null) throw new ArgumentNullException(nameof(databasePathProvider));

        var sqlQuery = new SqlQueryTool(repositoryFactory);
        registry.Register(sqlQuery);
        // The query tool gets minimumRole with false; only execute_sql receives
        // requireConfirmation.
        policy?.Allow(sqlQuery.Name, minimumRole, false);

        var executeSql = new ExecuteSqlTool(repositoryFactory, databasePathProvider);
        registry.Register(executeSql);
        policy?.Allow(executeSql.Name, minimumRole, requireConfirmation);

        return registry;
    }

    /// <summary>Registers <c>python_execute</c>. Runs scripts in the project venv — Admin-gated.</summary>
    public static ToolRegistry AddPythonTools(
        this ToolRegistry registry,
        string venvDirectory,
        string sessionWorkDirectory,
        ToolPermissionPolicy? policy = null,
        string? fontsDirectory = null)
    {
        if (registry is null) throw new ArgumentNullException(nameof(registry));

        // Empty venv or work-directory arguments are rejected by the PythonExecuteTool constructor
        // with ArgumentException, not by this method.
        var pythonExecute = new PythonExecuteTool(venvDirectory, sessionWorkDirectory, fontsDirectory);
        registry.Register(pythonExecute);
        // The role is fixed at Admin; this method takes no role parameter.
        policy?.Allow(pythonExecute.Name, UserRole.Admin, false);

        return registry;
    }

    /// <summary>Registers the document blob export/import tools. Admin-gated; import requires confirmation.</summary>
    public static ToolRegistry AddDocumentBlobTools(
        this ToolRegistry registry,
        Func<IPatchRepository> repositoryFactory,
        Func<string> databasePathProvider,
        string sessionWorkDirectory,
        ToolPermissionPolicy? policy = null)
    {
        if (registry is null) throw new ArgumentNullException(nameof(registry));
        if (repositoryFactory is null) throw new ArgumentNullException(nameof(repositoryFactory));
        if (databasePathProvider is null) throw new ArgumentNullException(nameof(databasePathProvider));

        var export = new ExportDocumentToFileTool(repositoryFactory, sessionWorkDirectory);
        registry.Register(export);
        policy?.Allow(export.Name, UserRole.Admin, false);

        var import = new ImportFileToDocumentTool(repositoryFactory, databasePathProvider, sessionWorkDirectory);
        registry.Register(import);
        // Both blob tools are fixed at Admin; export passes false and import passes true as the
        // third Allow argument.
        policy?.Allow(import.Name, UserRole.Admin, true);

        return registry;
    }
}
