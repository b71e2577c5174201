/*
 * Report plumbing for FastReport on WPF. It registers installed printers and the custom report
 * objects, and builds a Report from a template's XML plus a DataModel. Building the Report narrows
 * the columns to load, runs the template script's Init step, loads the model, runs its Populate
 * step, flattens rich-text HTML, registers the DataSet and toggles columns, tables and relations.
 * The preview, designer and PDF paths all start from that setup, and CompressPDF can shrink a
 * PDF's images afterwards. The menu helpers query the visible templates for a model and section
 * and add a menu entry for each, plus a manager entry when design is allowed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using FastReport;
using FastReport.Data;
using FastReport.Export;
using FastReport.Export.Email;
using FastReport.Export.Pdf;
using FastReport.Utils;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.Dxf;
using ObmeLor.Logging;
using ObmeLor.Scripting;
using ObmeLor.Wpf.Reports.CustomObjects;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;
using Syncfusion.PdfToImageConverter;
using Column = FastReport.Data.Column;
using DataSet = System.Data.DataSet;
using XmlDocument = System.Xml.XmlDocument;

namespace ObmeLor.Wpf.Reports;

[LibraryInitializer]
public static class ReportUtils
{
    public static void RegisterClasses()
    {
        // Printers are registered at once on the calling thread; the custom objects below are
        // queued to the WPF dispatcher asynchronously, and are not registered at all when there is
        // no current Application.
        foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
        {
            ReportPrinters.Register(printer);
        }
        
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            RegisteredObjects.Add(typeof(MultiImageObject), "ReportPage", Resources.multi_image, "Multi-Image",
                0, false);
            RegisteredObjects.Add(typeof(MultiSignatureObject), "ReportPage", Resources.signature, "Multi-Signature",
                0, false);
            RegisteredObjects.Add(typeof(HTMLView), "ReportPage", Resources.view, "HTML",
                0, false);
        });
    }

    /// <summary>
    /// Opens a maximised, non-modal preview window, and refuses RDL templates with a message
    /// instead.
    /// </summary>
    public static void PreviewReport(ReportTemplate template, DataModel data, bool printandclose = false, bool allowdesigner = false)
    {
        if (template.IsRDL)
        {
            MessageBox.Show("RDL Reports are no longer supported!");
            return;
        }
        PreviewWindow window = new PreviewWindow(template, data)
        {
            AllowDesign = allowdesigner,
            Title = $"Report Preview - {template.Name}",
            Height = 800,
            Width = 1200,
            WindowState = WindowState.Maximized,
        };
        window.Show();
    }
    
    /// <summary>
    /// Steps run in a fixed order: column selection, script Init, model load, script Populate,
    /// DataSet conversion, rich-text downgrade, data registration, then column and table enabling.
    /// The column choices are therefore already on each model table when LoadModel runs, and the
    /// Populate step sees the loaded data.
    /// </summary>
    public static Report SetupReport(ReportTemplate template, DataModel data, bool repopulate)
    {
        // A null template or a blank RDL gives an empty layout, which also switches the code onto
        // the DefaultTables paths below.
        string xml = (template != null ? string.IsNullOrWhiteSpace(template.RDL) ? "" : template.RDL : "");
        List<string> sections = new List<string>();

        if (!string.IsNullOrWhiteSpace(xml))
        {
            XmlDocument document = new XmlDocument();
            document.LoadString(xml, null);
            // Each TableDataSource in the layout names one required section; without a layout, the
            // model's default tables are used instead.
            XmlNodeList tableSources = document.GetElementsByTagName("TableDataSource");
            for (int i = 0; i < tableSources.Count; i++)
            {
                XmlNode tableSource = tableSources[i];
                sections.Add(tableSource.Attributes.GetNamedItem("Name").Value);
            }
        }
        else
        {
            foreach (DataTable table in data.DefaultTables)
            {
                sections.Add(table.TableName);
            }
        }

        Report report = new Report();
        // FastReport log events are forwarded to the application logger as errors or messages.
        report.Log += (sender, args) =>
        {
            var type = args.IsError ? LogType.Error : LogType.Message;
            Logger.Send(type, "", args.Message);
        };
        // Config.ReportSettings is static, so turning progress off here affects every report in
        // the process.
        Config.ReportSettings.ShowProgress = false;
        report.LoadFromString(xml);
        report.FileName = template?.Name ?? "";

        foreach (string tableName in data.TableNames)
        {
            var modelTable = data.GetDataModelTable(tableName);
            var dataSource = report.GetDataSource(tableName);

            // Set the data columns to be loaded for this table, depending on the columns that are enabled and
            // used in expressions.
            
            // This populates the table's columns with the left/right keys from having a parent or child, plus
            // any added eg. DataModel.DefaultTables etc.
            var childKeys = data.Relations.Where(x => x.ChildTable.Equals(tableName)).Select(x => x.ChildColumn)
                .ToArray();
            var parentKeys = data.Relations.Where(x => x.ParentTable.Equals(tableName)).Select(x => x.ParentColumn)
                .ToArray();

            if (dataSource != null && modelTable.Type != null)
            {
                // All column names of the model table's entity type; `cols` is a working copy that
                // gets filtered, while `existingcols` stays complete for the key lookups below.
                var existingcols = CoreUtils.GetColumnNames(modelTable.Type, x => true);
                var cols = existingcols.ToList();

                // Set columns based on the template - for the default settings, Optimisation is off
                if (template is { OptimiseData: true })
                {
                    // Expression: [Table.Column::Type] or DataColumn="Table.Column" where type is optional
                    var expression = "DataColumn=\"(?<value>[^\"]+)\"|\\[(?<value>[^\\]]+)\\]";
                    // Both alternations capture into the same "value" group, so
                    // `DataColumn="Job.Customer.Name"` yields "Job.Customer.Name" and
                    // `[Job.Number]` yields "Job.Number".
                    var matches = Regex.Matches(xml, expression);
                    // Keeps the last two dot-separated parts and only pairs whose table part
                    // matches the current table: "Job.Customer.Name" becomes "Customer.Name" and
                    // counts only for the Customer table. Values without a dot are dropped.
                    var usedcolumns = matches.Cast<Match>()
                        .Select(m => m.Groups["value"].Value.Split('.').TakeLast(2))
                        .Where(x => x.Count() == 2 && x.First().Equals(tableName))
                        .Select(x => string.Join('.', x)).ToList();
                    
                    // Entity column names use "." where report names use "_", so the column
                    // "Customer.ID" is kept for table Job only if "Job.Customer_ID" was found in
                    // the layout.
                    cols = cols.Where(x => usedcolumns.Contains($"{tableName}.{x.Replace(".","_")}")).ToList();

                    // When nothing matched, no ID or key columns are added, the column list stays
                    // empty and the table is marked not to load.
                    if (cols.Count > 0)
                    {
                        // ID and the relation key columns are forced in so rows can still be
                        // identified and joined to parent and child tables even if the layout
                        // never names them.
                        if (!cols.Contains("ID")) cols.Add("ID");
                        
                        // In this case, find the childkey/parentkey column names. Based on data.Relations, child/parentkeys
                        // are the DataModel column names, which use the "__" split instead of "." - and the dictionary might
                        // not use the same name as the table name - eg. SiteAuditSiteAudit instead of SiteAudit
                        foreach (var childkey in childKeys)
                        {
                            var name = existingcols.FirstOrDefault(x => x.Replace('.', '_').Equals(childkey));
                            if (name != null && !cols.Contains(name))
                                cols.Add(name);
                        }

                        foreach (var parentkey in parentKeys)
                        {
                            var name = existingcols.FirstOrDefault(x => x.Replace('.', '_').Equals(parentkey));
                            if (name != null && !cols.Contains(name))
                                cols.Add(name);
                        }
                    }
                }
                else
                {
                    // All columns are included, load only those that are not disabled
                    foreach (Column column in dataSource.Columns)
                    {
                        // Report column names use "_", so they are mapped back to the entity's "."
                        // form before being removed from the load list.
                        if (column != null && !column.Enabled)
                            cols.Remove(column.Name.Replace('_', '.'));
                    }
                }

                modelTable.Columns = Columns.None(modelTable.Type).Add(cols);
                // A table is only loaded when at least one column survived the selection above.
                modelTable.ShouldLoad = modelTable.Columns.Count > 0;
            }
        }

        ScriptDocument script = null;
        bool scriptok = false;
        
        if (!string.IsNullOrWhiteSpace(template?.Script))
        {
            script = new ScriptDocument(template.Script);
            // Init only runs when the script compiles, and Populate further down only runs when
            // Init returned true.
            if (script.Compile())
            {
                script.SetValue("Model", data);
                scriptok = script.Execute("Report", "Init");
            }
        }

        // Only when repopulate is set is the model reloaded, using the section names gathered from
        // the layout or from DefaultTables.
        if (repopulate) data.LoadModel(sections);

        if (scriptok && script != null)
        {
            // The script's Populate step receives the same section list that was used for the
            // load.
            script.SetValue("RequireTables", sections);
            script.Execute("Report", "Populate");            
        }

        DataSet ds = data.AsDataSet();
        
        // Runs before RegisterData so the report receives plain text in place of rich-text HTML.
        DowngradeRichText(data, ds);
        
        report.RegisterData(ds);
        
        foreach (string tableName in data.TableNames)
        {
            var columns = data.GetColumns(tableName);

            // Enable/Disable the data columns in the report, which will make them appear/disappear in the Edit Data Source window.
            var existingCols = columns?.ColumnNames().ToHashSet();

            var dataSource = report.GetDataSource(tableName);
            if (dataSource != null)
            {
                foreach (Column column in dataSource.Columns)
                {
                    if (column != null)
                    {
                        // Columns holding collections of byte arrays are given the
                        // MultiImageObject as their bound control when dropped onto a page.
                        if (column.DataType != null && column.DataType.IsAssignableTo(typeof(IEnumerable<byte[]>)))
                        {
                            // Can't change the column type programmatically, or it encounters an error in binding it 
                            column.BindableControl = ColumnBindableControl.Custom;
                            column.CustomBindableControl = "MultiImageObject";
                        }

                        column.Enabled = existingCols == null || existingCols.Contains(column.Name.Replace('_', '.'));
                    }
                }
            }
        }
        
        // With no layout XML, the default tables and the relations whose parent and child both
        // come from those tables are switched on, so a new report starts with them already
        // available.
        if (string.IsNullOrWhiteSpace(xml))
        {
            foreach (DataTable table in data.DefaultTables)
            {
                report.GetDataSource(table.TableName).Enabled = true;
            }

            foreach (Relation relation in report.Dictionary.Relations)
            {
                if (data.DefaultTables.Any(x => x.TableName.Equals(relation.ParentDataSource.Alias)) &&
                    data.DefaultTables.Any(x => x.TableName.Equals(relation.ChildDataSource.Alias)))
                {
                    relation.Enabled = true;
                }
            }
        }

        return report;
    }
    
    /// <summary>
    /// Cached on first use by IsFontAvailable; it is not refreshed if fonts are installed later.
    /// </summary>
    private static HashSet<string> _installedfonts;

    /// <summary>
    /// Case-insensitive check against installed font family names, passed to HtmlToText as its
    /// font-availability callback.
    /// </summary>
    private static bool IsFontAvailable(string font)
    {
        _installedfonts ??= new HashSet<string>(
            System.Drawing.FontFamily.Families.Select(x => x.Name),
            StringComparer.CurrentCultureIgnoreCase
        );

        return _installedfonts.Contains(font);
    }

    private static void DowngradeRichText(DataModel data, DataSet ds)
    {
        foreach (string tableName in data.TableNames)
        {
            var table = data.GetDataModelTable(tableName);
            if (table == null)
                continue;
            var type = table.Type;
            if (type == null)
                continue;

            var dsTable = ds.Tables[tableName];
            if (dsTable == null)
                continue;

            // A column counts as rich text only if it is a string and the schema property it maps
            // to (with "_" turned back into ".") uses a RichTextEditor.
            var richTextColumns = dsTable.Columns
                .OfType<DataColumn>()
                .Where(x =>
                {
                    if (x.DataType != typeof(string))
                        return false;

                    var model = DatabaseSchema.Property(type,
                        x.ColumnName.Replace('_', '.'));

                    return model?.Editor is RichTextEditor;
                })
                .ToArray();


            if (richTextColumns.Any())
                foreach (DataRow row in dsTable.Rows)
                foreach (DataColumn col in richTextColumns)
                {
                    var value = row[col] as string;

                    // Values without an "<html" marker, compared case-insensitively, are left
                    // untouched even in rich-text columns.
                    if (value != null
                        && value.Contains("<html", StringComparison.CurrentCultureIgnoreCase))
                    {
                        row[col] = HTMLUtils.HtmlToText(value,
                            IsFontAvailable);
                    }
                }
        }
    }
    
    /// <summary>
    /// Opens the same window as preview, switched into designer mode; saveTemplate is handed to the
    /// window for saving, and populate controls whether it fills the data.
    /// </summary>
    public static void DesignReport(ReportTemplate template, DataModel data, bool populate = false, Action<ReportTemplate> saveTemplate = null)
    {
        bool isrdl = template != null && template.IsRDL;
        
        if (isrdl)
        {
            MessageBox.Show("RDL Reports are not supported!");
            return;
        }
        
        PreviewWindow window = new PreviewWindow(template, data)
        {
            AllowDesign = true,
            Title = $"Report Designer - {template?.Name}",
            Height = 800,
            Width = 1200,
            WindowState = WindowState.Maximized,
            IsPreview = false,
            SaveTemplate = saveTemplate,
            ShouldPopulate = populate
        };

        window.Show();
    }

    public static List<ReportExportDefinition> ExportDefinitions { get; } = new List<ReportExportDefinition>(); 

    /// <summary>
    /// Re-saves the PDF through Syncfusion with image compression at quality 50 and returns the new
    /// bytes.
    /// </summary>
    public static byte[] CompressPDF(byte[] original)
    {
        PdfLoadedDocument loadedDocument = new PdfLoadedDocument(original);
        PdfCompressionOptions options = new PdfCompressionOptions();
        options.CompressImages = true;
        options.ImageQuality = 50;
        loadedDocument.CompressionOptions = options;
        using (var ms = new MemoryStream())
        {
            loadedDocument.Save(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Builds the report through SetupReport, prepares it and exports it to PDF in memory with JPEG
    /// compression at quality 65. RDL templates show a message and return null.
    /// </summary>
    public static byte[] ReportToPDF(ReportTemplate template, DataModel data, bool repopulate = true)
    {
        byte[] result = null;
        if (template.IsRDL)
        {
            MessageBox.Show("RDL Reports are not supported!");
            return null;
        }
        else
        {
            using var report = SetupReport(template, data, repopulate);
            report.Prepare();
            MemoryStream ms = new MemoryStream();
            report.Export(new PDFExport()
            {
                // Decreases memory usage - at the cost of image quality
                JpegCompression = true,
                JpegQuality = 65,
                Compressed = true
            }, ms);
            result = ms.ToArray();
        }
        return result;
    }

    public static Filter<ReportTemplate> GetReportFilter(string sectionName, DataModel model)
    {
        // Matches only visible templates for this data model name and section.
        return Filter<ReportTemplate>
            .Where(x => x.DataModel).IsEqualTo(model.Name)
            .And(x => x.Section).IsEqualTo(sectionName)
            .And(x => x.Visible).IsEqualTo(true);
    }

    public static IEnumerable<ReportTemplate> LoadReports(string sectionName, DataModel model,
        Columns<ReportTemplate> columns = null)
    {
        return new Client<ReportTemplate>().Query(GetReportFilter(sectionName,model), columns,
            new SortOrder<ReportTemplate>(x => x.Name)).ToObjects<ReportTemplate>();
    }

    /// <summary>
    /// Adds one entry per matching template, sorted by name, that opens a preview. With design
    /// allowed, a separator is added only when the last item is not already one, followed by a
    /// "Manage Reports" entry that opens the manager dialog.
    /// </summary>
    private static void PopulateMenu(ItemsControl menu, string sectionName, DataModel model, bool allowdesign, bool populate = false)
    {
        foreach (var report in LoadReports(sectionName, model))
        {
            var menuitem = new MenuItem { Header = report.Name, Tag = report };
            menuitem.Click += (sender,args) => { PreviewReport(report, model, false, allowdesign); };
            menu.Items.Add(menuitem);
        }
        if (allowdesign)
        {
            if (menu.Items.Count > 0)
            {
                if (menu.Items[^1] is not Separator) menu.Items.Add(new Separator());
            }

            var menuitem = new MenuItem { Header = "Manage Reports" };
            menuitem.Click += (sender, args) =>
            {
                var manager = new ReportManager() { DataModel = model, Section = sectionName, Populate = populate};
                manager.ShowDialog();
            };
            menu.Items.Add(menuitem);
        }

    }

    public static void PopulateMenu(MenuItem menu, string sectionName, DataModel model, bool allowdesign, bool populate = false)
    {
        PopulateMenu((ItemsControl)menu, sectionName, model, allowdesign, populate);
    }

    public static void PopulateMenu(ContextMenu menu, string sectionName, DataModel model, bool allowdesign, bool populate = false)
    {
        PopulateMenu((ItemsControl)menu, sectionName, model, allowdesign, populate);
    }
    
    public static void PrintMenu(FrameworkElement element, string sectionName, DataModel model, bool allowdesign, bool populate = false)
    {
        var menu = new ContextMenu();
        PopulateMenu(menu, sectionName, model, allowdesign, populate);
        // The menu only opens when it has entries; with design allowed, the manager entry means it
        // always does.
        if (menu.Items.Count > 0)
        {
            menu.PlacementTarget = element;
            menu.IsOpen = true;
        }
    }   
    
    /// <summary>
    /// Typed convenience overload that forwards to the untyped version.
    /// </summary>
    public static void PrintMenu<TType>(FrameworkElement element, string sectionName, DataModel<TType> model, bool allowdesign, bool populate = false) where TType : Entity, IRemotable, IPersistent, new()
    {
        PrintMenu(element, sectionName, (DataModel)model, allowdesign, populate);
    }
}
