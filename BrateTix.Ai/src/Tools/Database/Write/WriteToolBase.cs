using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrateTix.Ai.Confirmation;
using BrateTix.Model;

namespace BrateTix.Ai.Tools.Database.Write;

/// <summary>
/// Base class for agent-callable database mutation tools.
/// Every mutation tool inherits from this class so confirmation, dry-run and
/// serialisation behaviour is consistent across the system.
/// </summary>
public abstract class WriteToolBase : AgentToolBase, IConditionalConfirmation
{
    /// <summary>Factory invoked once per call to open the target database.</summary>
    protected readonly Func<IPatchRepository> RepositoryFactory;

    /// <summary>Initialises the base with the given repository factory.</summary>
    protected WriteToolBase(Func<IPatchRepository> repositoryFactory)
    {
        RepositoryFactory = repositoryFactory
                            ?? throw new ArgumentNullException(nameof(repositoryFactory));
    }

    /// <inheritdoc />
    public bool RequiresConfirmation(JsonElement arguments) => !IsDryRun(arguments);

    /// <summary>
    /// Returns true if the tool was invoked with dryRun=true, meaning only a
    /// preview is returned and no state is mutated.
    /// </summary>
    protected static bool IsDryRun(JsonElement arguments)
        => GetBool(arguments, "dryRun", required: false, defaultValue: true);

    /// <summary>
    /// Opens the repository, resolves the dryRun flag and delegates to the subclass implementation.
    /// </summary>
    protected sealed override Task<ToolResult> ExecuteCoreAsync(
        JsonElement arguments, CancellationToken cancellationToken)
    {
        // A fresh repository is created for every call; this class does not dispose it.
        var repo = RepositoryFactory();
        var dryRun = IsDryRun(arguments);
        return Task.FromResult(Execute(repo, arguments, dryRun));
    }

    /// <summary>Subclass logic entry point, called synchronously within a task.</summary>
    /// <param name="repo">Repository bound to the target database file.</param>
    /// <param name="arguments">Model-supplied JSON arguments.</param>
    /// <param name="dryRun">True when only a preview should be produced.</param>
    protected abstract ToolResult Execute(IPatchRepository repo, JsonElement arguments, bool dryRun);

    /// <summary>Returns a tool parameter schema followed by the shared dryRun flag.</summary>
    protected static IReadOnlyList<ToolParameter> WithDryRun(params ToolParameter[] parameters)
    {
        var list = new List<ToolParameter>(parameters.Length + 1);
        list.AddRange(parameters);
        list.Add(DryRunParameter);
        return list;
    }

    /// <summary>
    /// Serialises a payload to compact JSON and appends a nextAction instruction
    /// so the model knows to re-invoke the tool with dryRun:false to commit.
    /// </summary>
    protected static ToolResult JsonDryRun(object payload)
    {
        var json = JsonSerializer.Serialize(payload, DryRunSerializerOptions);
        // Splices nextAction into the top-level object by replacing its closing brace; a payload
        // that does not serialise to an object is returned unchanged.
        if (json.Length > 1 && json[json.Length - 1] == '}')
        {
            json = json[..^1]
                  + ",\"nextAction\":\"Preview only. To apply the change, call this tool again with dryRun:false and the same arguments.\"}";
        }

        return ToolResult.Success(json);
    }

    /// <summary>Dry-run parameter descriptor reused by every mutation tool.</summary>
    protected static ToolParameter DryRunParameter { get; } = new(
        name: "dryRun",
        type: ToolParameterType.Boolean,
        description:
        "If true, only preview the impact (count of affected rules) without making any changes. " +
        "Defaults to true for safety. Set to false to actually perform the operation.",
        required: false);

    /// <summary>
    /// Camel case applies to named properties; anonymous payload members already written in camel
    /// case keep their names.
    /// </summary>
    private static readonly JsonSerializerOptions DryRunSerializerOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
