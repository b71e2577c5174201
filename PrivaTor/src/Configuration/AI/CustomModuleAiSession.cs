/*
 * Assembles the message list sent to a language model for editing a custom module script, and
 * keeps the running conversation between requests. A caller starts a turn with BeginTurn, sends
 * the output of BuildRequest together with Tools, then records the reply with CompleteTurn.
 * BuildRequest puts three system messages ahead of the stored conversation: a static prompt with
 * the entity name catalog, a per-screen context with the screen's tables and resolved schemas, and
 * the editor state. Only the first two are marked as cache boundaries. Reset drops the history but
 * keeps the tool set built in the constructor.
 */
using System.Collections.Generic;
using System.Text;
using ObmeLor.Core;
using Selnoto.Classes;
using Weave.AI;
using Weave.AI.Tools;

namespace PrivaTor.Configuration.AI;

internal class CustomModuleAiSession
{
    private readonly string _section;
    private readonly DataModel? _dataModel;
    private readonly CustomModuleToolSet _toolSet;
    private readonly IReadOnlyList<LlmTool> _tools;
    
    /// <summary>
    /// Column cap passed to the schema builder for each entity listed in the screen schema block.
    /// </summary>
    private const int MaxColumnsPerEntity = 150;

    /// <summary>
    /// Holds only user and assistant messages; the system messages are rebuilt on every
    /// BuildRequest and never stored here.
    /// </summary>
    private readonly List<ChatMessage> _conversation = new List<ChatMessage>();

    public CustomModuleAiSession(string section, DataModel? dataModel)
    {
        _section = section;
        _dataModel = dataModel;
        _toolSet = new CustomModuleToolSet(section, dataModel);
        _tools = _toolSet.Create();
    }

    public IReadOnlyList<LlmTool> Tools => _tools;

    public void BeginTurn(string prompt)
    {
        // The compile tool is told a new turn has started before the user's prompt is recorded, so
        // this should run once per prompt, before BuildRequest.
        _toolSet.CompileTool.BeginTurn();
        _conversation.Add(new ChatMessage(ChatRole.User, prompt));
    }

    public void CompleteTurn(string assistantText)
    {
        // Null or empty replies are not stored, so the history can end up with two user messages
        // in a row.
        if (string.IsNullOrEmpty(assistantText))
            return;

        _conversation.Add(new ChatMessage(ChatRole.Assistant, assistantText));
    }

    public void Reset()
    {
        // Only the history is cleared; the tool set and its compile tool are not recreated.
        _conversation.Clear();
    }

    public IReadOnlyList<ChatMessage> BuildRequest(string currentScript)
    {
        var request = new List<ChatMessage>
        {
            // Boundary falls after the static block: system prompt and catalog.
            new(ChatRole.System, BuildStaticPrompt()) { CacheBoundary = true }
        };

        // Per screen rather than per session, so a second dialog open on a different screen
        // re-primes the cache with its own block instead of reusing the first screen's
        // schemas.  Distinct screens share the prefix up to the static block.
        request.Add(new ChatMessage(ChatRole.System, BuildScreenContext()) { CacheBoundary = true });

        // Everything after the second boundary is volatile: it changes on most turns, so none
        // of it is worth caching.
        request.Add(new ChatMessage(ChatRole.System, BuildEditorState(currentScript)));

        // Stored turns follow the three system messages in the order they were added.
        foreach (var message in _conversation)
            request.Add(message);

        return request;
    }

    private static string BuildStaticPrompt()
    {
        var prompt = CustomModuleAiPrompt.Text;
        var catalog = EntityNameCatalog.BuildNameSection();

        var builder = new StringBuilder();
        builder.AppendLine(prompt);
        builder.AppendLine();
        builder.Append(catalog);

        return builder.ToString();
    }

