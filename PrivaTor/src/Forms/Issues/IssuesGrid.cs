/*
 * Shows a customer's open issues (Kanban records) in a dynamic grid and lets the user add, edit,
 * annotate and close them, with toolbar actions for updates, support sessions, launching companion
 * executables and checking stored scripts. Data comes in through Reload, which adds the closed,
 * complete and customer filters and, when paging is on, streams pages from a background task;
 * LoadItem and LoadItems refetch full editor columns by ID. Every save passes new items through
 * CheckJob, which ties them to an active job of the customer and creates that job if none exists.
 * ClientFactory and CustomerID must be set before any query, because the lazy clients and every
 * filter depend on them. The script check collects script references from several sources,
 * compiles each one, and lists the failures in a dialog whose edit buttons open a script editor
 * and write changes back.
 */
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Microsoft.Win32;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor.Forms.Issues;

public class IssuesGrid : DynamicGrid<Kanban>, ISpecificGrid
{
    /// <summary>
    /// Created lazily by the KanbanClient and JobClient properties on first use, so ClientFactory
    /// must be assigned before any query or save runs.
    /// </summary>
    private IQueryProvider<Kanban>? _kanbanClient;
    private IQueryProvider<Job>? _jobClient;

    private IQueryProviderFactory? _clientFactory;

    /// <summary>
    /// Set in Init to the folder of the executing assembly; the launch handlers combine it with
    /// relative executable paths and rely on Init having run first.
    /// </summary>
    private string? _baseDirectory = null;

    public IQueryProviderFactory? ClientFactory
    {
        get => _clientFactory;
        set => _clientFactory = value;
    }

    /// <summary>
    /// Creates the client from ClientFactory on first access and reuses it afterwards, so a
    /// ClientFactory assigned after the first call has no effect on this client.
    /// </summary>
    private IQueryProvider<Kanban> KanbanClient
    {
        get
        {
            _kanbanClient ??= ClientFactory!.Create<Kanban>();
            return _kanbanClient!;
        }
    }

    private IQueryProvider<Job> JobClient
    {
        get
        {
            _jobClient ??= ClientFactory!.Create<Job>();
            return _jobClient!;
        }
    }

    /// <summary>
    /// Used three ways: as the customer filter in Reload, as a user property stamped onto new items
    /// in CreateItem, and by CheckJob to find or create the customer's job.
    /// </summary>
    public Guid CustomerID { get; set; }


    /// <summary>
    /// Maximum number of IDs sent in one InList filter by LoadItems; for example, 1,200 rows are
    /// fetched in three queries of 500, 500 and 200.
    /// </summary>
    private readonly int ChunkSize = 500;

    /// <summary>
    /// Only these columns stay editable. CustomiseEditor makes every other column's editor
    /// read-only by comparing its column name with these properties.
    /// </summary>
    private Column<Kanban>[] AllowedColumns = new Column<Kanban>[]
    {
        new(x => x.Number),
        new(x => x.Title),
        new(x => x.Description),
        new(x => x.Notes)
    };

    public IssuesGrid()
    {
        foreach (var column in LookupFactory.DefineColumns<Kanban>())
            HiddenColumns.Add(column);

        HiddenColumns.Add((Expression<Func<Kanban, object>>)(x => x.Notes));

        // Puts the menu column at the front of each row. BuildMenu fills it per row and adds
        // nothing when the row is null.
        ActionColumns.Add(new DynamicMenuColumn(BuildMenu, null)
            { Position = DynamicActionColumnPosition.Front });
    }

    protected override IDynamicGridUIComponent<Kanban> CreateUIComponent()
    {
        return new UIComponent(this);
    }

    protected override void Init()
    {
        base.Init();
        AddButton("Check for Updates", Lucide.refresh_cw, CheckForUpdates);
        AddButton("Open Support Session", SvgImages.appicon, OpenSupportSession);

        // Falls back to an empty string when no directory can be found, and the existence checks
        // below then resolve relative to the current working directory.
        _baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";

        // Each launcher button is added only when its executable exists beside this assembly. The
        // first launcher and the script button get a 20-unit left margin, which visually separates
        // them into groups.
        if (File.Exists(Path.Combine(_baseDirectory, "PRSAvalonia", "PRS.Avalonia.Desktop.exe")))
        {
            var mobileAppButton = AddButton("PRS Mobile App", Lucide.map, LaunchPRSMobile);
            mobileAppButton.Margin = new Thickness(20, mobileAppButton.Margin.Top,
                mobileAppButton.Margin.Right, mobileAppButton.Margin.Bottom);
        }

        if (File.Exists(Path.Combine(_baseDirectory, "PRSDigitalKey", "PRS.DigitalKey.Desktop.exe")))
        {
            AddButton("PRS Digital Key App", Lucide.key_round, LaunchPRSDigitalKey);
        }

        var scripts = AddButton("Check Script Status", Lucide.settings, CheckScriptStatus);
        scripts.Margin = new Thickness(20, scripts.Margin.Top, scripts.Margin.Right, scripts.Margin.Bottom);
    }

