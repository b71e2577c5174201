/*
 * Supplies canned argument sets for the AI tool test window, keyed by exact tool name. Each
 * ToolPreset pairs a dropdown label, which often states the result the run should give, with an
 * Args string of JSON that the window copies into its argument box as is. Most Args are
 * hand-escaped JSON literals; the script_compile presets instead wrap one of the three script
 * constants through BuildCompileArgs. Every call builds new lists, and a name that is not matched
 * returns an empty list.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace PrivaTor.Configuration.AI
{
    /// <summary>One selectable set of args for a tool, shown in the preset dropdown.</summary>
    class ToolPreset
    {
        /// <summary>
        /// Many labels end with the outcome the run is expected to give, so the tester can compare
        /// it against the result.
        /// </summary>
        public required string Label { get; init; }
        /// <summary>
        /// Raw JSON object text; it is parsed only when the window runs the tool, so malformed text
        /// surfaces there.
        /// </summary>
        public required string Args { get; init; }
    }

    /// <summary>
    /// The preset list for the tool test harness, keyed by tool name.
    /// </summary>
    static class ToolPresets
    {
        // Baseline module that should compile cleanly.
        private const string ValidScript = """
            using System;
            using System.Collections.Generic;
            using System.Linq;
            using System.Windows;
            using ObmeLor.Core;
            using ObmeLor.Clients;
            using ObmeLor.DynamicGrid;
            using ObmeLor.WPF;
            using Selnoto.Classes;
            using PrivaTor;

            public class Module
            {
                public DataModel Model { get; set; }

                public void BeforeLoad() { }

                public void CheckTables(List<string> tables) { }

                public bool Execute()
                {
                    MessageBox.Show("All Done!");
                    return true;
                }
            }
            """;

        // Execute() reads a field Job does not have - gives script_compile a
        // stable, repeatable error to test against.
        private const string BadColumnScript = """
            using System;
            using System.Collections.Generic;
            using System.Linq;
            using System.Windows;
            using ObmeLor.Core;
            using ObmeLor.Clients;
            using Selnoto.Classes;

            public class Module
            {
                public DataModel Model { get; set; }

                public void BeforeLoad() { }

                public void CheckTables(List<string> tables) { }

                public bool Execute()
                {
                    var job = new Job();
                    MessageBox.Show(job.JobNo);
                    return true;
                }
            }
            """;

        /// <summary>
        /// The method and class braces are left unclosed so the compile preset labelled as a syntax
        /// error gets input that cannot parse.
        /// </summary>
        private const string SyntaxErrorScript = """
            public class Module
            {
                public bool Execute()
                {
                    return true;

            """;

        /// <summary>
        /// Matching is ordinal and case-sensitive, so a tool registered under a different spelling
        /// falls to the default and shows no presets; a null name also reaches the default.
        /// </summary>
        public static List<ToolPreset> For(string toolName)
        {
            switch (toolName)
            {
                case "prs_schema":
                    return SchemaPresets();

                case "prs_api":
                    return ApiPresets();

                case "script_compile":
                    return CompilePresets();

                case "prs_examples":
                    return ExamplePresets();

                case "obmelor_query":
                    return QueryPresets();

                default:
                    return new List<ToolPreset>();
            }
        }

        /// <summary>
        /// Covers the describe, links and referencing modes, plus two inputs meant to fail: a mode
        /// the label calls removed and a plural entity name.
        /// </summary>
        private static List<ToolPreset> SchemaPresets()
        {
            return new List<ToolPreset>
            {
                new ToolPreset { Label = "error - removed \"list\" mode", Args = "{\n  \"mode\": \"list\"\n}" },
                new ToolPreset { Label = "describe Job - baseline size", Args = "{\n  \"mode\": \"describe\",\n  \"entity\": \"Job\"\n}" },
                new ToolPreset { Label = "describe Job - includeNested (expect a big jump)", Args = "{\n  \"mode\": \"describe\",\n  \"entity\": \"Job\",\n  \"includeNested\": true\n}" },
                new ToolPreset { Label = "describe Invoice - expect JobLink under \"deprecated\"", Args = "{\n  \"mode\": \"describe\",\n  \"entity\": \"Invoice\"\n}" },
                new ToolPreset { Label = "links Job - outgoing (Customer, JobStatus, ...)", Args = "{\n  \"mode\": \"links\",\n  \"entity\": \"Job\"\n}" },
                new ToolPreset { Label = "referencing Job - expect Invoice, Quote, JobScope", Args = "{\n  \"mode\": \"referencing\",\n  \"entity\": \"Job\"\n}" },
                new ToolPreset { Label = "error - plural name, expect a helpful message", Args = "{\n  \"mode\": \"describe\",\n  \"entity\": \"Invoices\"\n}" },
            };
        }

        /// <summary>
        /// Pairs a search with a describe for two helper types, then asks for a type name meant not
        /// to exist.
        /// </summary>
        private static List<ToolPreset> ApiPresets()
        {
            return new List<ToolPreset>
            {
                new ToolPreset { Label = "search \"Progress\"", Args = "{\n  \"mode\": \"search\",\n  \"search\": \"Progress\"\n}" },
                new ToolPreset { Label = "describe Progress - Show / Close / SetMessage", Args = "{\n  \"mode\": \"describe\",\n  \"type\": \"Progress\"\n}" },
                new ToolPreset { Label = "search \"Client\"", Args = "{\n  \"mode\": \"search\",\n  \"search\": \"Client\"\n}" },
                new ToolPreset { Label = "describe Client<T> - Query / Save / Delete", Args = "{\n  \"mode\": \"describe\",\n  \"type\": \"Client<T>\"\n}" },
                new ToolPreset { Label = "error - unknown type", Args = "{\n  \"mode\": \"describe\",\n  \"type\": \"NoSuchHelper\"\n}" },
            };
        }

        /// <summary>
        /// Each script goes through the same wrapper, so only the code differs between the three
        /// runs.
        /// </summary>
        private static List<ToolPreset> CompilePresets()
        {
            return new List<ToolPreset>
            {
                new ToolPreset { Label = "valid boilerplate - expect success = true", Args = BuildCompileArgs(ValidScript) },
                new ToolPreset { Label = "bad column name - expect CS1061", Args = BuildCompileArgs(BadColumnScript) },
                new ToolPreset { Label = "syntax error - expect a parse error", Args = BuildCompileArgs(SyntaxErrorScript) },
            };
        }

        /// <summary>
        /// Built with a serializer so quotes, backslashes and newlines in the
        /// script body come out correctly escaped - hand-writing a multi-line
        /// script with embedded double quotes into a C# raw string's JSON
        /// literal is far too error-prone to do inline.
        /// </summary>
        private static string BuildCompileArgs(string code)
        {
            // The compile tool's argument object carries the script under a single code key.
            var args = new Dictionary<string, object>
            {
                ["code"] = code,
            };
            var options = new JsonSerializerOptions { WriteIndented = true };
            return JsonSerializer.Serialize(args, options);
        }

        /// <summary>
        /// Two terms the examples are expected to match, and one that should
        /// return no hits and the fallback note.
        /// </summary>
        private static List<ToolPreset> ExamplePresets()
        {
            // Each Args holds only a search term; no other field is sent.
            return new List<ToolPreset>
            {
                new ToolPreset { Label = "search \"export csv\"", Args = "{\n  \"search\": \"export csv\"\n}" },
                new ToolPreset { Label = "search \"email\"", Args = "{\n  \"search\": \"email\"\n}" },
                new ToolPreset { Label = "no match - expect the fallback note", Args = "{\n  \"search\": \"zzzznotathing\"\n}" },
            };
        }

        private static List<ToolPreset> QueryPresets()
        {
            // listEntities takes no entity, while the Job query caps its rows through limit rather
            // than a filter, so its output depends on whatever data is current.
            return new List<ToolPreset>
            {
                new ToolPreset { Label = "listEntities", Args = "{\n  \"listEntities\": true\n}" },
                new ToolPreset { Label = "query Job - 5 rows (reads live data)", Args = "{\n  \"entity\": \"Job\",\n  \"limit\": 5\n}" },
            };
        }
    }
}
