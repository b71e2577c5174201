/*
 * Settings for the CSV poster: the output file first offered in the save dialog, and a starter
 * script built for a given entity type.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Scripting;

namespace ObmeLor.Poster.CSV
{
    public class CSVPosterSettings : PosterSettings
    {
        /// <summary>
        /// Lets the editor accept a file name that does not exist yet.
        /// </summary>
        [FileNameEditor("CSV Files (*.csv)|*.csv", RequireExisting = false)]
        public string DefaultOutputFile { get; set; }

        public override string DefaultScript(Type TPostable)
        {
            var posterable = TPostable.Name;
            // Lower-cases the first letter to name the lambda and loop variable, so "Invoice"
            // becomes "invoice".
            var lower = posterable.Substring(0, 1).ToLower() + posterable[1..];
            var space = TPostable.Namespace;
            // With the $$ raw string, single braces stay literal C# and only double-braced parts
            // are filled in. The generated Module class supplies the Results property and the
            // BeforePost, Process and AfterPost methods that the engine calls by name on module
            // "Module". The column lambdas compile only if the entity has members with those
            // names.
            return $$"""

using {{space}};
using ObmeLor.Poster.CSV;
using ObmeLor.Core;
using System.Collections.Generic;

public class Module
{
    // Output Results for CSV
    public ICSVExport<{{posterable}}> Results { get; set; }

    // Customise 'model' before loading data. Return false if the post needs to be cancelled.
    public bool BeforePost(IDataModel<{{posterable}}> model)
    {
        return true;
    }

    public bool Process(IDataModel<{{posterable}}> model)
    {
        // Create new export object. You can use any object as your map,
        // but for simple cases just use {{posterable}}.
        var export = new CSVExport<{{posterable}}, {{posterable}}>();

        // Define the mapping from the fields of {{posterable}} to columns in the CSV file.
        export.DefineMapping(new()
        {
            new("ID", {{lower}} => {{lower}}.ID),
            new("Column1", {{lower}} => {{lower}}.Column1),
            new("Column2", {{lower}} => {{lower}}.Column2),
            new("Column3", {{lower}} => {{lower}}.Column3),
            // etc.
        });
        foreach(var {{lower}} in model.GetTable<{{posterable}}>().ToObjects<{{posterable}}>())
        {
            // Do processing
            
            // Add item to export
            export.AddSuccess({{lower}}, {{lower}});
        }

        Results = export; // Set result
        return true; // return true for success.
    }

    // Perform any post-processing. All the items of type '{{posterable}} will be saved after this function is called.
    public void AfterPost(IDataModel<{{posterable}}> model)
    {
    }
}
""";
        }

    }
}
