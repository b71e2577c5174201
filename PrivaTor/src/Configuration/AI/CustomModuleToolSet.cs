/*
 * Builds the tool list for an AI session and supplies the example search behind the examples tool.
 * The compile tool is a single instance exposed through CompileTool, so the session can signal
 * each turn on the same object it hands to the model. SearchExamples loads custom modules with a
 * non-blank script and scores them against the query's terms, section and data model. It returns
 * the highest scorers up to the query's limit, or nothing when the user lacks the
 * customise-modules permission.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.Clients;
using Selnoto.Classes;
using Weave.AI.Tools;

namespace PrivaTor.Configuration.AI;

internal class CustomModuleToolSet
{
    private readonly string _section;
    private readonly DataModel? _dataModel;

    public ScriptCompileTool CompileTool { get; }

    public CustomModuleToolSet(string section, DataModel? dataModel)
    {
        _section    = section;
        _dataModel  = dataModel;
        CompileTool = new ScriptCompileTool(4);
    }

    public IReadOnlyList<LlmTool> Create()
    {
        // A missing data model reaches the examples tool as an empty name.
        var currentDataModel = _dataModel?.Name ?? "";

        return new List<LlmTool>
        {
            EntitySchemaTool.Create(),
            ApiReferenceTool.Create(),
            CustomModuleExamplesTool.Create(SearchExamples,
                _section, currentDataModel),
            CompileTool.Tool,
        };
    }

    public IReadOnlyList<ScriptExample> SearchExamples(ScriptExampleQuery query)
    {
        // The permission check runs before any query, so an unauthorised user never loads module
        // scripts.
        if (!Security.IsAllowed<CanCustomiseModules>())
            return Array.Empty<ScriptExample>();

        var columns = Columns.None<CustomModule>()
            .Add(x => x.Name)
            .Add(x => x.Section)
            .Add(x => x.DataModel)
            .Add(x => x.Script);

        // Rows carry only the four listed columns; modules with a blank script are dropped before
        // scoring.
        var result   = new Client<CustomModule>().Query(null, columns, null, null);
        var candidates = new List<CustomModule>();

        foreach (var row in result.Rows)
        {
            var module = row.ToObject<CustomModule>();

            if (string.IsNullOrWhiteSpace(module.Script))
                continue;

            candidates.Add(module);
        }

        var scored = ScoreCandidates(candidates, query);
        // Sorts descending by score; List.Sort is not stable, so modules with equal scores come
        // back in no fixed order.
        scored.Sort((left, right) => right.Score.CompareTo(left.Score));

        var examples = new List<ScriptExample>();
        foreach (var entry in scored)
        {
            // Because the list is sorted descending, the first zero score means every later one is
            // zero, so the loop can stop; a query with no usable terms scores all modules 0 and
            // returns nothing.
            if (entry.Score <= 0)
                break;

            // A Limit of zero or less returns an empty list.
            if (examples.Count >= query.Limit)
                break;

            examples.Add(new ScriptExample
            {
                Name      = entry.Module.Name,
                Section   = entry.Module.Section,
                DataModel = entry.Module.DataModel,
                Script    = entry.Module.Script,
            });
        }

        return examples;
    }

    private List<ScoredModule> ScoreCandidates(
        List<CustomModule> candidates, ScriptExampleQuery query)
    {
        var terms  = SplitSearchTerms(query.Search);
        var scored = new List<ScoredModule>();

        foreach (var module in candidates)
        {
            var score = ScoreModule(module, terms, query);
            scored.Add(new ScoredModule { Module = module, Score = score });
        }

        return scored;
    }

    /// <summary>
    /// Each term adds 10 if found in the name, otherwise 3 if found in the script. Matching section
    /// and data model add 5 each, but only once some term has matched. Example: terms invoice and
    /// email, name contains invoice, script contains email, same section: 10 + 3 + 5 = 18.
    /// </summary>
    private int ScoreModule(CustomModule module, List<string> terms, ScriptExampleQuery query)
    {
        var score = 0;

        foreach (var term in terms)
        {
            if (ContainsTerm(module.Name, term))
            {
                score += 10;
            }
            else if (ContainsTerm(module.Script, term))
            {
                score += 3;
            }
        }

        if (score == 0)
            return 0;

        if (!string.IsNullOrEmpty(query.Section)
            && string.Equals(module.Section, query.Section, StringComparison.OrdinalIgnoreCase))
            score += 5;

        if (!string.IsNullOrEmpty(query.DataModel)
            && string.Equals(module.DataModel, query.DataModel, StringComparison.OrdinalIgnoreCase))
            score += 5;

        return score;
    }

    private List<string> SplitSearchTerms(string search)
    {
        var result = new List<string>();

        if (string.IsNullOrWhiteSpace(search))
            return result;

        // Splits on space, comma and semicolon and drops terms under two characters, so "a, pdf;x"
        // yields only pdf; repeated words are kept and each counts toward the score.
        var words = search.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var word in words)
        {
            var trimmed = word.Trim();

            if (trimmed.Length < 2)
                continue;

            result.Add(trimmed);
        }

        return result;
    }

    private bool ContainsTerm(string text, string term)
    {
        if (string.IsNullOrEmpty(text))
            return false;

        // Case-insensitive substring match, so a term also matches inside longer words.
        return text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private class ScoredModule
    {
        public required CustomModule Module { get; init; }
        public required int          Score  { get; init; }
    }
}