    /// <summary>
    /// Cache of (type, script property) pairs, built on the first access of DesktopScriptedTypes
    /// and reused by every later script check.
    /// </summary>
    private Tuple<Type, IProperty>[]? _desktopScriptedTypes = null;

    private Tuple<Type, IProperty>[] DesktopScriptedTypes
    {
        get
        {
            if (_desktopScriptedTypes is null)
            {
                // Takes every registered entity type that implements IHasDesktopScript and pairs
                // it with its first local property edited by a ScriptEditor. Types without such a
                // property map to null and are dropped by NotNull.
                _desktopScriptedTypes = CoreUtils.Entities.Where(x => CoreUtils.HasInterface(x, typeof(IHasDesktopScript)))
                    .Select(x =>
                    {
                        var property = DatabaseSchema.LocalProperties(x)
                            .FirstOrDefault(b => b.Editor is ScriptEditor);
                        if (property is null)
                            return null;
                        return new Tuple<Type, IProperty>(x, property);
                    })
                    .NotNull()
                    .ToArray();
            }

            return _desktopScriptedTypes;
        }
    }

    /// <summary>
    /// Common view over a stored script, so the check and the editor can name, read and write back
    /// a script without knowing where it is stored.
    /// </summary>
    private interface IScriptReference
    {
        public string Name { get; }
        public string Script { get; }

        public void Update(string script);
    }

