/*
 * Lists the report templates for one data model and section, and adds row buttons to import,
 * export, script and design each template. The host sets DataModel, Section and Populate before
 * the grid refreshes. Reload filters on DataModel and Section, and CreateItem gives new templates
 * the same values so they stay in the list. The import, export and design handlers fetch the
 * template by ID into SelectedTemplate before acting, while the script handler works from the row
 * and saves the edited script back.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using static ObmeLor.Core.Reports.ReportTemplate;

namespace ObmeLor.Wpf.Reports
{
    public class ReportGrid : DynamicDataGrid<ReportTemplate>
    {
        /// <summary>
        /// Set by the export, import and design handlers to the template they last fetched; each
        /// click overwrites it.
        /// </summary>
        private ReportTemplate SelectedTemplate;
        public ReportGrid()
        {
            
        }

        protected override void Init()
        {
            base.Init();
            // Import and export go at the start of the row; the script and design columns use the
            // default position.
            ActionColumns.Add(new DynamicImageColumn(Lucide.folder_open, ImportClick)
            {
                Position = DynamicActionColumnPosition.Start
            });
            ActionColumns.Add(new DynamicImageColumn(Lucide.save, ExportClick)
            {
                Position = DynamicActionColumnPosition.Start
            });
            // Uses an image callback rather than a fixed icon, so RDL templates show no script
            // icon.
            ActionColumns.Add(new DynamicImageColumn(ScriptImage, ScriptClick));

            ActionColumns.Add(new DynamicImageColumn(Lucide.pencil, DesignClick));
            
            HiddenColumns.Add(x => x.IsRDL);
            HiddenColumns.Add(x => x.Script);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.SelectColumns = true;
            options.RecordCount = true;
            options.ShowHelp = true;
        }
        
        #region Variables

        public DataModel DataModel { get; set; }

        public string Section { get; set; }

        public bool Populate { get; set; }

        /// <summary>
        /// Edits the template's C# script in a modal editor and saves it only when the dialog
        /// returns true; a cancelled dialog or a null row returns false and saves nothing.
        /// </summary>
        private bool ScriptClick(CoreRow arg)
        {
            if (arg != null)
            {
                var template = arg.ToObject<ReportTemplate>();
                string code = template.Script;
                if (string.IsNullOrWhiteSpace(code))
                {
                    // An empty or whitespace-only script is replaced by DefaultScriptTemplate,
                    // formatted with the last dot-separated part of the DataModel's runtime type
                    // name, so a type named SalesModel yields SalesModel.
                    code = string.Format(DefaultScriptTemplate, DataModel.GetType().Name.Split('.').Last());
                }
                var window = new ScriptEditorWindow(code, SyntaxLanguage.CSharp, "ScriptEditor");
                if (window.ShowDialog() ?? false)
                {
                    template.Script = window.Script;
                    new Client<ReportTemplate>().Save(template, "Updated Script");
                    return true;
                }
            }
            return false;
        }

        

        /// <summary>
        /// Picks the script column's icon: a null row and non-RDL templates get the pen icon, while
        /// RDL templates return null so no icon shows.
        /// </summary>
        private ImageSource ScriptImage(CoreRow arg)
        {
            if (arg != null)
            {
                bool isRdl = arg.Get<ReportTemplate, bool>(x => x.IsRDL, true);
                if (!isRdl)
                {
                    return Lucide.square_pen;
                }
            }
            else
            {
                return Lucide.square_pen;
            }
            return null;
        }

        #endregion
        
        protected override DynamicGridColumns LoadColumns()
        {
            var columns = new DynamicGridColumns<ReportTemplate>();
            columns.Add(x => x.Name, 0, null, null, null);
            columns.Add(x => x.Visible, 50, null, null, Alignment.Center);
            return columns;
        }

        /// <summary>
        /// Adds a filter on DataModel.Name and Section to the criteria the base grid built, so only
        /// this model's and section's templates are fetched; DataModel must be set before any
        /// refresh, since DataModel.Name is read here.
        /// </summary>
        protected override void Reload(Filters<ReportTemplate> criteria, Columns<ReportTemplate> columns, ref SortOrder<ReportTemplate> sort, System.Threading.CancellationToken token,
            Action<CoreTable, Exception> action)
        {
            criteria.Add(
                Filter<ReportTemplate>.Where(x => x.DataModel).IsEqualTo(DataModel.Name)
                    .And(x => x.Section).IsEqualTo(Section)
            );
            base.Reload(criteria, columns, ref sort, token, action);
        }
        
        /// <summary>
        /// Opens a generic editor for the item's runtime type with the item as its only record; the
        /// item must be a BaseObject for the cast, and the result is true only when the dialog is
        /// confirmed.
        /// </summary>
        private bool ReportGrid_OnEditItem(object sender, object item)
        {
            var editor = new DynamicEditorForm(item.GetType());
            editor.Items = new[] { (BaseObject)item };
            return editor.ShowDialog() ?? false;
        }


        /// <summary>
        /// Fetches the stored template by ID, then writes its RDL text to the file the user picks;
        /// a missing template is logged and nothing is written.
        /// </summary>
        private bool ExportClick(CoreRow row)
        {
            if (row != null)
            {
                var ID = row.Get<ReportTemplate, Guid>(x => x.ID);
                SelectedTemplate = new Client<ReportTemplate>().Load(
                    Filter<ReportTemplate>.Where(x => x.ID).IsEqualTo(ID)
                ).FirstOrDefault();
                if (SelectedTemplate == null)
                {
                    Logger.Send(LogType.Error, "", $"Report Template {ID} does not exist!");
                    return false;
                }

                var window = new Microsoft.Win32.SaveFileDialog()
                {
                    Filter = "RDL Files|*.rdl",
                };
                if (window.ShowDialog() ?? false)
                {
                    System.IO.File.WriteAllText(window.FileName, SelectedTemplate.RDL);

                }
            }

            return false;
        }
        
        /// <summary>
        /// Asks for the file first and only then fetches the template, so cancelling makes no
        /// server call; the file's text replaces the RDL and is saved with a note naming the source
        /// file.
        /// </summary>
        private bool ImportClick(CoreRow row)
        {
            if (row != null)
            {
                var ID = row.Get<ReportTemplate, Guid>(x => x.ID);
                
                var window = new Microsoft.Win32.OpenFileDialog()
                {
                    Filter = "RDL Files|*.rdl",
                };
                if (window.ShowDialog() ?? false)
                {
                    SelectedTemplate = new Client<ReportTemplate>().Load(
                        Filter<ReportTemplate>.Where(x => x.ID).IsEqualTo(ID)
                    ).FirstOrDefault();
                    if (SelectedTemplate == null)
                    {
                        Logger.Send(LogType.Error, "", $"Report Template {ID} does not exist!");
                        return false;
                    }

                    SelectedTemplate.RDL = System.IO.File.ReadAllText(window.FileName);
                    new Client<ReportTemplate>().Save(SelectedTemplate, "Imported from " + window.FileName);
                }
            }
            return false;
        }
        
        /// <summary>
        /// Loads the template by ID and passes it, with the grid's DataModel and Populate flag, to
        /// ReportUtils.DesignReport.
        /// </summary>
        private bool DesignClick(CoreRow row)
        {
            if (row != null)
            {
                var ID = row.Get<ReportTemplate, Guid>(x => x.ID);
                SelectedTemplate = new Client<ReportTemplate>().Load(
                    Filter<ReportTemplate>.Where(x => x.ID).IsEqualTo(ID)
                    ).FirstOrDefault();
                if (SelectedTemplate == null)
                {
                    Logger.Send(LogType.Error, "", $"Report Template {ID} does not exist!");
                    return false;
                }

                ReportUtils.DesignReport(SelectedTemplate, DataModel, Populate, null);
            }
            
            return false;
        }
        
        /// <summary>
        /// Gives new templates this grid's DataModel and Section so they match the Reload filter.
        /// </summary>
        public override ReportTemplate CreateItem()
        {
            var item = base.CreateItem();
            item.DataModel = DataModel.Name;
            item.Section = Section;
            item.Name = "Untitled Report";
            return item;
        }
    }
}
