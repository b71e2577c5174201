/*
 * Lists and edits CustomModule records for one Section and one DataModel name, inside a window
 * that hosts the grid. The caller sets Section and DataModel on the window before it loads.
 * Window_Loaded copies them into the grid and refreshes it. Reload then filters by both values,
 * and CreateItem stamps the same values onto new records, so a new module appears in the filtered
 * list. Scripts can be edited in two ways: from the row's script action column in a modal
 * ScriptEditorWindow, or from the Script editor control in the item editor. Both ways open the
 * reference window and the AI panel with the grid's Section and DataModel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;
using PRS.Shared;
using ObmeLor.Clients;

namespace PrivaTor.Configuration
{
    /// <summary>
    /// Section and DataModel must be set before the first Reload or CreateItem, because both read
    /// them.
    /// </summary>
    internal class CustomModuleGrid : DynamicDataGrid<CustomModule>, ISpecificGrid
    {

        public string Section { get; set; }
        public DataModel DataModel { get; set; }

        protected override void Init()
        {
            base.Init();
            ActionColumns.Add(new DynamicScheduleEditorColumn<CustomModule>() { Position = DynamicActionColumnPosition.Start });
            HiddenColumns.Add(x => x.ActiveSchedules);

            HiddenColumns.Add(x => x.Section);
            // Script is hidden as a column because it is edited through the script action column
            // added below.
            HiddenColumns.Add(x => x.Script);
            // Clicking the image calls EditScript with that row, or with null when there is no
            // row.
            ActionColumns.Add(new DynamicImageColumn(Lucide.script, EditScript));
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        /// <summary>
        /// Returns true only when the user confirmed the editor and the changed module was saved. A
        /// missing row, or a cancelled or closed editor, returns false and saves nothing.
        /// </summary>
        bool EditScript(CoreRow? arg)
        {
            if (arg is null)
            {
                MessageBox.Show("Please select a module first");
                return false;
            }

            var module = arg.ToObject<CustomModule>();
            var contents = module.Script;
            var editor = new ScriptEditorWindow(contents, SyntaxLanguage.CSharp, "ScriptEditor");
            // These lambdas capture this editor, so the reference window is owned by it and the AI
            // panel reads and writes its script.
            editor.ToolWindow = () => ShowToolWindow(editor);
            editor.AiPanel = () => CreateAiPanel(editor);
            // ShowDialog returns bool?, so only an explicit true saves. Both false and null leave
            // the record as it was.
            if (editor.ShowDialog() == true)
            {
                module.Script = editor.Script;
                // The whole module object from the row is saved, with only Script replaced.
                new Client<CustomModule>().Save(module, "Updated by User");
                return true;
            }
            return false;
        }

        protected override void OnCreateEditorControl(string column, BaseEditor editor, IDynamicEditorControl control)
        {
            base.OnCreateEditorControl(column, editor, control);
            // Only the Script column's editor control gets the tool window and AI panel wiring.
            // Every other column keeps the base behaviour.
            if (!String.Equals(column, nameof(CustomModule.Script)))
                return;
            if (control is not ScriptEditorControl script)
                return;
            // Both method groups take the ScriptEditorWindow the control passes in, matching the
            // lambdas used in EditScript.
            script.ToolWindow = ShowToolWindow;
            script.AiPanel = CreateAiPanel;
        }

        /// <summary>Opens the custom-module reference window as an owned, non-modal window
        /// of the script editor.</summary>
        void ShowToolWindow(ScriptEditorWindow editor)
        {
            var window = new AI.ToolWindow(Section, DataModel);
            window.Owner = editor;
            window.Show();
        }

        /// <summary>
        /// The panel works through the editor's Script property, so a script written by the
        /// assistant replaces the whole editor content.
        /// </summary>
        FrameworkElement CreateAiPanel(ScriptEditorWindow editor) =>
            new AI.ScriptAssistantPanel(
                Section,
                DataModel,
                readScript: () => editor.Script,
                writeScript: script => editor.Script = script);

        protected override void Reload(Filters<CustomModule> criteria, Columns<CustomModule> columns, ref SortOrder<CustomModule> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Any sort passed in is replaced, so the list is always ordered by Name.
            sort = new SortOrder<CustomModule>(r => r.Name);
            // A null DataModel is matched as an empty name. For example, with Section "Jobs" and
            // DataModel null, only modules whose Section is "Jobs" and whose DataModel is "" are
            // listed.
            criteria.Add(Filter<CustomModule>.Where(x => x.Section).IsEqualTo(Section).And(x => x.DataModel).IsEqualTo(DataModel?.Name ?? ""));
            base.Reload(criteria, columns, ref sort, token, action);

        }

        public override CustomModule CreateItem()
        {
            var result = base.CreateItem();
            result.Section = Section;
            // This uses the same empty-name fallback as Reload, so that a record created with no
            // DataModel still passes the Reload filter.
            result.DataModel = DataModel?.Name ?? "";
            // A new module starts with a template in the Module shape the host expects, with
            // Model, BeforeLoad, CheckTables and Execute. Doubled quotes in this verbatim string
            // become single quotes in the script.
            result.Script =
@"using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.Logging;
using ObmeLor.WPF;
using Selnoto.Classes;
using PrivaTor;

public class Module
{
    
    public DataModel Model { get; set; }
    
    public void BeforeLoad(){
        // Code to customise Model here
    }

    public void CheckTables(List<string> tables){
        // Customise tables of Model.
    }
    
    public bool Execute()
    {
        Progress.Show(""Custom Module Script"");
        try
        {
            
            // Enter your code here
            
            Progress.Close();
        }
        catch (Exception e)
        {
            Progress.Close();
            MessageBox.Show(e.Message);
        }
        MessageBox.Show(""All Done!"");
        return true;
    }
    
}";
            return result;
        }

    }

    public partial class CustomModuleManager : ThemableWindow
    {

        CustomModuleGrid grid;

        private string? _sectionDisplay;

        public CustomModuleManager()
        {
            InitializeComponent();
            grid = new CustomModuleGrid()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(5)
            };
            this.AddChild(grid);
        }

        public string? Section { get; set; }
        public string SectionDisplay
        {
            // When no display text has been set, Section is shown in its place.
            [return: NotNull]
            get => _sectionDisplay ?? Section!;
            set => _sectionDisplay = value;
        }

        public DataModel? DataModel { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs when the window loads, so Section and DataModel set after that point never
            // reach the grid.
            Title = "Custom Modules - " + SectionDisplay;
            grid.DataModel = DataModel;
            grid.Section = Section;
            // The refresh comes after both values are copied, so the first Reload already filters
            // by them.
            grid.Refresh(true, true);
        }
    }
}
