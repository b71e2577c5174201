/*
 * Builds a WPF editor form from grid columns and routes each value change through events that its
 * host subscribes to. Load takes a page collection and lets subscribers customise the columns.
 * CreateLayout then orders the columns, resolves each one's editor after applying schema
 * visibility and security, and groups the editors into DynamicEditPage instances by page name.
 * Reload hands the pages to a layout object. Pages load lazily on selection, or all at once when
 * PreloadPages is set. Property values are read only through OnGetPropertyValue. When an editor
 * changes, its page merges the results of OnEditorValueChanged, writes them into the other
 * editors, refreshes dependent lookups and then raises OnReconfigureEditors.
 */
using System;
using ObmeLor.Core;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using System.Diagnostics.CodeAnalysis;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interaction logic for DynamicEditorGrid.xaml
    /// </summary>
    public partial class DynamicEditorGrid : UserControl, IDynamicEditorHost
    {
        /// <summary>
        /// Raised only at the end of CreateLayout, always with height 0 and width 800.
        /// </summary>
        public delegate void EditorCreatedHandler(object sender, double height, double width);

        /// <summary>
        /// The returned dictionary holds further column values for the page to push into other
        /// editors; null means nothing else changes. If the result contains the changed column
        /// itself, the page resets the editor's other reported columns to their type defaults
        /// before applying their real values.
        /// </summary>
        public delegate Dictionary<string, object?>? EditorGridValueChangedHandler(DynamicEditorGrid sender, string name, object? value);

        /// <summary>
        /// Set by SetLayoutType; when it is null, InitialiseLayout falls back to
        /// DefaultDynamicEditorGridLayout.
        /// </summary>
        Type LayoutType;
        /// <summary>
        /// Null until SetLayout is called or CreateLayout first initialises it; once assigned, it
        /// becomes the control's Content.
        /// </summary>
        DynamicEditorGridLayout Layout;

        public BaseDynamicGridEditModel Model { get; set; }

        public IDynamicEditorForm Form { get; set; }


        /// <summary>
        /// One page of label and editor rows in a two-column grid. It keeps its editors in
        /// EditorList and adds up row heights so MinimumSize can report them.
        /// </summary>
        public class DynamicEditPage : ContentControl, IDynamicEditorPage
        {
            private Grid Grid;
            public DynamicEditorGrid EditorGrid { get; set; }
            public bool Ready { get; set; }

            public bool Visible => true;

            /// <summary>
            /// Starts at 30, and AddEditor adds each row's height plus 5 to it.
            /// </summary>
            private double GeneralHeight = 30;

            [MemberNotNull(nameof(Grid))]
            private void InitialiseContent()
            {
                // Column 0 sizes to the widest label and column 1 takes the remaining width; the
                // grid scrolls vertically inside a bordered box.
                Grid = new Grid()
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Margin = new Thickness(0, 2.5, 0, 2.5),
                };
                Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new(1, GridUnitType.Auto) });
                Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new(1, GridUnitType.Star) });
                ScrollViewer scrView = new()
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(2),
                    Content = Grid
                };
                Border border = new()
                {
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                    BorderThickness = new Thickness(0.75),
                    Child = scrView,
                };
                Content = border;
            }

            /// <summary>
            /// The header is both the key GetEditPage matches pages by and the text Caption
            /// returns.
            /// </summary>
            public DynamicEditPage(string header)
            {
                Header = header;
                EditorList = new();
                InitialiseContent();
            }

            /// <summary>
            /// Adds nothing at all when the factory returns no control for this editor and value
            /// type. Otherwise the label and the control share one new row: the label is placed at
            /// index RowDefinitions.Count before the row is added, and the control at Count - 1
            /// after it, so both land on the same index.
            /// </summary>
            public void AddEditor(string columnName, BaseEditor editor, Type valueType)
            {
                var control = DynamicEditorControlFactory.CreateControl(editor, valueType, EditorGrid);
                if (control != null)
                {

                    // The enabled state is fixed here from the page's current ReadOnly; the
                    // ReadOnly setter recomputes it when the value later changes.
                    control.IsEnabled = !ReadOnly && EditableUtils.IsEditable(editor.Editable);
                    if (!string.IsNullOrWhiteSpace(editor.ToolTip))
                    {
                        control.ToolTip = new ToolTip() { Content = editor.ToolTip };
                    }
                    Label label = new Label
                    {
                        Content = editor.Caption.Neatify(),
                        Margin = new Thickness(0, 0, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        VerticalContentAlignment = VerticalAlignment.Center
                    };
                    label.SetValue(Grid.RowProperty, Grid.RowDefinitions.Count);
                    label.SetValue(Grid.ColumnProperty, 0);
                    label.Visibility = string.IsNullOrWhiteSpace(editor.Caption) ? Visibility.Collapsed : Visibility.Visible;
                    Grid.Children.Add(label);

                    control.ColumnName = columnName;
                    control.Color = editor is UniqueCodeEditor ? System.Windows.Media.Color.FromArgb(0xFF, 0xF6, 0xC9, 0xE8) : System.Windows.Media.Colors.LightYellow;

                    EditorList.Add(control);

                    control.Margin = new Thickness(5, 2.5, 5, 2.5);

                    // A DesiredHeight of int.MaxValue makes the row star-sized, so it fills spare
                    // space, and only MinHeight plus 5 counts toward the page height. For example,
                    // a desired height of 25 gives a fixed row of 30 and adds 30 to GeneralHeight.
                    double height = control.DesiredHeight();
                    if (height == int.MaxValue)
                    {
                        Grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                        GeneralHeight += control.MinHeight + 5;
                    }
                    else
                    {
                        Grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(height + 5) });
                        GeneralHeight += height + 5;
                    }
                    // Editors whose definition carries Information always stretch. Other editors
                    // get a fixed, left-aligned width unless DesiredWidth itself returns
                    // int.MaxValue.
                    double width = (control.EditorDefinition?.Information != null) ? int.MaxValue : control.DesiredWidth();

                    if (width == int.MaxValue)
                    {
                        control.HorizontalAlignment = HorizontalAlignment.Stretch;
                    }
                    else
                    {
                        control.HorizontalAlignment = HorizontalAlignment.Left;
                        control.Width = width;
                    }
                    control.SetValue(Grid.RowProperty, Grid.RowDefinitions.Count - 1);
                    control.SetValue(Grid.ColumnProperty, 1);
                    Grid.Children.Add(control);

                    // Runs after the control is in the visual grid, so OnCreateEditorControl
                    // subscribers see it already placed.
                    EditorGrid.CreateEditorControl(columnName, editor, control);
                }

            }

            public void AfterSave(object item)
            {

            }

            public event EventHandler? OnChanged;

            public void BeforeSave(object item)
            {

            }

            public void Cancel()
            {

            }

            public string Caption()
            {
                return Header;
            }

           
            /// <summary>
            /// An exact name match wins. Failing that, the first editor in list order whose column
            /// is a dotted prefix of the requested name is returned: for example, "Customer.Name"
            /// resolves to an editor for "Customer" when no "Customer.Name" editor exists.
            /// </summary>
            public bool TryFindEditor(string columnname,[NotNullWhen(true)] out IDynamicEditorControl? editor)
            {
                editor = EditorList.FirstOrDefault(x => x.ColumnName.Equals(columnname));
                if (editor is null)
                    editor = EditorList.FirstOrDefault(x => columnname.StartsWith(x.ColumnName + "."));
                return editor is not null;
            }

            /// <summary>
            /// Unlike TryFindEditor, this matches exact names only and has no prefix fallback.
            /// </summary>
            public IEnumerable<BaseDynamicEditorControl> FindEditors(DynamicGridColumn column)
            {
                return EditorList.Where(x => string.Equals(x.ColumnName, column.ColumnName));
            }

            private void Lookup_OnUpdateOtherEditor(string columnname, object? value)
            {
                var editor = EditorList.FirstOrDefault(x => x.ColumnName.Equals(columnname));
                if (editor != null)
                    editor.SetPropertyValue("Value", value);
            }

            /// <summary>
            /// Removing the handler before adding it keeps one subscription per editor, however
            /// many times this runs.
            /// </summary>
            private void ConfigureEditors()
            {
                foreach (var editor in EditorList)
                {
                    editor.Configure();
                    editor.Loaded = true;
                    editor.OnEditorValueChanged -= EditorValueChanged;
                    editor.OnEditorValueChanged += EditorValueChanged;
                }
            }


            /// <summary>
            /// The sender's own column is handled first, then each other column the editor
            /// reported. Combine never overwrites a key, so the sender's handler results take
            /// precedence over later columns' results, and the after-handler's results only fill
            /// gaps.
            /// </summary>
            private void EditorValueChanged(IDynamicEditorControl sender, Dictionary<string, object?> values)
            {
                var changededitors = new Dictionary<string, object?>();
                void Combine(Dictionary<string, object?>? columns)
                {
                    if(columns is not null)
                        foreach (var (key, value) in columns)
                        {
                            if (!changededitors.ContainsKey(key))
                                changededitors[key] = value;
                        }
                }
                var sendercolumn = sender.ColumnName;
                var resetsource = false;
                // Taking the sender's column out of values leaves the loop below with just the
                // extra columns this editor reported.
                if (values.Remove(sendercolumn, out var senderval))
                {
                    var senderresult = EditorGrid.OnEditorValueChanged?.Invoke(EditorGrid, sendercolumn, senderval);
                    resetsource = senderresult?.ContainsKey(sendercolumn) ?? false;
                    Combine(senderresult);
                }
                foreach(var (column, val) in values)
                {
                    var combinedresult = new Dictionary<string, object?>();
                    // For each extra column under reset, the handler is called first with the
                    // property type's default and then with the real value. Keys returned by the
                    // second call overwrite keys from the first in combinedresult.
                    if (resetsource)
                    {
                        // If the column has no schema property, the default call is skipped and
                        // only the real value is sent.
                        var snd = DatabaseSchema.Property(EditorGrid.UnderlyingType, column);
                        if (snd != null)
                        {
                            var defaultval = CoreUtils.GetDefault(snd.PropertyType);
                            var srcresult = EditorGrid.OnEditorValueChanged?.Invoke(EditorGrid, column, defaultval);
                            if (srcresult != null)
                                combinedresult = srcresult;
                        }
                    }
                    var result = EditorGrid.OnEditorValueChanged?.Invoke(EditorGrid, column, val);
                    if (result != null)
                    {
                        foreach (var (key, value) in result)
                            combinedresult[key] = value;
                    }
                    Combine(combinedresult);
                }
                // The after-handler sees everything collected so far, keyed by column.
                Combine(EditorGrid.OnAfterEditorValueChanged?.Invoke(EditorGrid,new AfterEditorValueChangedArgs(sender.ColumnName, changededitors)));
                // The sender's column is dropped so the editor that raised the change is not
                // written back to.
                changededitors.Remove(sender.ColumnName);
                if (changededitors.Count > 0)
                    LoadEditorValues(changededitors);

                // For example, if changing "Customer" also set "Site", then every lookup editor
                // other than the sender whose filter columns include "Customer" or "Site" reloads
                // its lookup through OnDefineLookups.
                var changed = new HashSet<string>(changededitors.Keys) { sender.ColumnName };
                foreach (var editor in EditorList.OfType<ILookupEditorControl>())
                {
                    if (editor.ColumnName == sender.ColumnName)
                        continue;
                    var lookup = LookupFactory.DefineLookupFilterColumns(EditorGrid.UnderlyingType, editor.ColumnName);
                    var filtercolumns = lookup.ColumnNames();
                    if (filtercolumns.Any(changed.Contains))
                    {
                        EditorGrid.LoadLookups(editor);
                    }
                }

                // Reconfiguration fires after every change, even when no other editor was updated.
                EditorGrid.ReconfigureEditors();
            }

            /// <summary>
            /// Works in two modes. Given a dictionary, it writes only those keys and leaves each
            /// editor's Changed flag alone. Without one, it reads every editor's column from the
            /// host, shows an error when a write throws, and clears Changed. In both modes Loaded
            /// is switched off around the write and then restored to its previous value.
            /// </summary>
            private void LoadEditorValues(Dictionary<string, object?>? changededitors = null)
            {
                var columns = changededitors?.Keys.ToArray() ?? EditorList.Select(x => x.ColumnName).ToArray();

                foreach (var path in columns)
                {
                    // This goes through the grid rather than this page, so a path can resolve to
                    // an editor on another page or through the prefix fallback.
                    if (EditorGrid.TryFindEditor(path, out var editor))
                    {
                        var loaded = editor.Loaded;
                        editor.Loaded = false;
                        if(changededitors is not null)
                        {
                            if (changededitors.TryGetValue(path, out var value))
                                editor.SetValue(path, value);
                        }
                        else
                        {
                            var val = EditorGrid.GetPropertyValue(path);
                            try
                            {
                                editor.SetValue(path, val);
                            }
                            catch (Exception exception)
                            {
                                MessageWindow.ShowError($"Unable to set editor value for {path} -> {val}", exception);
                            }
                            editor.Changed = false;
                        }
                        editor.Loaded = loaded;
                    }
                }
            }

            /// <summary>
            /// Runs in this order: configure, bulk load, reconcile with the host, focus, then mark
            /// the page ready.
            /// </summary>
            public void Load(object item, Func<Type, CoreTable> PageDataHandler)
            {
                // Editors must be configured before values are set, and the change handler is
                // attached here, so Load is meant to run once per page. A second call replaces the
                // handler rather than adding another.
                ConfigureEditors();
                LoadEditorValues();
                foreach (var editor in EditorList)
                {
                    // Reload the editor value if the editor type has recreated the object!
                   foreach(var (path, value) in editor.GetValues())
                   {
                        // Any path whose value differs from the host's current value is written
                        // again, with the same Loaded save-and-restore pattern.
                        var newvalue = EditorGrid.GetPropertyValue(path);
                        if(!Object.Equals(value, newvalue))
                        {
                            var loaded = editor.Loaded;
                            editor.Loaded = false;
                            editor.SetValue(path, newvalue); 
                            editor.Loaded = loaded;
                        }
                   }
                }

                // Focus goes to the first editor in list order; on a page with no editors, this
                // does nothing.
                EditorList.FirstOrDefault()?.SetFocus();
                // Once Ready is set, Layout_SelectPage stops raising OnLoadPage for this page, and
                // UnloadPages starts including it.
                Ready = true;
            }

            public void DoChanged()
            {
                OnChanged?.Invoke(this, EventArgs.Empty);
            }

            public Size MinimumSize()
            {
                // The width is fixed at 800; the height is the sum of the rows added so far.
                return new Size(800, GeneralHeight);
            }

            private List<BaseDynamicEditorControl> EditorList { get; set; }

            public IEnumerable<IDynamicEditorControl> Editors => EditorList;

            public PageType PageType => PageType.Editor;

            public int PageOrder { get; set; }

            /// <summary>
            /// Order and PageOrder share one storage value.
            /// </summary>
            public int Order { get => PageOrder; set => PageOrder = value; }

            public string Header { get; set; }

            bool _readOnly = false;

            /// <summary>
            /// Editors are touched only when the value actually changes, and each one's enabled
            /// state is recomputed from its definition's editability.
            /// </summary>
            public bool ReadOnly { 
                get => _readOnly; 
                set { 
                    if(_readOnly != value) 
                    {
                        _readOnly = value;
                        foreach(var editor in EditorList) 
                        {
                            editor.IsEnabled = !value && editor.EditorDefinition.Editable.IsEditable();
                        }
                    }
                } 
            }
        }

        /// <summary>
        /// Yields lazily, in page order, the editors of DynamicEditPage pages; other page types
        /// contribute nothing.
        /// </summary>
        public IEnumerable<IDynamicEditorControl> Editors
        {
            get
            {
                foreach (var page in Pages)
                {
                    if (page is DynamicEditPage editpage)
                    {
                        foreach (var control in editpage.Editors)
                            yield return control;
                    }
                }
            }
        }

        /// <summary>
        /// Pages are tried in order, and each page does its own exact-then-prefix search. A prefix
        /// match on an earlier page therefore wins over an exact match on a later one.
        /// </summary>
        public bool TryFindEditor(string columnname, [NotNullWhen(true)] out IDynamicEditorControl? editor)
        {
            foreach (var editpage in Pages)
            {
                if (editpage is DynamicEditPage page)
                {
                    if (page.TryFindEditor(columnname, out editor))
                        return true;
                }
            }
            editor = null;
            return false;
        }

        /// <summary>
        /// Returns null when no page resolves the name.
        /// </summary>
        public IDynamicEditorControl? FindEditor(string columnname)
        {
            TryFindEditor(columnname, out var editor);
            return editor;
        }

        public event EditorGridValueChangedHandler? OnEditorValueChanged;

        public event OnAfterEditorValueChanged? OnAfterEditorValueChanged;

        public event OnReconfigureEditors? OnReconfigureEditors;

        public virtual void ReconfigureEditors()
        {
            OnReconfigureEditors?.Invoke(this);
        }

        public delegate object? GetPropertyValueHandler(object sender, string name);

        public event GetPropertyValueHandler OnGetPropertyValue;


        public delegate void SetPropertyValueHandler(object sender, string name, object? value);

        public event SetPropertyValueHandler OnSetPropertyValue;

        /// <summary>
        /// Returns null when nothing is subscribed.
        /// </summary>
        public object? GetPropertyValue(string columnname)
        {
            return OnGetPropertyValue?.Invoke(this, columnname);
        }

        public event EditorCreatedHandler OnEditorCreated;

        public event OnCustomiseColumns OnCustomiseColumns;

        public event OnGetEditor OnGetEditor;

        public event OnGridCustomiseEditor? OnGridCustomiseEditor;

        public event OnGetEditorSequence OnGetSequence;

        public event OnCreateEditorControl? OnCreateEditorControl;

        public event OnDefineLookupFilter? OnDefineFilter;

        public event OnDefineLookup? OnDefineLookups;

        public delegate BaseObject[] GetItemsEvent();

        public event GetItemsEvent? GetItems;

        DynamicGridColumns _columns = new DynamicGridColumns();

        public delegate void EditorGridOnReloadHandler(DynamicEditorGrid sender);
        public event EditorGridOnReloadHandler? OnReload;

        bool _tabStripVisible = true;
        /// <summary>
        /// The value is kept even before a layout exists, and is applied whenever a layout is
        /// initialised or set.
        /// </summary>
        public bool TabStripVisible
        {
            get { return _tabStripVisible; }
            set { 
                _tabStripVisible = value;
                if (Layout != null)
                    Layout.TabStripVisible = value;
            }
        }

        /// <summary>
        /// Both totals are 0 until a layout exists.
        /// </summary>
        public double TotalWidth => Layout?.TotalWidth ?? 0;

        public double TotalHeight => Layout?.TotalHeight ?? 0;

        public DynamicEditorGrid()
        {
            InitializeComponent();
            Loaded += DynamicEditorGrid_Loaded;
        }

        DynamicEditorPages _pages = new DynamicEditorPages();
        public IEnumerable<IDynamicEditorPage> Pages =>_pages;   


        /// <summary>
        /// A new page takes the grid's current ReadOnly.
        /// </summary>
        private void AddPage(IDynamicEditorPage page)
        {
            page.ReadOnly = ReadOnly;
            _pages.Add(page);
        }

        
        /// <summary>
        /// Replaces the whole collection, so pages added earlier are dropped; each incoming page
        /// takes the grid's ReadOnly.
        /// </summary>
        private void SetPages(DynamicEditorPages pages)
        {
            _pages = pages;
            foreach(var page in _pages)
            {
                page.ReadOnly = ReadOnly;
            }
        }

        public bool PreloadPages { get; set; }

        public Type UnderlyingType { get; set; }

        public OnLoadPage OnLoadPage { get; set; }

        public event OnSelectPage? OnSelectPage;

        public event OnUnloadPage OnUnloadPage;

        bool _readOnly = false;

        /// <summary>
        /// Pushes the value to every page on each set; DynamicEditPage itself ignores a value it
        /// already has.
        /// </summary>
        public bool ReadOnly
        {
            get => _readOnly;
            set
            {
                _readOnly = value;
                foreach (var page in Pages)
                {
                    page.ReadOnly = value;
                }
            }
        }

        private void DynamicEditorGrid_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Pages are marked not ready and reloaded before reconfiguration, and OnReload fires last.
        /// </summary>
        public void Reload()
        {
            LoadPages();
            ReconfigureEditors();
            OnReload?.Invoke(this);
        }

        public void LoadLookups(ILookupEditorControl editor)
        {
            OnDefineLookups?.Invoke(editor);
        }

        /// <summary>
        /// Returns an empty array when nothing is subscribed.
        /// </summary>
        BaseObject[] IDynamicEditorHost.GetItems()
        {
            if (GetItems is not null)
                return GetItems();
            return Array.Empty<BaseObject>();
        }

        public BaseEditor? GetEditor(DynamicGridColumn column)
        {
            return OnGetEditor?.Invoke(column);
        }

        public Type GetEditorType()
        {
            return UnderlyingType;
        }

        private void CreateEditorControl(string column, BaseEditor editor, IDynamicEditorControl control)
        {
            OnCreateEditorControl?.Invoke(column, editor, control);
        }

        /// <summary>
        /// Without a subscriber, every column gets the same 999. Because OrderBy is stable, the
        /// columns then keep their original order.
        /// </summary>
        private decimal GetSequence(DynamicGridColumn column)
        {
            if(OnGetSequence != null)
                return OnGetSequence(column);
            else 
                return 999;
        }

        /// <summary>
        /// Matches an existing DynamicEditPage by header, or creates and registers one. "General"
        /// gets PageOrder -1 and every other new page gets 0.
        /// </summary>
        private DynamicEditPage GetEditPage(string name)
        {
            if (Pages.Where(x => x is DynamicEditPage x2 && x2.Header == name).FirstOrDefault() is not DynamicEditPage page)
            {
                page = new DynamicEditPage(name) { EditorGrid = this };
                if (name == "General")
                    page.PageOrder = -1;
                else
                    page.PageOrder = 0;
                AddPage(page);
            }
            return page;
        }

        /// <summary>
        /// Uses the given layout instead of creating one, wiring page selection and the tab strip
        /// setting as InitialiseLayout does.
        /// </summary>
        public void SetLayout(DynamicEditorGridLayout layout)
        {
            Layout = layout;
            Layout.OnSelectPage += Layout_SelectPage;
            Layout.TabStripVisible = TabStripVisible;
            Content = Layout;
        }

        public void SetLayoutType<T>() where T: DynamicEditorGridLayout
        {
            LayoutType = typeof(T);
        }
        
        public void SetLayoutType(Type t)
        {
            // IsSubclassOf rejects DynamicEditorGridLayout itself, so only derived types pass.
            if (!t.IsSubclassOf(typeof(DynamicEditorGridLayout)))
            {
                throw new Exception($"{t.Name} is not a DynamicEditorGridLayout!");
            }
            LayoutType = t;
        }

        private void InitialiseLayout()
        {
            // Activator.CreateInstance needs a public parameterless constructor on LayoutType.
            Layout = LayoutType != null ? Activator.CreateInstance(LayoutType) as DynamicEditorGridLayout : new DefaultDynamicEditorGridLayout();
            Layout.OnSelectPage += Layout_SelectPage;
            Layout.TabStripVisible = TabStripVisible;
            Content = Layout;
        }

        /// <summary>
        /// Builds the list of (property, column, editor) entries in sequence order, sorts it by
        /// EditorSequence, and then places each entry on its page. A column whose own editor is not
        /// visible may be replaced by a clone of its parent property's editor.
        /// </summary>
        private void CreateLayout()
        {
            if (Layout == null)
                InitialiseLayout();

            var sortedcolumns = new List<(IProperty? Property, string ColumnName, BaseEditor Editor)>();

            foreach (var column in _columns.OrderBy(x => GetSequence(x)))
            {
                var prop = DatabaseSchema.PropertyStrict(UnderlyingType, column.ColumnName);
                var editor = OnGetEditor?.Invoke(column);
                // A property the schema says not to show keeps its editor object but becomes
                // hidden and non-editable.
                if (editor is not null && !prop.ShouldShowEditor())
                {
                    editor.Visible = Visible.Hidden;
                    editor.Editable = Editable.Hidden;
                }
                if (editor is not null)
                {
                    // Each security entry the current user fails narrows Editable by combining in
                    // that entry's value; the loop stops as soon as the result is Hidden.
                    foreach (var security in editor.Security)
                    {
                        if (!global::ObmeLor.Core.Security.IsAllowed(security.SecurityDescriptor))
                        {
                            editor.Editable = EditableUtils.Combine(editor.Editable, security.Editable);
                            if (editor.Editable == Editable.Hidden)
                                break;
                        }
                    }
                }
                if (editor is not null)
                {
                    // EditorSequence starts as the entry's position in the list, so the later sort
                    // keeps sequence order unless OnGridCustomiseEditor changes it.
                    editor.EditorSequence = sortedcolumns.Count;
                    OnGridCustomiseEditor?.Invoke(this, column, editor);
                }
                if (editor is not null && editor.Editable.EditorVisible())
                    sortedcolumns.Add((prop, column.ColumnName, editor));
                else if (prop is not null && prop.HasParentEditor())
                {
                    // When several child columns share a parent, each adds a clone of the parent's
                    // editor; the TryFindEditor check below keeps only the first.
                    var parent = prop.GetParentWithEditor();
                    if (parent is not null)
                    {
                        var parenteditor = parent.Editor?.CloneEditor();
                        if (parenteditor is not null)
                        {
                            parenteditor.EditorSequence = sortedcolumns.Count;
                            OnGridCustomiseEditor?.Invoke(this, new DynamicGridColumn(parent), parenteditor);
                        }
                        if (parenteditor is not null && parenteditor.Editable.EditorVisible())
                            sortedcolumns.Add((parent, parent.Name, parenteditor));
                    }
                }
            }

            // Re-sorts by EditorSequence, which customisation may have changed.
            sortedcolumns.SortBy(x => x.Editor.EditorSequence);

            foreach (var (prop, columnname, editor) in sortedcolumns)
            {
                // An editor without a page name goes to "General" for a StandardProperty and to
                // "Custom Fields" otherwise.
                var page = string.IsNullOrWhiteSpace(editor.Page) ? (prop is StandardProperty ? "General" : "Custom Fields") : editor.Page;
                var editpage = GetEditPage(page);
                if(!editpage.TryFindEditor(columnname, out _))
                    editpage.AddEditor(columnname, editor, prop.PropertyType);
            }

            if (OnEditorCreated != null)
                OnEditorCreated(this, 0, 800);
        }          

        /// <summary>
        /// A page is loaded only the first time it is selected, under a wait cursor; OnSelectPage
        /// fires on every selection, with null as its second argument.
        /// </summary>
        private void Layout_SelectPage(IDynamicEditorPage page)
        {
            if (!page.Ready)
            {
                using var wait = new WaitCursor();
                OnLoadPage?.Invoke(page);
            }

            OnSelectPage?.Invoke(this, null);
        }

        /// <summary>
        /// Only pages that were loaded, and so are Ready, receive OnUnloadPage.
        /// </summary>
        public void UnloadPages(bool saved)
        {
            if (Pages != null)
                foreach (IDynamicEditorPage page in Pages)
                {
                    if (page.Ready)
                    {
                        OnUnloadPage?.Invoke(page, saved);
                    }
                }
        }

        /// <summary>
        /// Clearing Ready on every page makes the next selection load it again. With PreloadPages
        /// set, OnLoadPage runs for every page straight away instead.
        /// </summary>
        private void LoadPages()
        {
            if (Pages != null && Layout != null)
            {
                using var wait = new WaitCursor();
                foreach (IDynamicEditorPage page in Pages)
                {
                    page.Ready = false;
                    page.EditorGrid = this;
                }
                Layout.LoadPages(Pages);

                if (PreloadPages)
                {
                    foreach (IDynamicEditorPage page in Pages)
                    {
                        OnLoadPage?.Invoke(page);
                    }
                }
            }
        }


        /// <summary>
        /// The order is fixed: set the pages, rebuild the columns through OnCustomiseColumns, build
        /// the layout and editors, then reload.
        /// </summary>
        public void Load(DynamicEditorPages pages)
        {
            SetPages(pages);
            _columns = new DynamicGridColumns();
            OnCustomiseColumns?.Invoke(this, _columns);

            CreateLayout();
            Reload();
        }
    }
}
