/*
 * Renders a Scriban template string against a data model, exposing each model table as a global
 * list of typed row objects plus a string.to_base64 helper, and returning the rendered text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Clients;
using ObmeLor.Core;
using Scriban;
using Scriban.Runtime;

namespace PrivaTor
{
    public static class DataModelUtils
    {
        public static string ParseTemplate(DataModel model, string data)
        {
            // Blank or whitespace-only templates short-circuit to an empty string without parsing.
            if(string.IsNullOrWhiteSpace(data))
                return "";
            var template = Template.Parse(data);
            if (template.HasErrors)
            {
                // All parse messages are joined with newlines into one exception, so nothing is
                // rendered from a faulty template.
                throw new Exception(string.Join("\n", template.Messages));
            }

            var context = new TemplateContext();
            // Keeps member names exactly as declared instead of Scriban's default snake_case
            // renaming, so templates refer to properties by their C# names.
            context.MemberRenamer = member => member.Name;
            var globals = new ScriptObject();

            globals.Import("string.to_base64", new Func<byte[], string>(b => Convert.ToBase64String(b)));
            foreach (var (name, table) in model.ModelTables)
            {
                var items = new List<object>();
                // Tables without a Type still get a global, but it is an empty list.
                if (table.Type != null)
                {
                    foreach (var row in table.Table.Rows)
                    {
                        items.Add(row.ToObject(table.Type));
                    }
                }

                globals.Add(name, items);
            }
            
            context.PushGlobal(globals);
            
            return template.Render(context);
        }
    }
}