    private class EntityScriptReference :
        IScriptReference
    {
        private Entity Entity;
        private IProperty Property;

        public EntityScriptReference(Entity entity, IProperty property)
        {
            Entity = entity;
            Property = property;
        }

        /// <summary>
        /// Falls back to the runtime type name when ToString returns null.
        /// </summary>
        public string Name => Entity.ToString() ?? Entity.GetType().Name;
        /// <summary>
        /// Reads the script through the property getter; a null or non-string value yields an empty
        /// string.
        /// </summary>
        public string Script => Property.Getter()(Entity) as string ?? "";

        /// <summary>
        /// Sets the script on the held entity, then saves it through a client created for the
        /// entity's runtime type rather than its declared type.
        /// </summary>
        public void Update(string script)
        {
            Property.Setter()(Entity, script);
            Client.Create(Entity.GetType()).Save(Entity, "Updated by User");
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Wraps one settings instance of one configuration section. Update saves through the same
    /// configuration object, so the change goes back to the section the settings came from.
    /// </summary>
    private class GlobalSettingsScriptReference : IScriptReference
    {
        private IGlobalConfiguration Configuration;
        private IGlobalConfigurationSettings Settings;
        private IProperty Property;

        public GlobalSettingsScriptReference(IGlobalConfiguration configuration,
            IGlobalConfigurationSettings settings, IProperty property)
        {
            Configuration = configuration;
            Settings = settings;
            Property = property;
        }

        /// <summary>
        /// For example, settings type Foo with section "Bar" gives "Foo/Bar", while a blank section
        /// gives just "Foo".
        /// </summary>
        public string Name => CoreUtils.IsNullOrWhiteSpace(Configuration.Section)
            ? Settings.GetType().Name
            : Settings.GetType().Name + "/" + Configuration.Section;

        public string Script => Property.Getter()(Settings) as string ?? "";

        public void Update(string script)
        {
            Property.Setter()(Settings, script);
            Configuration.Save(Settings);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    private class CustomModuleReference : IScriptReference
    {
        private CustomModule Module;

        public CustomModuleReference(CustomModule module)
        {
            Module = module;
        }

        public string Name => Module.Section + "/" + Module.Name;

        public string Script => Module.Script;

        /// <summary>
        /// Changes the module in memory and saves it. The module holds only the columns queried in
        /// GetScripts: ID, Section, Name and Script.
        /// </summary>
        public void Update(string script)
        {
            Module.Script = script;
            Client.Save(Module, "Updated by User");
        }

        public override string ToString()
        {
            return Name;
        }
    }
    /// <summary>
    /// Builds one keyed query per scripted entity type and one background task per global settings
    /// type, runs all entity queries in a single QueryMultiple call, and concatenates the resulting
    /// references. Types that are neither entities nor settings are skipped. The returned sequence
    /// is lazy, so the mapping runs only as the caller enumerates it, and reading each task's
    /// Result blocks until that task's settings have loaded.
    /// </summary>
    private IEnumerable<IScriptReference> GetScripts(bool showHidden)
    {
        // With hidden scripts included, every module is returned; otherwise only modules with
        // Visible equal to true.
        Filter<CustomModule> filter = showHidden ? Filter.All<CustomModule>() : FilterBuilder.IsEqualTo(Filter<CustomModule>.Where(x => x.Visible), true);


        List<Tuple<IKeyedQueryDef, Func<CoreTable, IEnumerable<IScriptReference>>>> queries = new();
        List<Task<IEnumerable<IScriptReference>>> otherScripts = new();
        foreach (var (type, property) in DesktopScriptedTypes)
        {
            if (type.IsSubclassOf(typeof(Entity)))
            {
                // CustomModule gets a typed query with the columns CustomModuleReference needs.
                // Any other entity type gets an untyped query, keyed by type name, for its ID and
                // script property, and returns only rows whose script is not empty.
                if (type == typeof(CustomModule))
                    queries.Add(new Tuple<IKeyedQueryDef, Func<CoreTable, IEnumerable<IScriptReference>>>(
                        new KeyedQueryDef<CustomModule>(filter, Columns.None<CustomModule>()
                            .Add((Expression<Func<CustomModule, Guid>>)(x => x.ID))
                            .Add((Expression<Func<CustomModule, string>>)(x => x.Section))
                            .Add((Expression<Func<CustomModule, string>>)(x => x.Name))
                            .Add((Expression<Func<CustomModule, string>>)(x => x.Script)), null, null),
                        x => x.ToArray<CustomModule>()
                            .ToArray(a => new CustomModuleReference(a))));
                else
                    queries.Add(new Tuple<IKeyedQueryDef, Func<CoreTable, IEnumerable<IScriptReference>>>(
                        new KeyedQueryDef(type.Name, type,
                            Filter.Create(type, property.Name, Operator.NotEqual, ""),
                            Columns.None(type).Add((Expression<Func<Entity, object>>)(x => x.ID)).Add(property.Name),
                            null, null),
                        x => x.ToObjects(type).Cast<Entity>().Select(a => new EntityScriptReference(a, property))));
            }
            else if (CoreUtils.HasInterface(type, typeof(IGlobalConfigurationSettings)))
            {
                // Creates a GlobalConfiguration of the settings type with an empty section to load
                // every stored section. It then creates a separate configuration for each section
                // key, so each reference saves back to its own section.
                otherScripts.Add(
                    Task.Run<IEnumerable<IScriptReference>>(() =>
                        ((Activator.CreateInstance(typeof(GlobalConfiguration<>).MakeGenericType(type), "") as
                            IGlobalConfiguration)!).LoadAll()
                        .Select(x => new GlobalSettingsScriptReference(
                            Activator.CreateInstance(typeof(GlobalConfiguration<>).MakeGenericType(type),
                                x.Key) as IGlobalConfiguration,
                            x.Value, property))));
            }
        }

        // Each query's table is looked up by that query's key and turned into references by the
        // function paired with the query.
        var results = Client.QueryMultiple(queries.Select(x => x.Item1));
        return queries.SelectMany(x => x.Item2(results.Get(x.Item1.Key)))
            .Concat(otherScripts.SelectMany(x => x.Result));
    }

    /// <summary>
    /// Runs under a modal progress dialog and compiles every script. A (reference, message) pair is
    /// collected for each script that fails to compile or, when showWarnings is set, has any error
    /// or warning diagnostic. An exception while checking one script is recorded as that script's
    /// message, and the loop moves on to the next one. The list is empty when everything passes.
    /// </summary>
    private List<Tuple<IScriptReference, string>> CheckCustomModules(bool showHidden, bool showWarnings)
    {
        var results = new List<Tuple<IScriptReference, string>>();
        Progress.ShowModal("Loading Data",
            progress =>
            {
                foreach (var reference in GetScripts(showHidden))
                {
                    try
                    {
                        progress.Report(reference.Name);

                        var doc = new ScriptDocument(reference.Script);
                        // Compile the script, to validate it.
                        if (!doc.Compile() || (showWarnings && doc.Diagnostics.Any(x =>
                                x.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error ||
                                x.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Warning)))
                        {
                            // There was an error, and/or warnings were found. Create a string representation of the error.
                            var errors = doc.Diagnostics.Select(x => x.Contents);
                            // Each diagnostic becomes its own line with a "- " prefix, so two
                            // diagnostics give "- first\n- second".
                            results.Add(new Tuple<IScriptReference, string>(
                                reference, string.Join('\n', errors.Select(x => "- " + x))));
                        }
                    }
                    catch (Exception e)
                    {
                        // Format the exception and record it to be displayed to the user.
                        results.Add(new Tuple<IScriptReference, string>(reference, e.Message));
                    }
                }
            });
        return results;
    }

    /// <summary>
    /// Asks two yes/no questions, runs the check, and opens the results dialog only when at least
    /// one problem was found; otherwise nothing is shown. It returns false, like the other toolbar
    /// handlers.
    /// </summary>
    private bool CheckScriptStatus(Button button, CoreRow[] rows)
    {
        // Confirm whether the checks should be performed.
        bool showHidden = MessageWindow.ShowYesNo("Include Hidden Scripts?", "Confirm");
        bool showWarnings = MessageWindow.ShowYesNo("Include Warnings?", "Confirm");

        // Perform the checks:
        var results = CheckCustomModules(showHidden, showWarnings);

        if (results.Count > 0)
        {
            // Display the results:
            Grid grid = new Grid();
            // Row 0 holds the heading, row 1 the list of errors, which takes the remaining height,
            // and row 2 the button bar with the count label.
            grid.AddRow(GridUnitType.Auto);
            grid.AddRow(GridUnitType.Star);
            grid.AddRow(GridUnitType.Auto);
            
            grid.AddChild(new Label
            {
                Content = "The following errors were found in custom modules:"
            }, 0, 0);
            
            ListBox list = new ListBox();

            Label label = new Label
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            
            grid.AddChild(list, 1, 0);

            DockPanel panel = new DockPanel { LastChildFill = true };

            Button export = new Button
            {
                Content = "Export",
                Padding = new Thickness(5),
                Margin = new Thickness(0, 5, 0, 0)
            };

            // Writes every current result, as its name, a colon, a newline and its messages,
            // separated by blank lines, to a .txt file the user chooses. If the user cancels the
            // dialog, nothing is written. It reads the captured results variable, so after a
            // refresh it exports the latest list.
            void ExportErrors(object? o, RoutedEventArgs e)
            {
                var text = string.Join("\n\n", results.Select(x => x.Item1.Name + ":\n" + x.Item2));

                var dialog = new SaveFileDialog
                {
                    Filter = "Text Files (*.txt)|*.txt"
                };

                if (dialog.ShowDialog() == true)
                {
                    using (var writer = new StreamWriter(dialog.FileName))
                    {
                        writer.Write(text);
                    }
                }
            }

            export.Click += ExportErrors;

            // Rebuilds the list from the captured results. Each entry has an edit button tagged
            // with its reference and handled by ModuleOpen_Click, next to its name and messages.
            // The label then shows the entry count.
            void Refresh()
            {
                list.Items.Clear();

                foreach (var (reference, error) in results)
                {
                    var g = new Grid();
                    g.AddColumn(GridUnitType.Auto);
                    g.AddColumn(GridUnitType.Star);

                    Button button = new Button
                    {
                        Content = new Image
                        {
                            Source = Lucide.pencil
                        },
                        Width = 30,
                        Height = 30,
                        Padding = new Thickness(5),
                        Margin = new Thickness(0, 0, 5, 0),
                        Tag = reference,
                        VerticalAlignment = VerticalAlignment.Top
                    };

                    button.Click += ModuleOpen_Click;
                    g.AddChild(button, 0, 0);

                    g.AddChild(new Label { Content = reference.Name + ":\n" + error }, 0, 1);

                    list.Items.Add(g);
                }

                label.Content = $"{list.Items.Count} items";
            }

            // Reassigns the captured results so that the export and any later rebuild use the new
            // check. The dialog stays open even when the new list is empty.
            void RefreshResults(object? o, RoutedEventArgs e)
            {
                results = CheckCustomModules(showHidden, showWarnings);
                Refresh();
            }

            Button refresh = new Button
            {
                Content = "Refresh",
                Padding = new Thickness(5),
                Margin = new Thickness(5, 5, 0, 0)
            };
            refresh.Click += RefreshResults;

            // Export and Refresh dock to the left in that order. The label, added last, takes the
            // remaining width because LastChildFill is set.
            DockPanel.SetDock(export, Dock.Left);
            panel.Children.Add(export);
            DockPanel.SetDock(refresh, Dock.Left);
            panel.Children.Add(refresh);
            
            DockPanel.SetDock(label, Dock.Right);
            panel.Children.Add(label);
            grid.AddChild(panel, 2, 0);
            Refresh();
            
            var window = new DynamicContentDialog(grid, false);
            window.Title = "Custom Module Errors";
            
            window.ShowDialog();
        }

        return false;
    }

    /// <summary>
    /// Opens the script editor for the associated script.
    /// </summary>
    private void ModuleOpen_Click(object sender, RoutedEventArgs e)
    {
        // Responds only to elements whose Tag is a script reference. The script is written back
        // only when the editor closes with a true result, and the results list is not checked
        // again until Refresh is pressed.
        if (sender is FrameworkElement { Tag: IScriptReference reference })
        {
            // Open the editor for the scripting entity.
            var editor = new ScriptEditorWindow(reference.Script, SyntaxLanguage.CSharp, reference.Name);
            if (editor.ShowDialog() == true)
            {
                reference.Update(editor.Script);
            }
        }
    }

    private bool LaunchPRSMobile(Button button, CoreRow[] rows)
    {
        // Starts the executable that Init found; the path is only valid after Init has set
        // _baseDirectory.
        Process.Start(new ProcessStartInfo(Path.Combine(_baseDirectory!, "PRSAvalonia", "PRS.Avalonia.Desktop.exe")));
        return false;
    }

    private bool LaunchPRSDigitalKey(Button button, CoreRow[] rows)
    {
        Process.Start(new ProcessStartInfo(Path.Combine(_baseDirectory!, "PRSDigitalKey", "PRS.DigitalKey.Desktop.exe")));
        return false;
    }

    private bool OpenSupportSession(Button button, CoreRow[] rows)
    {
        SupportUtils.OpenSupportSession();
        return false;
    }

    /// <summary>
    /// Shuts the application down when an update is found. Otherwise the user may run the installer
    /// anyway, and the application also shuts down when that call returns true.
    /// </summary>
    private bool CheckForUpdates(Button button, CoreRow[] rows)
    {
        if (SupportUtils.CheckForUpdates())
            Application.Current.Shutdown();
        else
        {
            if (MessageWindow.ShowYesNo("You appear to be using the latest version already!\n\nRun the installer anyway?",
                    "Update"))
                if (SupportUtils.DownloadAndRunInstaller())
                    Application.Current.Shutdown();
        }
        return false;
    }

    /// <summary>
    /// Clears the existing options first, so only adding, editing and filtering are enabled, with
    /// the database filter controls hidden.
    /// </summary>
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        options.Clear();
        options.AddRows = true;
        options.EditRows = true;
        options.FilterRows = true;
        options.HideDatabaseFilters = true;
    }

    private void BuildMenu(DynamicMenuColumn column, CoreRow? row)
    {
        if (row is null) return;
        var menu = column.GetMenu();
        menu.AddItem("Add note", null, row, AddNote_Click);
        menu.AddItem("Attach system logs", null, row, AttachLogs_Click);
        menu.AddSeparator();
        menu.AddItem("Close issue", null, row, CloseTask_Click);
    }

    /// <summary>
    /// Reads the whole current log file into a new document with its CRC, file name and last write
    /// time, and saves it. It then saves a link record joining that document to the row's issue.
    /// The document is saved before CopyFrom, so the link is built from the saved document.
    /// </summary>
    private void AttachLogs_Click(CoreRow row)
    {
        var logFile = CoreUtils.GetLogFile();
        var data = File.ReadAllBytes(logFile);
        var document = new Document();
        document.Data = data;
        document.CRC = CoreUtils.CalculateCRC(data);
        document.FileName = Path.GetFileName(logFile);
        document.TimeStamp = File.GetLastWriteTime(logFile);
        ClientFactory!.Save(document, "Attached logs to task.");

        var link = new KanbanDocument();
        link.Document.CopyFrom(document);
        link.Entity.CopyFrom(row.ToObject<Kanban>());
        ClientFactory!.Save(link, "Attached logs to task.");
    }

    /// <summary>
    /// Stores the customer ID as a string in the "CustomerID" user property, and seeds Notes with a
    /// single line naming the running version and the current employee.
    /// </summary>
    public override Kanban CreateItem()
    {
        var result = base.CreateItem();
        // Force the issue to be tied to the customer.
        result.UserProperties["CustomerID"] = CustomerID.ToString();
        result.Notes = new[] { $"Created on PRS {CoreUtils.GetVersion()} by {App.EmployeeName} ({App.EmployeeEmail})" };
        return result;
    }

    /// <summary>
    /// Prefixes the entered text with the local time in "yyyy-MM-dd HH:mm:ss: " form, appends it to
    /// the existing notes, sets the status to in progress, then saves and refreshes. If the dialog
    /// returns false, nothing changes.
    /// </summary>
    private void AddNote_Click(CoreRow row)
    {
        var kanban = row.ToObject<Kanban>();
        var note = "";
        if (TextBoxDialog.Execute("Enter note:", ref note, true))
        {
            note = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {note}";
            kanban.Notes = CoreUtils.Concatenate(kanban.Notes, new[] { note });
            kanban.Status = KanbanStatus.InProgress;
            SaveItem(kanban);
            Refresh(false, true);
        }
    }

    /// <summary>
    /// Sets both Completed and Closed to now. Reload drops any issue whose Closed is not the
    /// minimum date, so the refreshed grid no longer shows this issue.
    /// </summary>
    private void CloseTask_Click(CoreRow row)
    {
        var kanban = row.ToObject<Kanban>();
        kanban.Completed = DateTime.Now;
        kanban.Closed = DateTime.Now;
        SaveItem(kanban);
        Refresh(false, true);
    }

    protected override void CustomiseEditor(IDynamicEditorForm form, Kanban[] items, DynamicGridColumn column,
        BaseEditor editor)
    {
        base.CustomiseEditor(form, items, column, editor);
        // For example, a "Title" column stays editable, while "Status" has ReadOnly combined into
        // its editable state.
        if (!AllowedColumns.Any(x => x.Property == column.ColumnName))
        {
            editor.Editable = EditableUtils.Combine(editor.Editable, Editable.ReadOnly);
        }
    }

    /// <summary>
    /// Queries the lookup type using the filter, columns and sort that the lookup factory defines,
    /// plus the editor's extra columns. It then adds a "Display" string column formatted for each
    /// row. When items is not a BaseObject array, an empty array of the parent type is passed
    /// instead.
    /// </summary>
    public virtual CoreTable LookupValues(DataLookupEditor editor, Type parent, string columnname,
        BaseObject[]? items)
    {
        ObmeLor.Core.IQueryProvider client = ClientFactory!.Create(editor.Type);

        IFilter filter = LookupFactory.DefineLookupFilter(parent, editor.Type, columnname,
            items as BaseObject[] ?? Array.CreateInstance(parent, 0) as BaseObject[]);
        IColumns columns = LookupFactory.DefineLookupColumns(parent, editor.Type, columnname);

        foreach (var other in editor.OtherColumns.Keys)
        {
            columns.Add(other);
        }

        var sort = LookupFactory.DefineSort(editor.Type);

        CoreTable result = client.Query(filter, columns, sort);
        result.Columns.Add(new CoreColumn() { ColumnName = "Display", DataType = typeof(string) });
        foreach (var row in result.Rows)
        {
            row["Display"] = LookupFactory.FormatLookup(parent, editor.Type, row, columnname);
        }
        return result;
    }


    /// <summary>
    /// Editors that are not data lookups go to the base implementation. In async mode the query
    /// runs on a worker thread, and the results are loaded on the UI thread through the Dispatcher.
    /// Failures there are logged rather than thrown, numbered 1 for the query and 2 for loading.
    /// Sync mode does both steps on the caller's thread and lets exceptions propagate.
    /// </summary>
    protected override void DefineLookups(ILookupEditorControl sender, Kanban[] items, bool async = true)
    {
        var lookup = sender.EditorDefinition;
        var editor = lookup as DataLookupEditor;
        if (editor is null)
        {
            base.DefineLookups(sender, items, async);
            return;
        }

        var colname = sender.ColumnName;

        if (async)
        {
            Task.Run(() =>
            {
                try
                {
                    var result = LookupValues(editor, typeof(Kanban), colname, items);
                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            sender.LoadLookups(result);
                        }
                        catch (Exception e)
                        {
                            Logger.Send(LogType.Error, typeof(Kanban).Name,
                                "Exception (2) in LoadLookups: " + e.Message + "\n" + e.StackTrace);
                        }
                    });
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Error, typeof(Kanban).Name,
                        "Exception (1) in LoadLookups: " + e.Message + "\n" + e.StackTrace);
                }
            });
        }
        else
        {
            var result = LookupValues(editor, typeof(Kanban), colname, items);
            sender.LoadLookups(result);
        }
    }

    /// <summary>
    /// The only editor page is a grid of the issue's attached documents, which uses the same
    /// ClientFactory as this grid.
    /// </summary>
    public override DynamicEditorPages LoadEditorPages(Kanban item)
    {
        var pages = new DynamicEditorPages();

        pages.Add(new DynamicDocumentGrid<KanbanDocument, Kanban, KanbanLink>
        {
            Client = ClientFactory!
        });

        return pages;
    }

    /// <summary>
    /// Status is part of the loaded columns, and UIComponent reads it from each row to choose the
    /// row colour.
    /// </summary>
    protected override DynamicGridColumns LoadColumns()
    {
        var columns = new DynamicGridColumns<Kanban>();

        columns
            .AddFluent(x => x.Number, width: 60, caption: "Ticket", alignment: Alignment.MiddleCenter)
            .AddFluent(x => x.Title)
            .AddFluent(x => x.CreatedBy, width: 150, caption: "Created By")
            .AddFluent(x => x.Employee.Name, width: 150, caption: "Assigned To")
            .AddFluent(x => x.Type.Description, width: 100, caption: "Type",
                alignment: Alignment.MiddleCenter)
            .AddFluent(x => x.Status, width: 80, caption: "Status", alignment: Alignment.MiddleCenter);

        return columns;
    }

    /// <summary>
    /// Appends "(loading..)" while Reload is still fetching further pages.
    /// </summary>
    protected override string FormatRecordCount(int count)
    {
        if (IsPaging)
        {
            return base.FormatRecordCount(count) + " (loading..)";
        }
        return base.FormatRecordCount(count);
    }

    /// <summary>
    /// Always restricts the results to issues that are not closed, not complete, and on jobs of
    /// CustomerID. With a page size set, a background task queries one page at a time and hands
    /// each page to action with its offset. It stops after a short page or a cancellation, or after
    /// passing an exception to action. For example, a page size of 100 with 250 rows gives pages of
    /// 100, 100 and 50. Without paging, one query is made with the callback.
    /// </summary>
    protected override void Reload(Filters<Kanban> criteria, Columns<Kanban> columns, ref SortOrder<Kanban>? sort,
        CancellationToken token, Action<CoreTable?, Exception?> action)
    {
        criteria.Add(FilterBuilder.IsEqualTo(Filter<Kanban>.Where(x => x.Closed), DateTime.MinValue));
        criteria.Add(FilterBuilder.IsNotEqualTo(Filter<Kanban>.Where(x => x.Status), KanbanStatus.Complete));
        
        criteria.Add(FilterBuilder.IsEqualTo(Filter<Kanban>.Where(x => x.Job.Customer.ID), CustomerID));

        if (Options.PageSize > 0)
        {
            // Copies sort to a local because a ref parameter cannot be captured by the lambda
            // below.
            var inSort = sort;
            Task.Run(() =>
            {
                var range = CoreRange.Database(Options.PageSize);
                var filter = criteria.Combine();
                IsPaging = true;
                while (!token.IsCancellationRequested)
                {
                    // CancellationToken not used - we do a manual cancel
                    // where we stop sending result pages to the grid, but
                    // we still let the query complete. Starting another
                    // query while the first one runs will cause both to fail.
                    try
                    {
                        var queryData = KanbanClient.Query(filter, columns, inSort, range);

                        queryData.Offset = range.Offset;
                        // A full page means more rows may remain, so paging continues; a short
                        // page ends it.
                        IsPaging = queryData.Rows.Count == range.Limit;

                        // Checks again after the query, so a cancelled reload never delivers its
                        // rows to the grid.
                        if (token.IsCancellationRequested) break;

                        action(queryData, null);

                        if (!IsPaging) break;

                        Thread.Sleep(100);
                        range.Next();
                    }
                    catch (Exception e)
                    {
                        action(null, e);
                        break;
                    }
                }
            }, token);
        }
        else
        {
            KanbanClient.Query(criteria.Combine(), columns, sort, null, action);
        }
    }

    /// <summary>
    /// Fetches the rows in chunks of ChunkSize IDs, each with the full editor columns. A row whose
    /// ID is no longer found adds nothing, so the result can be shorter than rows.
    /// </summary>
    public override Kanban[] LoadItems(IList<CoreRow> rows)
    {
        List<Kanban> res = new List<Kanban>(rows.Count);
        int index = 0;
        while (index < rows.Count)
        {
            var chunk = rows.Skip(index).Take(ChunkSize);
            var loadCriteria = FilterBuilder.InList(Filter<Kanban>.Where(x => x.ID), chunk.Select(x => x.Get<Kanban, Guid>(y => y.ID)).ToArray());

            var loadColumns = DynamicGridUtils.LoadEditorColumns(Columns.None<Kanban>());

            CoreTable loaded = KanbanClient.Query(loadCriteria, loadColumns);

            res.AddRange(loaded.ToObjects<Kanban>());
            
            index += ChunkSize;
        }

        return res.ToArray();
    }

    /// <summary>
    /// Refetches the issue by the row's ID with the editor columns and throws when no issue with
    /// that ID exists.
    /// </summary>
    public override Kanban LoadItem(CoreRow row)
    {
        Guid id = row.Get((Kanban x) => x.ID);

        CoreTable loaded = KanbanClient.Query(
            FilterBuilder.IsEqualTo(Filter<Kanban>.Where(x => x.ID), id),
            DynamicGridUtils.LoadEditorColumns(Columns.None<Kanban>()));
        return loaded.ToObjects<Kanban>().FirstOrDefault() ??
               throw new Exception($"No Kanban with ID {id}");
    }

    /// <summary>
    /// CheckJob runs before the save, so a new item already carries its job and scope when it is
    /// stored.
    /// </summary>
    public override void SaveItem(Kanban item)
    {
        CheckJob(item);

        KanbanClient.Save(item, "Edited by User");
    }

    /// <summary>
    /// Applies only to unsaved items with an empty ID. It stamps CreatedBy, then links the item to
    /// the customer's first active job and that job's default scope. If there is none, it first
    /// creates and saves a job named after the issue title, with the default project type (or an
    /// empty ID if there is none), a copy of the notes and no user properties. Existing items are
    /// skipped, so editing an item never changes its job.
    /// </summary>
    private void CheckJob(Kanban item)
    {
        if (item.ID == Guid.Empty)
        {
            item.CreatedBy = App.EmployeeName;

            var customerJob = JobClient.Query(
                FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<Job>.Where(x => x.Customer.ID), CustomerID)
                    .And(x => x.JobStatus.Active), true),
                Columns.None<Job>().Add(x => x.ID).Add(x => x.DefaultScope.ID)).ToObjects<Job>().FirstOrDefault();
            if (customerJob is null)
            {
                customerJob = new Job();
                customerJob.Name = item.Title;
                customerJob.Customer.ID = CustomerID;
                customerJob.ProjectType.ID = Client.Query<ProjectType>(FilterBuilder.IsEqualTo(Filter<ProjectType>.Where(x => x.IsDefault), true),
                    Columns.None<ProjectType>().Add(x => x.ID)).Rows.FirstOrDefault()?.Get((ProjectType x) => x.ID) ?? Guid.Empty;
                customerJob.Notes = item.Notes?.ToList().ToArray() ?? Array.Empty<string>();
                customerJob.UserProperties.Clear();
                JobClient.Save(customerJob, "Created by Client Issues Screen");
            }

            item.Job.ID = customerJob.ID;
            item.JobScope.ID = customerJob.DefaultScope.ID;
        }
    }

    /// <summary>
    /// Materialises items once, runs CheckJob on each, then saves them all in a single batch call.
    /// </summary>
    public override void SaveItems(IEnumerable<Kanban> items)
    {
        Kanban[] sitems = items.ToArray();
        foreach (var item in sitems)
        {
            CheckJob(item);
        }
        KanbanClient.Save(sitems, "Edited by User");
    }

    /// <summary>
    /// Deletes using Kanban objects that carry only the row IDs, so no full records are loaded.
    /// </summary>
    public override void DeleteItems(params CoreRow[] rows)
    {
        List<Kanban> items = new List<Kanban>();

        foreach (CoreRow row in rows)
        {
            var item = new Kanban()
            {
                ID = row.Get((Kanban x) => x.ID)
            };

            items.Add(item);
        }

        KanbanClient.Delete(items, "Deleted on User Request");
    }

    private class UIComponent
        : DynamicGridGridUIComponent<Kanban>
    {
        private IssuesGrid Grid;

        public UIComponent(IssuesGrid grid)
        {
            Grid = grid;
            Parent = grid;
        }

        /// <summary>
        /// Colours every cell of a row by its status: Waiting is light green, InProgress plum, Open
        /// orange, and any other status silver. The column is ignored.
        /// </summary>
        protected override Brush? GetCellBackground(CoreRow row, DynamicColumnBase column)
        {
            Color clr = Colors.Silver;
            switch (row.Get((Kanban x) => x.Status))
            {
                case KanbanStatus.Waiting:
                    clr = Colors.LightGreen;
                    break;
                case KanbanStatus.InProgress:
                    clr = Colors.Plum;
                    break;
                case KanbanStatus.Open:
                    clr = Colors.Orange;
                    break;
            }

            return clr.ToBrush(0.5);
        }
    }
}
