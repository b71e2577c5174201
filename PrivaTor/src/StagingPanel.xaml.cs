/*
 * Runs a staging workflow for setouts: a setout grid, one tab per setout document showing a PDF
 * editor, a manufacturing packet list and a component grid. Selecting rows in the setout grid goes
 * through SelectItems, which queries the first selected setout's documents, sorts them, rebuilds
 * the tabs and points the packet and component grids at that setout. Mark up locks a document to
 * the current employee and opens a temporary copy in the shell; Complete or Cancel then releases
 * it. The refreshing and approvalChanged flags tie the grid's refresh cycle to selection, so a
 * refresh started here makes the following selection reload everything. Panel settings, including
 * an optional C# script compiled on first use to customise imported setouts, are loaded in Setup
 * and edited through a setup action, and component files are imported through a chosen Importer
 * definition.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Wpf;
using PRS.Shared;
using Selnoto.Classes;
using ObmeLor.Scripting;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;
using Document = ObmeLor.Core.Document;
using MessageWindow = ObmeLor.Wpf.MessageWindow;
using Progress = ObmeLor.WPF.Progress;

namespace PrivaTor;

public partial class StagingPanel : UserControl, IPanel<Setout>
{
    public static readonly ImageSource lockImg = Lucide.lock_;
    public static readonly ImageSource menuImg = Lucide.settings_2;

    public string UserSettingsTag { get
        {
            return stagingSetoutGrid.UserSettingsTag;
        }
        set { stagingSetoutGrid.UserSettingsTag = value; }
    }

    private bool _allowCreatePackets;
    /// <summary>
    /// The local copy is what CanCreatePacketsFromSets reads; the grid receives the same value so
    /// both sides agree.
    /// </summary>
    public bool AllowCreatePackets
    {
        get
        {
            return _allowCreatePackets;
        }
        set
        {
            _allowCreatePackets = value;
            stagingSetoutGrid.AllowCreatePackets = value;
        }
    }

    private Job? _job;
    public Job? Job
    {
        get { return _job; }
        // Assigning a job pushes it to the setout grid and refreshes the grid straight away, so it
        // shows that job's setouts.
        set
        {
            _job = value;
            stagingSetoutGrid.Job = value;
            stagingSetoutGrid.Refresh(false);
        }
    }

    /// <summary>
    /// Holds a default instance until Setup loads the global configuration; EnsureScript and the
    /// settings setup action read from whichever instance is current.
    /// </summary>
    private Selnoto.Classes.StagingPanellSettings _settings = new Selnoto.Classes.StagingPanellSettings();
    /// <summary>
    /// Always the first entry of selectedSetouts, because SelectItems assigns both together; null
    /// when no rows are selected.
    /// </summary>
    private Setout? selectedSetout;
    private IReadOnlyList<Selnoto.Classes.Setout> selectedSetouts = new List<Selnoto.Classes.Setout>();
    private Selnoto.Classes.SetoutDocument[]? _documents;

    /// <summary>
    /// Filled in Setup; AddPacketButton_Click reads its Rows, so Setup has to run before that
    /// button is used.
    /// </summary>
    private CoreTable _templateGroups;

    /// <summary>
    /// Wraps one setout document for display as a tab, exposing title, superceded and lock state
    /// with change notification, and holding the tab's PDF editor once TabSelected creates it.
    /// </summary>
    public class DocumentTab: System.ComponentModel.INotifyPropertyChanged
    {
        private Selnoto.Classes.SetoutDocument _document;

        [MemberNotNull(nameof(_document))]
        public Selnoto.Classes.SetoutDocument Document
        {
            get => _document;
            // The handler is removed from the previous document before the new one is attached, so
            // one tab never listens to two documents; the weak manager stops the document's event
            // from keeping the tab alive.
            set
            {
                if (_document is not null)
                    WeakEventManager<Selnoto.Classes.SetoutDocument, System.ComponentModel.PropertyChangedEventArgs>.RemoveHandler(_document, "PropertyChanged", SetoutDocument_Changed);
                _document = value;
                WeakEventManager<Selnoto.Classes.SetoutDocument, System.ComponentModel.PropertyChangedEventArgs>.AddHandler(value, "PropertyChanged", SetoutDocument_Changed);
            }
        }


        /// <summary>
        /// Only the lock owner's ID affects Locked; the document has to raise this exact dotted
        /// property path for bindings on Locked to update.
        /// </summary>
        private void SetoutDocument_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Staging.LockedBy.ID")
                DoPropertyChanged(nameof(Locked));
        }

        public string Title
        {
            get
            {
                // For a superceded document named plan.pdf this gives "(Superceded) plan.pdf";
                // otherwise just plan.pdf.
                return Superceded ? "(Superceded) " + Document.Document.FileName : Document.Document.FileName;
            }
        }

        public bool Superceded
        {
            // Superceded is stored as a date: setting it to true stamps the current time and false
            // resets it to DateTime.MinValue. Callers have to save the document themselves.
            get
            {
                return !Document.Superceded.IsEmpty();
            }
            set
            {
                Document.Superceded = value ? DateTime.Now : DateTime.MinValue;
                DoPropertyChanged(nameof(Superceded));
                // Title is derived from Superceded, so it is notified as well or the tab header
                // would keep its old text.
                DoPropertyChanged(nameof(Title));
            }
        }

        public bool Locked
        {
            get
            {
                // True only when someone other than the current employee holds the lock; an
                // unlocked document, or one the current employee locked, is not Locked.
                return Document.Staging.LockedBy.ID != App.EmployeeID && Document.Staging.LockedBy.ID != Guid.Empty;
            }
        }

        /// <summary>
        /// Stays null until the tab is first selected; TabSelected creates it once and reuses it
        /// afterwards.
        /// </summary>
        private PDFEditorControl _pdfEditor;

        public PDFEditorControl PdfEditor
        {
            get { return _pdfEditor; }
            set
            {
                _pdfEditor = value;
                DoPropertyChanged();
            }
        }

        public DocumentTab(Selnoto.Classes.SetoutDocument document)
        {
            Document = document;
        }

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so the PdfEditor setter raises
        /// "PdfEditor" without passing it.
        /// </summary>
        private void DoPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

    /// <summary>
    /// Derived from the selected document's lock in TabSelected: Markup when unlocked, Complete
    /// when the current employee holds the lock, Locked when someone else does.
    /// </summary>
    public enum DocumentMode
    {
        Markup,
        Complete,
        Locked
    }
    
    /// <summary>
    /// Cached results of compiling the settings script; they belong to _script and are refreshed by
    /// EnsureScript.
    /// </summary>
    private MethodInfo? _customiseSetoutsMethod;
    private object? _scriptObject;

    private ScriptDocument? _script;

    /// <summary>
    /// Each read runs EnsureScript first, so a script edited in the settings is recompiled the next
    /// time it is used.
    /// </summary>
    private MethodInfo? CustomiseSetoutsMethod
    {
        get
        {
            EnsureScript();
            return _customiseSetoutsMethod;
        }
    }

    private object? ScriptObject
    {
        get
        {
            EnsureScript();
            return _scriptObject;
        }
    }

    private ScriptDocument? Script
    {
        get
        {
            EnsureScript();
            return _script;
        }
    }

    /// <summary>
    /// The cache is kept only while its text equals the current settings script; any difference
    /// drops it so a compile happens below.
    /// </summary>
    private void EnsureScript()
    {
        if (_script is not null && _script.Text != _settings.Script)
            _script = null;
        // Compiling only happens when nothing is cached and the settings hold a non-blank script;
        // a failed compile throws, and the exception reaches whoever read the property.
        if (_script == null && !_settings.Script.IsNullOrWhiteSpace())
        {
            _script = new ScriptDocument(_settings.Script);
            if (_script.Compile() == false)
                throw new Exception("Script in Staging Panel Settings failed to compile!");
            
            // Looks up an object of the script's "Module" type and its CustomiseSetouts method,
            // which stagingSetoutGrid_OnCustomiseSetouts invokes with a single
            // CustomiseSetoutsArgs.
            _scriptObject = _script?.GetObject("Module");
            _customiseSetoutsMethod = _script?.GetMethod("Module", "CustomiseSetouts");
        }
    }
    
    private Selnoto.Classes.SetoutDocument[]? Documents
    {
        get => _documents;
        // Every assignment builds fresh tabs, so PDF editors from earlier tabs are discarded;
        // assigning null leaves an empty tab list.
        set
        {
            _documents = value;
            _tabs = _documents?.ToArray(x => new DocumentTab(x)) ?? Array.Empty<DocumentTab>();
            DocumentTabs.ItemsSource = _tabs;
            // The last tab is selected. With the sort in SelectItems, that is the newest active
            // document, or the most recently superceded one when none are active.
            if (_tabs.Length > 0)
            {
                SelectDocumentTab(_tabs[^1]);
            }
        }
    }
    
    private DocumentTab[] _tabs = Array.Empty<DocumentTab>();

    public StagingPanel()
    {
        InitializeComponent();
        // SectionName is get-only, so it can be set only here in the constructor.
        SectionName = nameof(StagingPanel);
    }

    /// <summary>
    /// Loads the global staging settings and the template groups, hands the settings to the setout
    /// grid and refreshes both grids; this must run before packet creation or the settings action
    /// is used.
    /// </summary>
    public void Setup()
    {
        _settings = new GlobalConfiguration<Selnoto.Classes.StagingPanellSettings>("").Load();
        _templateGroups = new Client<ManufacturingTemplateGroup>().Query();
        stagingSetoutGrid.PanelSettings = _settings;
        stagingSetoutGrid.Refresh();
        SetoutComponentGrid.Refresh();
    }

    /// <summary>
    /// Packets are visible only when neither split panel shows its master side alone; the packet
    /// and component grids receive a setout only while visible, and NestedPanel_OnChanged catches
    /// them up when the layout changes.
    /// </summary>
    private bool CanViewPackets()
    {
        return MainPanel.View != DynamicSplitPanelView.Master && NestedPanel.View != DynamicSplitPanelView.Master;
    }

    private void NestedPanel_OnChanged(object? sender, DynamicSplitPanelSettings e)
    {
        if (CanViewPackets())
        {
            ManufacturingPacketList.Setout = selectedSetout;
            SetoutComponentGrid.Setout = selectedSetout;
        }
    }

    private DocumentMode _mode;
    private DocumentMode Mode
    {
        get { return _mode; }
        set { SetMode(value); }
    }

    private void SetMode(DocumentMode mode)
    {
        _mode = mode;
    }

    private void ClearDocuments()
    {
        Documents = null;
    }

    private void DocumentTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DocumentTabs.SelectedItem is not DocumentTab tab) return;
        TabSelected(tab);
    }

    private void DynamicTabItem_ToolTipOpening(object sender, ToolTipEventArgs e)
    {
        
    }

    /// <summary>
    /// The tooltip shows who holds the lock; for unlocked tabs the event is marked handled so no
    /// tooltip opens.
    /// </summary>
    private void DockPanel_ToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (sender is not FrameworkElement panel) return;
        if (panel.DataContext is not DocumentTab tab) return;
        if (tab.Locked)
            panel.ToolTip = "Locked by " + tab.Document.Staging.LockedBy.Name;
        else
            e.Handled = true;
    }

    private void DocumentTabs_OnCreateTab(object sender, DynamicTabControlEventArgs args)
    {
        // The default new-tab behaviour is cancelled; the plus button instead uploads files as
        // documents of the selected setout, and does nothing when no setout is selected.
        args.Cancel = true;
        if (selectedSetout is null) return;
        var uploadDocuments = stagingSetoutGrid.UploadNew();
        foreach (var doc in uploadDocuments)
        {
            // Each uploaded document's Entity is linked to the selected setout before saving, so
            // the upload attaches to that setout.
            doc.Entity.CopyFrom(selectedSetout);
        }

        Client.Save(uploadDocuments, "Uploaded to setout");
        // Setting refreshing first makes the selection event raised by this refresh reload the
        // documents, so the new tabs appear.
        refreshing = true;
        stagingSetoutGrid.Refresh(false);
    }

    private void TabItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not DynamicTabItem item) return;
        if (item.DataContext is not DocumentTab tab) return;
        e.Handled = true;
        DocumentContextMenu(tab);
    }

    /// <summary>
    /// Example: LockedBy.ID empty gives Markup, equal to App.EmployeeID gives Complete, any other
    /// ID gives Locked.
    /// </summary>
    private void TabSelected(DocumentTab tab)
    {
        var mode = tab.Document.Staging.LockedBy.ID == Guid.Empty ? DocumentMode.Markup :
            tab.Document.Staging.LockedBy.ID == App.EmployeeID ? DocumentMode.Complete : DocumentMode.Locked;

        // The editor is created once per tab and keeps the edit permission worked out from the
        // mode at that moment; only the panel mode is updated on later selections.
        if (tab.PdfEditor is null)
        {
            tab.PdfEditor = new PDFEditorControl()
            {
                LineColor = "#FF0000",
                TextSize = 12,
                SaveAllowed = Security.IsAllowed<CanMarkUpSetouts>(),
                EditAllowed = mode != DocumentMode.Locked,
                Watermark = tab.Document.Superceded.IsEmpty() ? "" : "SUPERCEDED",
                Document = tab.Document,
            };
        }
        
        SetMode(mode);
    }
    
    private void SelectDocumentTab(DocumentTab tab)
    {
        // TabSelected is also called directly because SelectionChanged only fires when the
        // selected item actually changes; a second call just resets the mode.
        DocumentTabs.SelectedItem = tab;
        TabSelected(tab);
    }

    private void DocumentMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.DataContext is not DocumentTab tab) return;
        // Passing the clicked element as parent anchors the menu to the button rather than the
        // mouse position.
        DocumentContextMenu(tab, element);
    }

    /// <summary>
    /// Mark-up actions are offered only to users allowed to mark up, and only for the selected tab,
    /// because _mode reflects the selected tab's lock state.
    /// </summary>
    private void DocumentContextMenu(DocumentTab tab, UIElement? parent = null)
    {
        var contextMenu = new System.Windows.Controls.ContextMenu();
        contextMenu.PlacementTarget = parent;
        if(Security.IsAllowed<CanMarkUpSetouts>() && tab == DocumentTabs.SelectedItem)
        {
            if (_mode == DocumentMode.Markup)
            {
                contextMenu.AddItem("Mark Up", null, tab.Document, MarkUpButton_Click);
                // Update Original is offered when the stored file's CRC no longer matches the CRC
                // recorded from its original path, and only when that path is set.
                if (tab.Document.Document.CRC != tab.Document.Staging.OriginalCRC && !(tab.Document.Staging.OriginalPath?.IsNullOrWhiteSpace() ?? true))
                {
                    contextMenu.AddItem("Update Original", null, tab.Document, UpdateOriginalButton_Click);
                }
            }
            else if (_mode == DocumentMode.Complete)
            {
                contextMenu.AddItem("Complete", null, tab.Document, Complete_Click);
                contextMenu.AddItem("Cancel Mark Up", null, tab.Document, CancelMarkUp_Click);
            }
        }
        contextMenu.AddSeparatorIfNeeded();
        if(tab.Document.Superceded.IsEmpty())
        {
            contextMenu.AddItem("Supercede", null, tab, SupercedeDocument);
        }
        else
        {
            contextMenu.AddItem("Reactivate document", null, tab, UnsupercedeDocument);
        }
        // Remove is shown only when the user may delete setout documents.
        if (Security.CanDelete<Selnoto.Classes.SetoutDocument>())
        {
            contextMenu.AddSeparatorIfNeeded();
            contextMenu.AddItem("Remove Document", null, tab, RemoveDocument);
        }
        // The menu opens only if at least one item was added.
        if(contextMenu.Items.Count > 0)
            contextMenu.IsOpen = true;
    }

    private void RemoveDocument(DocumentTab tab)
    {
        if (MessageWindow.ShowYesNo("Are you sure you wish to remove this document?",
                "Confirm Removal") != true)
            return;
        // After deletion, refreshing makes the reselection reload the document list so the tab
        // disappears.
        Client.Delete(tab.Document, "Deleted by user");
        refreshing = true;
        stagingSetoutGrid.Refresh(false);
    }

    private void Border_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.Tag is not DocumentTab tab) return;
        e.Handled = true;
        DocumentContextMenu(tab);
    }

    private void UnsupercedeDocument(DocumentTab tab)
    {
        // The flag is saved at once, then the selected grid row's counts are patched from memory
        // instead of re-querying.
        tab.Superceded = false;
        Client.Save(tab.Document, "Set document to not be superceded");
        UpdateStagingSetoutGrid();
    }

    private void SupercedeDocument(DocumentTab tab)
    {
        tab.Superceded = true;
        Client.Save(tab.Document, "Superceded document");
        UpdateStagingSetoutGrid();
    }

    private void ApproveAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Approving changes the unapproved count, so the selected grid row is patched afterwards.
        ManufacturingPacketList.ApproveAll();
        UpdateStagingSetoutGrid();
    }

    private void MarkUpButton_Click(Selnoto.Classes.SetoutDocument document)
    {
        // The mode moves to Complete before the document is locked and opened, so the next context
        // menu offers Complete and Cancel Mark Up.
        Mode = DocumentMode.Complete;
        MessageBox.Show("IMPORTANT - press save in your document editor, then press the Complete Button in PRS");
        OnMarkupSelected(document);
    }

    private void CancelMarkUp_Click(Selnoto.Classes.SetoutDocument document)
    {
        // Clearing the save path and copying a blank employee into LockedBy releases the lock; the
        // file content is left as it is.
        document.Staging.SavePath = "";
        document.Staging.LockedBy.CopyFrom(new Selnoto.Classes.Employee());
        Client.Save(document, "Cancelled mark up");
        refreshing = true;
        stagingSetoutGrid.Refresh(false);
    }

    private void Complete_Click(Selnoto.Classes.SetoutDocument document)
    {
        // Yes supercedes the old document, No replaces it, and Cancel returns without changing the
        // mode.
        var result = MessageWindowBuilder.Display(MessageWindowBuilder
            .Message(MessageWindow.New().Title("Supercede?"),
                "Do you wish to supercede the old document, or replace it?")
            .AddYesButton("Supercede").AddNoButton("Replace").AddCancelButton());
        if (result.Result == MessageWindowResult.Cancel) return;
        OnMarkupComplete(document, result.Result == MessageWindowResult.Yes);
        Mode = DocumentMode.Markup;
    }

    private void UpdateOriginalButton_Click(Selnoto.Classes.SetoutDocument document)
    {
        // Only the Data column of the stored document is fetched, which is all that is written
        // back to the original path.
        var original = Client.Query<Document>(filter: Filter<Document>.Where(x => x.ID).IsEqualTo(document.Document.ID), columns: Columns.None<Document>().Add(x => x.Data)).Rows.FirstOrDefault()?.Get<Document, byte[]>(x => x.Data);
        if (original is null || original.Length == 0)
        {
            MessageBox.Show("Document not found");
            return;
        }

        try
        {
            // The CRC is recorded only after the write succeeds, so once saved the current and
            // original CRCs match and Update Original is no longer offered; a failed write saves
            // nothing and shows the error.
            File.WriteAllBytes(document.Staging.OriginalPath, original);
            document.Staging.OriginalCRC = original.CalculateCRC();
            Client.Save(document, "Updated Source File with markups");
        }
        catch (Exception e)
        {
            MessageBox.Show("Unable to update " + document.Staging?.OriginalPath + "!\n\n" + e.Message);
        }
    }
    /// <summary>
    /// Loads the full stored document, locks the setout document to the current employee, writes a
    /// temporary copy and opens it with the shell's default application.
    /// </summary>
    private void OnMarkupSelected(Selnoto.Classes.SetoutDocument _document)
    {
        if (selectedSetout is null)
        {
            MessageBox.Show("Please select a setout first.");
            return;
        }
        
        var document = Client.Query<Document>(
            filter: Filter<Document>.Where(x => x.ID).IsEqualTo(_document.Document.ID), 
            columns: null).ToObjects<Document>().FirstOrDefault();
        if (document is null)
        {
            Logger.Send(LogType.Error, "", $"Document with ID {_document.Document.ID} could not be found.");
            MessageBox.Show("Error: the selected document could not be found in the database.");
        }
        else
        {
            // The copy goes into the temp folder under the document's own file name, so documents
            // with the same name share one path.
            var path = Path.Combine(Path.GetTempPath(), document.FileName);
            _document.Staging.SavePath = path;
            _document.Staging.LockedBy.ID = App.EmployeeID;
            _document.Staging.LockedBy.Name = App.EmployeeName;
                    
            // The lock is saved before the file is written and opened, so other users see it as
            // locked while it is edited.
            Client.Save(_document, "Locked from Staging Screen");
            File.WriteAllBytes(path, document.Data);

            // UseShellExecute opens the file with its associated application; disposing the
            // Process object does not close that application.
            using var process = new System.Diagnostics.Process();
            process.StartInfo = new System.Diagnostics.ProcessStartInfo { UseShellExecute = true, FileName = path };
            process.Start();
            refreshing = true;
            stagingSetoutGrid.Refresh(false);
        }
    }

    private void OnMarkupComplete(Selnoto.Classes.SetoutDocument _document, bool supercede)
    {
        // With no selected setout nothing happens; otherwise the setout grid's static helpers
        // either supercede the document with the edited file or reload it in place, and the grid
        // refresh then reloads the tabs.
        if (selectedSetout is null) return;
        if (supercede)
        {
            StagingSetoutGrid.SupercedeFile(_document, selectedSetout);
        }
        else
        {
            StagingSetoutGrid.ReloadFile(_document);
        }
        refreshing = true;
        stagingSetoutGrid.Refresh(false);
    }

    /// <summary>
    /// Set just before each grid refresh started here and cleared in
    /// stagingSetoutGrid_AfterRefresh; while true, SelectItems always reloads documents and
    /// packets.
    /// </summary>
    private bool refreshing = false;
    /// <summary>
    /// Set when an approval changes in the grid and consumed after the next refresh, which then
    /// reapplies the current selection with a forced reload.
    /// </summary>
    private bool approvalChanged = false;

    private void stagingSetoutGrid_AfterRefresh(object? sender, AfterRefreshEventArgs args)
    {
        refreshing = false;
        if (approvalChanged)
        {
            SelectItems(stagingSetoutGrid.SelectedRows, true);
            approvalChanged = false;
        }
    }

    private void stagingSetoutGrid_OnApprovalChanged()
    {
        approvalChanged = true;
    }

    private void SelectItems(CoreRow[] rows, bool forceRefresh)
    {
        // Each selected row becomes a Setout object; an empty row array gives an empty list and a
        // null selectedSetout.
        List<Selnoto.Classes.Setout> newSetouts = new();
        foreach (var row in rows)
        {
            newSetouts.Add(row.ToObject<Selnoto.Classes.Setout>());
        }
        // Shortcut for an unchanged selection: same count and every old ID present in the new set.
        // Example: {A,B} reselected as {B,A} only swaps objects, so selectedSetout becomes B
        // without reloading documents or packets.
        if (!refreshing && !forceRefresh && selectedSetouts.Count == newSetouts.Count && !selectedSetouts.Any(x => !newSetouts.Any(y => x.ID == y.ID)))
        {
            selectedSetouts = newSetouts;
            selectedSetout = selectedSetouts.FirstOrDefault();
            return;
        }
        selectedSetouts = newSetouts;
        selectedSetout = selectedSetouts.FirstOrDefault();
        AddPacketButton.IsEnabled = selectedSetout != null;
        // An empty selection clears the tabs, packet list and component grid, disables the packet
        // buttons and resets the mode to Markup.
        if (selectedSetout is null)
        {
            ClearDocuments();
            ManufacturingPacketList.Setout = null;
            CollapsePacketsButton.IsEnabled = false;
            SetoutComponentGrid.Setout = null;
            ApproveAllButton.IsEnabled = false;
            SetMode(DocumentMode.Markup);
            return;
        }
        
        // Only the listed columns are loaded; the tabs, sorting, lock checks and Update Original
        // check depend on exactly these.
        var documents = new Client<Selnoto.Classes.SetoutDocument>().Query(
            filter: Filter<Selnoto.Classes.SetoutDocument>.Where(x => x.Entity.ID).IsEqualTo(selectedSetout.ID),
            columns: Columns.None<Selnoto.Classes.SetoutDocument>()
                .Add(x => x.ID)
                .Add(x => x.Superceded).Add(x => x.Document.ID)
                .Add(x => x.Document.FileName).Add(x => x.Document.CRC)
                .Add(x => x.Staging.SavePath).Add(x => x.Staging.OriginalCRC)
                .Add(x => x.Staging.OriginalPath).Add(x => x.Created)
                .Add(x => x.Staging.LockedBy.ID).Add(x => x.Staging.LockedBy.Name)).ToArray<Selnoto.Classes.SetoutDocument>();
        
        // A setout without documents shows a message and clears the views, but leaves the mode as
        // it was.
        if(documents.Length == 0)
        {
            MessageBox.Show("No documents found for this setout.");
            ClearDocuments();
            ManufacturingPacketList.Setout = null;
            CollapsePacketsButton.IsEnabled = false;
            SetoutComponentGrid.Setout = null;
            ApproveAllButton.IsEnabled = false;
            return;
        }
        
        // Superceded documents come first, ordered by when they were superceded, then active ones
        // ordered by creation. Example: X superceded, Y and Z active with Y created first, sorts
        // to X, Y, Z, so Z's tab is selected.
        Array.Sort(documents,
            (a, b) =>
            {
                if (a.Superceded != DateTime.MinValue)
                {
                    if (b.Superceded != DateTime.MinValue)
                        return a.Superceded.CompareTo(b.Superceded);
                    return -1;
                }
                else
                {
                    if (b.Superceded != DateTime.MinValue)
                        return 1;
                    return a.Created.CompareTo(b.Created);
                }
            });
        Documents = documents;
        if (CanViewPackets())
        {
            ManufacturingPacketList.Setout = selectedSetout;
            SetoutComponentGrid.Setout = selectedSetout;
        }

        CollapsePacketsButton.IsEnabled = true;
        // Approve All is enabled from the setout's stored unapproved packet count rather than from
        // the packet list.
        ApproveAllButton.IsEnabled = selectedSetout.UnapprovedPackets > 0;
    }

    private void StagingSetoutGrid_OnSelectItem(object? sender, DynamicGridSelectionEventArgs e)
    {
        // A null row set is treated as an empty selection, which clears the views.
        SelectItems(e.Rows ?? Array.Empty<CoreRow>(), false);
    }

    public bool IsReady
    {
        get;
        set;
    }

    public string SectionName { get; }

    public event DataModelUpdateEvent? OnUpdateDataModel;

    public void CreateToolbarButtons(IPanelHost host)
    {
        PrivaTor.ProjectSetupActions.JobStatuses(host);
        PrivaTor.ProjectSetupActions.DrawingTemplates(host);
        host.CreateSetupSeparator();
        PrivaTor.ProjectSetupActions.JobSpreadsheetTemplates(host);
        host.CreateSetupSeparator();
        PrivaTor.ProjectSetupActions.SetoutGroups(host);
        host.CreateSetupSeparator();
        // The settings are passed as a function so the action reads the current instance at click
        // time, after Setup has replaced the default one.
        SetoutsConfigurationSettings(host, () => _settings);
        host.CreateSetupAction(new PanelAction
        {
            Caption = "Component Import Profiles",
            ImageSource = Lucide.xls,
            OnExecute = ConfigComponentProfiles
        });
        host.CreateSetupAction(new PanelAction
        {
            Caption = "Template Products",
            ImageSource = Lucide.shopping_bag,
            OnExecute = action =>
            {
                // Opens a list for the template group to product mappings, which
                // DistributeProducts_Click uses to assign components to packets.
                var masterList =
                    new MasterList(typeof(ManufacturingTemplateGroupProducts));
                masterList.ShowDialog();
            }
        });
        PrivaTor.SystemSetupActions.ERPStatuses(host);
    }

    private void ConfigComponentProfiles(PanelAction obj)
    {
        // Opens the import definitions for packet components, the same definitions
        // stagingSetoutGrid_OnParseComponentFile chooses from.
        var grid = new DynamicImportList(typeof(ManufacturingPacketComponent), Guid.Empty);
        grid.ShowDialog();
    }

    /// <summary>
    /// Static so another panel can offer the same settings action with its own settings getter.
    /// </summary>
    public static void SetoutsConfigurationSettings(IPanelHost host, Func<Selnoto.Classes.StagingPanellSettings> getSettings)
    {
        host.CreateSetupAction(new PanelAction
        {
            Caption = "Setouts Configuration",
            ImageSource = Lucide.pencil_ruler,
            OnExecute = action => { ConfigSettingsClick(getSettings()); }
        });
    }

    private static void ConfigSettingsClick(Selnoto.Classes.StagingPanellSettings settings)
    {
        var grid = new DynamicItemsListGrid<Selnoto.Classes.StagingPanellSettings>();
        grid.OnCustomiseEditor += Grid_OnCustomiseEditor;
        // The passed instance is edited in place and saved globally unless the editor returns
        // false; a null result also saves. Because it is the panel's own instance, EnsureScript
        // sees a changed script on its next use.
        if (grid.EditItems(new[] { settings }) != false)
        {
            new GlobalConfiguration<Selnoto.Classes.StagingPanellSettings>("").Save(settings);
        }
    }

    private static void Grid_OnCustomiseEditor(IDynamicEditorForm sender,
        Selnoto.Classes.StagingPanellSettings[]? items,
        DynamicGridColumn column, BaseEditor editor)
    {
        // Only the Script column is customised; its editor opens a C# script window seeded with
        // the current script, or the default script when the current one is blank.
        if (items?.FirstOrDefault() is not { } settings) return;
        if (column.ColumnName == nameof(Selnoto.Classes.StagingPanellSettings.Script))
        {
            if (editor is ScriptEditor sedit)
            {
                sedit.Type = ScriptEditorType.Custom;
                sedit.OnEditorClicked += () =>
                {
                    var editor = new ScriptEditorWindow((settings.Script.NotWhiteSpaceOr(null) ?? Selnoto.Classes.StagingPanellSettings.DefaultScript()),
                        SyntaxLanguage.CSharp, "ScriptEditor");
                    if (editor.ShowDialog() == true)
                    {
                        // On OK the new script goes into the form and straight into the settings
                        // object.
                        sender.SetEditorValue(column.ColumnName, editor.Script);
                        settings.Script = editor.Script;
                    }
                };
            }
        }
    }
    

    public void Heartbeat(TimeSpan time)
    {
        
    }

    public void Refresh()
    {
        // Marks refreshing so the reselection after the refresh reloads documents and packets,
        // then recalculates the time label.
        refreshing = true;
        stagingSetoutGrid.Refresh(false);
        CalculateTime();
    }

    private void stagingSetoutGrid_OnRefreshPackets()
    {
        if (CanViewPackets())
        {
            ManufacturingPacketList.Refresh();
        }
    }

    public Dictionary<string, object[]> Selected()
    {
        return new Dictionary<string, object[]>();
    }

    public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
    {
        
    }
    
    public DataModel? DataModel(Selection selection)
    {
        // The data model covers all setouts regardless of the current selection.
        return new AutoDataModel<Setout>(new Filter<Setout>().All());
    }

    private void AddPacketButton_Click(object sender, RoutedEventArgs e)
    {
        // Packet sets are offered only when CanCreatePacketsFromSets allows; with neither sets nor
        // template groups, a blank packet is added straight away without a menu.
        var sets = CanCreatePacketsFromSets() ? ManufacturingPacketFactory.LoadVisiblePacketSets() : Array.Empty<ManufacturingPacketSet>();
        if (!sets.Any() && !_templateGroups.Rows.Any())
        {
            ManufacturingPacketList.Add(null);
            UpdateStagingSetoutGrid();
            return;
        }
        var contextMenu = new ContextMenu();
        ManufacturingPacketFactory.BuildCreatePacketsMenu(contextMenu, sets, _templateGroups,
            CreatePacketsFromSet,
            group =>
            {
                ManufacturingPacketList.Add(group);
                UpdateStagingSetoutGrid();
            },
            ManufacturingPacketList.Packets.Any() ? () =>
            {
                ManufacturingPacketList.Add(ManufacturingPacketList.Packets.Last().TemplateGroup);
                UpdateStagingSetoutGrid();
            } : null);
        contextMenu.IsOpen = true;
    }

    private bool CanCreatePacketsFromSets()
    {
        // Creating from sets needs the AllowCreatePackets flag, a selected setout in Loaded status
        // and approval permission.
        return AllowCreatePackets && selectedSetout is not null 
            && selectedSetout.Status == SetoutStatus.Loaded 
            && Security.IsAllowed<CanApproveSetouts>();
    }

    private void CreatePacketsFromSet(ManufacturingPacketSet set)
    {
        if (selectedSetout is null) return;
        bool replace = false;
        // With existing packets the user chooses Replace or Add; closing or cancelling the prompt
        // aborts. Example: 3 packets with 1 issued produce a message mentioning 3 packets and that
        // 1 issued packet is kept on replace.
        if (ManufacturingPacketList.Packets.Any())
        {
            var issued = ManufacturingPacketList.Packets.Count(x => !x.Issued.IsEmpty());

            string message = $"This setout already has {ManufacturingPacketList.Packets.Length} packet(s).\n\nReplace them with '{set.Code}', or add '{set.Code}' to them?";
            if (issued > 0)
            {
                message += $"\n\n{issued} packet(s) have already been issued to the factory and will be kept if you replace.";
            }
            var result = MessageWindowBuilder.Display(MessageWindowBuilder
                .Message(new MessageWindow().Title("Create Packets"), message).AddYesButton("Replace").AddNoButton("Add").AddCancelButton()).Result;
            if (result is not (MessageWindowResult.Yes or MessageWindowResult.No))
                return;
            replace = result == MessageWindowResult.Yes;
        }
        // Runs for the single selected setout and set, then reloads the packet list and patches
        // the grid row.
        ManufacturingPacketFactory.CreateFromSets([selectedSetout], [set.ID], replace);
        ManufacturingPacketList.Refresh();
        UpdateStagingSetoutGrid();
    }

    private void UpdateStagingSetoutGrid()
    {
        // Patches the first selected row from data already in memory instead of re-querying.
        // Example: 4 packets with 1 whose Approved is MinValue sets Packets to 4 and
        // UnapprovedPackets to 1; ActivateDocuments counts documents that are not superceded.
        var row = stagingSetoutGrid.SelectedRows.FirstOrDefault();
        if (row is not null)
        {
            var packets = ManufacturingPacketList.Packets;
            row.Set<Setout, int>(x => x.Packets, packets.Length);
            row.Set<Setout, int>(x => x.UnapprovedPackets, packets.Count(x => x.Approved == DateTime.MinValue));
            row.Set<Setout, int>(x => x.ActivateDocuments, Documents?.Count(x => x.Superceded.IsEmpty()) ?? 0);
            // Invalidating the row repaints it with the patched values.
            stagingSetoutGrid.InvalidateRow(row);
            
        }
    }

    private void CollapsePacketsButton_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the packet list; the label is updated from the OnCollapsed event
        // rather than here.
        if (ManufacturingPacketList.Collapsed())
        {
            ManufacturingPacketList.Uncollapse();
        }
        else
        {
            ManufacturingPacketList.Collapse();
        }
    }

    private void ManufacturingPacketList_OnCollapsed(bool collapsed)
    {
        if (collapsed)
        {
            CollapsePacketsButton.Content = "Expand";
        }
        else
        {
            CollapsePacketsButton.Content = "Collapse";
        }
    }

    private void stagingSetoutGrid_OnCustomiseSetouts(IReadOnlyList<StagingSetoutGrid.ImportedSetoutDocument> setouts)
    {
        // Runs only when the settings script compiled and provides both the Module object and its
        // CustomiseSetouts method; a failed compile throws out of this handler.
        if (CustomiseSetoutsMethod is not null && ScriptObject is not null)
        {
            // The script receives the imported setouts as an immutable list of Setout and Document
            // pairs.
            CustomiseSetoutsMethod?.Invoke(ScriptObject, new[]
            {
                new CustomiseSetoutsArgs(setouts.Select(x => new Tuple<Setout, Document>(x.Setout, x.Document))
                    .ToImmutableList())
            });
        }
    }

    private void StagingSetoutGrid_OnOnDoubleClick(object sender, System.ComponentModel.HandledEventArgs args)
    {
         // A double-click loads the packets and components whatever CanViewPackets says, then
         // switches both split panels so they are visible.
         ManufacturingPacketList.Setout = selectedSetout;
         SetoutComponentGrid.Setout = selectedSetout;
         MainPanel.View = DynamicSplitPanelView.Detail;
         NestedPanel.View = DynamicSplitPanelView.Combined;
         args.Handled = true;
    }

    private void CalculateTime()
    {
        if (selectedSetout != null)
        {
            var time = ManufacturingPacketList.TimeRequired();

            // Two decimal places of total hours; for example 90 minutes shows as "1.50 hours".
            TimeRequired.Content = $"{time.TotalHours:F2} hours";
        }
        else
        {
            TimeRequired.Content = "N/A";
        }
        
    }

    /// <summary>
    /// Any packet change recomputes the time, patches the grid row, reloads components and enables
    /// Approve All only while some packet's Approved date is empty.
    /// </summary>
    private void ManufacturingPacketList_OnChanged(object? sender, EventArgs e)
    {
        CalculateTime();
        UpdateStagingSetoutGrid();
        SetoutComponentGrid.Setout = selectedSetout;
        ApproveAllButton.IsEnabled = selectedSetout != null && ManufacturingPacketList.Packets.Any(x => x.Approved.IsEmpty());
    }

    private void DoImport(Importer importer, string componentFileName, Guid setoutID)
    {
        // CreateImporter may change the file name through ref; if it cannot build an importer, the
        // import stops silently.
        if (!DynamicImportGrid.CreateImporter(importer, ref componentFileName, out var iimporter))
            return;
        
        var errors = new List<string>();
        var stagingSetoutComponents = new List<ManufacturingPacketComponent>();

        // Each saved entity is collected instead of written, and errors are gathered, so nothing
        // reaches the database until every check below passes.
        iimporter.OnLoad += Iimporter_OnLoad;
        iimporter.OnSave += (_, entity) =>
        {
            stagingSetoutComponents.Add((entity as ManufacturingPacketComponent)!);
        };
        iimporter.OnError += (_, error) =>
        {
            errors.Add(error);
        };
        
        using (var fs = new FileStream(componentFileName, FileMode.Open, FileAccess.Read))
        {
            if (iimporter.Open(fs))
            {
                if (iimporter.ReadHeader())
                {
                    // Lists each mapped field missing from the file's header; for example a
                    // mapping on a field the header lacks aborts the import and names that field.
                    var bad = iimporter.Mappings.Where(x => !string.IsNullOrWhiteSpace(x.Field) && !iimporter.Fields.Contains(x.Field)).Select(x => x.Field).ToArray();
                    if (!bad.Any())
                    {
                        iimporter.Import();
                        if (errors.Any())
                        {
                            MessageBox.Show(
                                $@"Import for component file {componentFileName} failed:
Some errors occurred: {String.Join('\n', errors)}", "Import failed");

                        }
                        else
                        {
                            bool canUpdate = true;
                            bool mixedSetouts = false;
                            // When a setout ID is given, components without a setout are assigned
                            // to it, components for a different setout are dropped with a warning,
                            // and matching ones are kept.
                            if (setoutID != Guid.Empty)
                            {
                                List<ManufacturingPacketComponent> correctComponents = new();
                                foreach (var comp in stagingSetoutComponents)
                                {
                                    if(comp.Setout.ID == Guid.Empty)
                                    {
                                        comp.Setout.ID = setoutID;
                                        correctComponents.Add(comp);
                                        continue;
                                    }
                                    else if(comp.Setout.ID != setoutID)
                                    {
                                        mixedSetouts = true;
                                        continue;
                                    }
                                    correctComponents.Add(comp);
                                }
                                stagingSetoutComponents = correctComponents;
                                if (mixedSetouts)
                                {
                                    MessageBox.Show("Warning: the lines in this file have conflicting setout numbers.",
                                        "Warning");
                                }
                            }
                            // Validation stops at the first component lacking a setout,
                            // description or dimensions unit, and then nothing is saved.
                            if (canUpdate)
                            {
                                foreach (var comp in stagingSetoutComponents)
                                {
                                    if(comp.Setout.ID == Guid.Empty)
                                    {
                                        MessageBox.Show("Component with no related setout cannot be imported.");
                                        canUpdate = false;
                                        break;
                                    }
                                    else if (comp.Description.IsNullOrWhiteSpace())
                                    {
                                        MessageBox.Show("Component with no description cannot be imported.");
                                        canUpdate = false;
                                        break;
                                    }
                                    else if (comp.Dimensions.Unit.ID == Guid.Empty)
                                    {
                                        MessageBox.Show("Component with no dimensions unit cannot be imported.");
                                        canUpdate = false;
                                        break;
                                    }
                                }
                            }
                            // All collected components are saved in one call only when every one
                            // passed validation.
                            if (canUpdate)
                            {
                                new Client<ManufacturingPacketComponent>().Save(stagingSetoutComponents,
                                    $"Imported from {componentFileName}");
                                SetoutComponentGrid.Refresh();
                            }
                            else
                            {
                                MessageBox.Show($"Import for component file {componentFileName} failed.",
                                    "Import failed");
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("Import Mappings do not match file headers!\n\n- " + string.Join("\n- ", bad),
                            "Import Failed");

                    }
                }
                else
                {
                    MessageBox.Show($"Unable to Read Headers from {Path.GetFileName(componentFileName)}");
                }
            }
            else
            {
                MessageBox.Show($"Unable to Open {Path.GetFileName(componentFileName)}");
            }
            // The importer is closed on every branch before the using block disposes the stream.
            iimporter.Close();
        }
    }

    /// <summary>
    /// Returns an empty table with columns only for the requested fields, so the importer starts
    /// with no existing rows.
    /// </summary>
    private CoreTable Iimporter_OnLoad(object sender, Type type, string[] fields, string ID)
    {
        CoreTable table = new CoreTable();
        table.LoadColumns(Columns.None<ManufacturingPacketComponent>().Add(fields));
        return table;
    }

    private void stagingSetoutGrid_OnParseComponentFile(string componentFileName, Guid setoutID)
    {
        try
        {
            // The importer is chosen by how many definitions exist for packet components: none
            // creates one through a form and saves it before importing, one is loaded and used,
            // several are offered in a filtered popup.
            var entityName = CoreUtils.EntityName(typeof(ManufacturingPacketComponent));
            var importers = new Client<Importer>().Query(
                filter: Filter<Importer>.Where(x => x.EntityName).IsEqualTo(entityName),
                columns: Columns.None<Importer>().Add(x => x.ID));
            if (importers.Rows.Count == 0)
            {
                var importer = new Importer { EntityName = entityName, FileName = componentFileName };
                var form = new DynamicImportForm(importer);
                if (form.ShowDialog() ?? false)
                {
                    new Client<Importer>().Save(importer);
                    DoImport(importer, componentFileName, setoutID);
                }
            }
            else if (importers.Rows.Count == 1)
            {
                var importer =
                    new Client<Importer>().Load(filter: Filter<Importer>.Where(x => x.ID).IsEqualTo(importers.Rows[0].Get<Importer, Guid>(x => x.ID))).First();
                DoImport(importer, componentFileName, setoutID);
            }
            else
            {
                var popup = new PopupList(typeof(Importer), Guid.Empty, []);
                popup.OnDefineFilter += t =>
                    Filter<Importer>.Where(x => x.EntityName).IsEqualTo(entityName);
                if (popup.ShowDialog() ?? false)
                {
                    var importer =
                        new Client<Importer>().Load(filter: Filter<Importer>.Where(x => x.ID).IsEqualTo(popup.ID)).First();
                    DoImport(importer, componentFileName, setoutID);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while choosing or running the import is logged with full detail and
            // shown to the user.
            Logger.Send(LogType.Error, "", "Error in file " + componentFileName + ": " + ex.FormatException());
            MessageBox.Show("Error opening " + componentFileName + ": " + ex.Message);
        }
    }

    private void DistributeProducts_Click(object sender, RoutedEventArgs e)
    {
        List<ManufacturingPacketComponent> updates = new();
        var components = SetoutComponentGrid.SelectedRows.ToObjects<ManufacturingPacketComponent>().ToArray();
        // Distribution works only for the selected components and the template groups of the
        // current packets, which limits the mapping query.
        var productids = components.Select(x => x.Product.ID).Distinct().ToArray();
        var packets = ManufacturingPacketList.Packets.ToArray();
        var groupids = packets.Select(x => x.TemplateGroup.ID).Distinct().ToArray();

        Progress.ShowModal("Checking Mappings", (progress) =>
        {
            var mappings = Client.Query<ManufacturingTemplateGroupProducts>(
                filter: Filter<ManufacturingTemplateGroupProducts>.Where(x => x.TemplateGroup.ID).InList(groupids)
                    .And(x => x.Product.ID).InList(productids),
                columns: Columns.None<ManufacturingTemplateGroupProducts>().Add(x => x.ID).Add(x => x.Product.ID)
                    .Add(x => x.TemplateGroup.ID)
            ).ToArray<ManufacturingTemplateGroupProducts>();
            foreach (var component in components)
            {
                // The first mapping for a component's product wins and the component goes to the
                // first packet with that template group; components with no mapping or matching
                // packet are left unchanged. Example: product P mapped to group G, packet K in
                // group G, so the component's packet becomes K.
                var mapping = mappings.FirstOrDefault(x => x.Product.ID == component.Product.ID);
                if (mapping is not null)
                {
                    var packet = packets.FirstOrDefault(x => x.TemplateGroup.ID == mapping.TemplateGroup.ID);
                    if (packet is not null)
                    {
                        component.Packet.ID = packet.ID;
                        updates.Add(component);
                    }
                }
            }

            progress.Report("Saving Manufacturing Packets");
            // Only changed components are saved, and nothing is saved when none matched; both
            // grids reload after the modal closes.
            if (updates.Count > 0)
            {
                Client.Save(updates, "Distributed from Staging Components Grid");
            }
        });
        SetoutComponentGrid.Refresh();
        ManufacturingPacketList.Refresh();
    }

    private void SetoutComponentGrid_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        // Distribute is enabled only while at least one component row is selected.
        Distribute.IsEnabled = e.Rows?.Any() == true;
    }
}
