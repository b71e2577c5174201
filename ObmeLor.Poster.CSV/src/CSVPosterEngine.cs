/*
 * Runs a CSV post for one entity type. Each stage (before, process, after) goes either to a
 * compiled script taken from the settings or, when scripting is off or the script is blank, to the
 * configured poster. Processing produces an export, the user then picks a file in a save dialog,
 * and the export's rows are written using its class map. The script is compiled once and reused by
 * later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Scripting;
using System.Reflection;

namespace ObmeLor.Poster.CSV
{
    using System;
    using System.Globalization;
    using System.IO;
    using CsvHelper;

    public class CSVPosterEngine<TPostable> : PosterEngine<TPostable, ICSVPoster<TPostable>, CSVPosterSettings>
        where TPostable: Entity, IPostable, IRemotable, IPersistent, new() 
    {

        private ScriptDocument? _script;
        /// <summary>
        /// Needed because a null _script cannot distinguish "not checked yet" from "no script
        /// configured".
        /// </summary>
        private bool _hasCheckedScript = false;

        private ScriptDocument? GetScriptDocument()
        {
            if (_hasCheckedScript) return _script;

            var settings = this.GetSettings();

            if (settings.ScriptEnabled && !string.IsNullOrWhiteSpace(settings.Script))
            {
                var script = new ScriptDocument(settings.Script);
                // The script's Process is expected to set Results, and DoProcess reads it back
                // afterwards.
                script.Properties.Add(new ScriptProperty("Results", null));
                // On a compile failure the flag stays false, so the next call tries to compile
                // again.
                if (!script.Compile())
                    throw new Exception("Script failed to compile!");

                _script = script;
            }
            else _script = null;
            _hasCheckedScript = true;
            return _script;
        }

        public override bool BeforePost(IDataModel<TPostable> model)
        {
            var script = GetScriptDocument();
            if (script is not null)
                return script.Execute("Module", "BeforePost", [model]);
            return Poster!.BeforePost(model);
        }

        protected override IPostResult<TPostable> DoProcess(IDataModel<TPostable> model)
        {
            CSVPosterSettings settings = GetSettings();

            ICSVExport<TPostable> result;

            var script = GetScriptDocument();
            if(script is not null)
            {
                if(!script.Execute("Module", "Process", [model]))
                    throw new Exception("Post Failed.");

                var _results = script.GetValue("Results");

                // Both a null value and an object of the wrong type end up in this exception.
                result = _results as ICSVExport<TPostable> ?? throw new Exception($"Script 'Results' property expected to be ICSVExport<{typeof(TPostable)}>, got {_results}");
            }
            else
            {
                result = Poster!.Process(model);
            }

            var dlg = new Microsoft.Win32.SaveFileDialog()
            {
                FileName = settings.DefaultOutputFile,
                Filter = "CSV Files (*.csv)|*.csv",
            };

            if (dlg.ShowDialog().GetValueOrDefault())
            {
                using (var writer = new StreamWriter(dlg.FileName))
                using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false))
                {
                    csv.Context.RegisterClassMap(result.ClassMap.ClassMap);
                    // Rows are typed only by result.Type at run time, so the generic WriteRecords
                    // overload is picked by reflection and closed over that type.
                    typeof(CsvWriter).GetMethods()
                        .Where(x => x.Name == "WriteRecords" && x.GetGenericArguments().Length == 1)
                        .First()
                        .MakeGenericMethod(result.Type)
                        .Invoke(csv, [result.Records]);
                    return result;
                }
            }
            // Reached when the user cancels the dialog or it returns no result.
            throw new ObmeLor.Core.Postable.PostCancelledException();
        }

        public override void AfterPost(IDataModel<TPostable> model, IPostResult<TPostable> result)
        {
            var script = GetScriptDocument();
            if (script is not null)
                script.Execute("Module", "AfterPost", [model]);
            else
                Poster!.AfterPost(model, result);
        }
    }
}