    private void AppendScreenSchema(StringBuilder builder)
    {
        if (_dataModel is null)
            return;

        // Nothing is appended when no table resolves to an allowed entity type, so the schema
        // heading never appears without content.
        var entityTypes = ResolveEntityTypes(_dataModel.TableNames);
        if (entityTypes.Count == 0)
            return;

        var schema = EntityNameCatalog.BuildSchemaSection(entityTypes, MaxColumnsPerEntity);

        builder.AppendLine();
        builder.AppendLine("## Schema of the entities on this screen");
        builder.AppendLine();
        builder.AppendLine("These are already resolved - use them directly and do NOT call prs_schema for them. Format is Name:Type. Obsolete columns are omitted.");
        builder.AppendLine();
        builder.AppendLine(schema);
    }

    /// <summary>
    /// Keeps the first occurrence of each type, so two table names resolving to the same entity
    /// list its schema once; unresolved names and blocked entities are skipped.
    /// </summary>
    private List<System.Type> ResolveEntityTypes(IEnumerable<string> tableNames)
    {
        var seen = new HashSet<System.Type>();
        var result = new List<System.Type>();

        foreach (var tableName in tableNames)
        {
            var type = ResolveTableName(tableName);
            if (type is null)
                continue;

            if (EntitySchemaTool.IsBlockedEntity(type))
                continue;

            if (seen.Add(type))
                result.Add(type);
        }

        return result;
    }

    private static System.Type? ResolveTableName(string tableName)
    {
        // Screen tables are database tables - Client_Address, COM_Member, Prs_Job.  Resolve
        // the table name first, then the entity name with its prefix stripped off the front.
        var byDataModel = EntityNameCatalog.Resolve(tableName);
        if (byDataModel is not null)
            return byDataModel;

        // Example: if Client_Address does not resolve directly, the last underscore is at index 6
        // and Address is tried; a name with no underscore, or one ending in an underscore, gives
        // null.
        var underscore = tableName.LastIndexOf('_');
        if (underscore < 0 || underscore == tableName.Length - 1)
            return null;

        return EntityNameCatalog.Resolve(tableName[(underscore + 1)..]);
    }

    private string BuildScreenContext()
    {
        var builder = new StringBuilder();

        builder.AppendLine("## Current context");
        builder.AppendLine();
        builder.AppendLine($"Section:   {_section}");
        builder.AppendLine($"DataModel: {_dataModel?.Name ?? "(none)"}");

        if (_dataModel is not null)
        {
            var available = string.Join(", ", _dataModel.TableNames);
            var loaded = string.Join(", ", _dataModel.DefaultTableNames);

            builder.AppendLine($"Tables available to the model: {available}");
            builder.AppendLine($"Tables loaded by default:      {loaded}");
            builder.AppendLine();
            builder.AppendLine("The tables loaded by default are already filtered to the records the user selected on this screen. Read them with Model.GetTable<TEntity>() for the rows themselves, or Model.ExtractValues<TEntity, TValue>(x => x.Column) for a single column. A table listed as available but not loaded by default comes back empty until CheckTables asks for it.");

            // Schemas are only added when a data model exists; AppendScreenSchema repeats that
            // null check.
            AppendScreenSchema(builder);
        }

        return builder.ToString();
    }

    private static string BuildEditorState(string currentScript)
    {
        var builder = new StringBuilder();

        builder.AppendLine("## Script currently in the editor");
        builder.AppendLine();
        builder.AppendLine("```csharp");
        // A null, empty or whitespace-only script is shown as a placeholder comment so the fenced
        // block is never blank.
        builder.AppendLine(string.IsNullOrWhiteSpace(currentScript) ? "// (empty)" : currentScript);
        builder.AppendLine("```");
        builder.AppendLine();
        builder.AppendLine("## Language");
        builder.AppendLine();
        builder.AppendLine("Reply in the same language the user writes in.  Never answer in a language the user has not used. Code, identifiers and C# keywords always stay in English.");

        return builder.ToString();
    }
}
