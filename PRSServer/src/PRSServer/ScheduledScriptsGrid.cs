/*
 * A data grid of scheduled scripts whose Script column is hidden, with two image action columns.
 * One opens the script in an editor and the other opens a schedule form for the row's item. New
 * items start with a template that defines a Module class with a Data property and an Execute
 * method returning true.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using System;
using System.Windows.Media;
using Lucide = PRS.Shared.Lucide;

namespace PRSServer
{
    public class ScheduledScriptsGrid : DynamicDataGrid<ScheduledScript>
    {

        private const string DefaultScript = @"using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Windows;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Logging;
using Selnoto.Classes;

public class Module
{
    
    public Object Data { get; set; }
    
    public bool Execute()
    {
        return true;
    }
    
}";

        public ScheduledScriptsGrid()
        {
            HiddenColumns.Add(x => x.Script);
            ActionColumns.Add(new DynamicImageColumn(ScriptImage, ScriptAction));
            ActionColumns.Add(new DynamicImageColumn(ScheduleImage, ScheduleAction));
        }

        /// <summary>
        /// The base options are cleared so that add, edit and delete are the only options this grid
        /// turns on.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.Clear();
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
        }

        public override ScheduledScript CreateItem()
        {
            var item = base.CreateItem();
            item.Script = DefaultScript;
            return item;
        }

        /// <summary>
        /// Changes are saved both when the editor raises OnSave and when the dialog closes with
        /// true. Each path compares with the stored script first, so text already saved through
        /// OnSave is not saved again on close. The method returns false in every case.
        /// </summary>
        private bool ScriptAction(CoreRow? arg)
        {
            if (arg == null)
                return false;
            var script = LoadItem(arg);
            var editor = new ObmeLor.DynamicGrid.ScriptEditorWindow(script.Script, SyntaxLanguage.CSharp, "ScriptEditor");
            editor.OnSave += (e, args) => 
            {
                if (script.Script != editor.Script)
                {
                    script.Script = editor.Script;
                    SaveItem(script);
                }
            };
            var result = editor.ShowDialog();
            if (result == true)
            {
                if (script.Script != editor.Script)
                {
                    script.Script = editor.Script;
                    SaveItem(script);
                }
            }
            return false;
        }
        
        /// <summary>
        /// Opens the schedule form modally for the loaded item. The dialog result is not used and
        /// false is always returned.
        /// </summary>
        private bool ScheduleAction(CoreRow? arg)
        {
            if (arg == null)
                return false;
            var form = new PRS.Shared.ScheduleForm(LoadItem(arg));
            var result = form.ShowDialog();
            return false;
        }
        
        private ImageSource? ScriptImage(CoreRow? arg)
        {
            return Lucide.script;
        }
        
        private ImageSource? ScheduleImage(CoreRow? arg)
        {
            return Lucide.calendar;
        }

    }
}
