/*
 * A WPF panel that shows meetings in a master grid, with editor forms and child grids for the
 * selected meeting's items, assignments, motions, tasks and documents. Selecting a meeting builds
 * one MeetingModel from its row and hands it to the meeting-level grids; selecting a meeting item
 * pushes its ID to the item-level grids. Edits in either detail form are saved straight away
 * through a client and copied back into the matching grid row. The cached start, duration and
 * finish let a time-field change be skipped when the value is unchanged. MeetingTaskGrid lists the
 * kanban links for the model's meeting, with edit and unlink buttons.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using Selnoto.Classes;
using PRSClasses;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System.Windows.Controls;
using ObmeLor.Wpf;
using ObmeLor.Clients;
using System.Windows;
using System.IO;
using ObmeLor.WPF;
using System.Windows.Media;

namespace PrivaTor
{
    public partial class MeetingPanel : UserControl, IPanel<Meeting>
    {
        
        /// <summary>
        /// This grid is not shown itself. It only initialises MeetingItemDetailsForm and raises
        /// that form's editor events, which the constructor hooks up.
        /// </summary>
        private DynamicGrid<MeetingItem> MeetingItemGrid = new DynamicDataGrid<MeetingItem>();

        public MeetingPanel()
        {
            InitializeComponent();
            MeetingItemGrid.OnEditorValueChanged += new EditorValueChangedHandler(MeetingItemGrid_OnEditorValueChanged);
            MeetingItemGrid.OnCustomiseEditor += new OnCustomiseEditor<MeetingItem>(MeetingItemGrid_OnCustomiseEditor);
        }

        public void Setup()
        {
            // Every MeetingModel column is added as a hidden column, so a selected row passed to
            // new MeetingModel(selectedRow) carries those values.
            foreach (var column in Model<MeetingModel, Meeting>.Columns)
            {
                MeetingGrid.AddHiddenColumn(column.Property);
            }
            
            // Every grid is refreshed once here with (true, false). The selection handlers later
            // refresh with (false, true).
            MeetingGrid.Refresh(true, false);

            MeetingAssignments.Refresh(true, false);
            
            MeetingItemMotions.Refresh(true,false);
            MeetingItemDocuments.Refresh(true,false);
            MeetingItemTasks.Refresh(true,false);

            MeetingDocuments.Refresh(true,false);
            MeetingMotions.Refresh(true,false);
            MeetingTasks.Refresh(true,false);

            MeetingItems.Refresh(true,false);

        }

        public void Shutdown(CancelEventArgs cancel)
        {

        }

        public void Refresh()
        {
            // Only the master grid reloads here. The child grids follow when the selection
            // handlers run.
            MeetingGrid.Refresh(false,true);
        }

        public string SectionName => "Meetings";

        public DataModel DataModel(Selection selection)
        {
            // The selection is ignored, and the model is always built with a null argument.
            return new AutoDataModel<Meeting>(null);
        }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public bool IsReady { get; set; }

        public void CreateToolbarButtons(IPanelHost host)
        {
        }

        public Dictionary<string, object[]> Selected() => new();

        public void Heartbeat(TimeSpan time)
        {
            
        }

        /// <summary>
        /// _meetingSelected controls whether the meeting form is read-only. _meetingitemSelected
        /// does the same for the item form, together with _meetingSelected.
        /// </summary>
        private bool _meetingSelected = false;
        private bool _meetingitemSelected = false;
        /// <summary>
        /// These hold the meeting times last loaded or saved. Meetings_OnEditorValueChanged
        /// compares against them to skip saves that change nothing.
        /// </summary>
        TimeSpan _meetingstart = TimeSpan.Zero;
        TimeSpan _meetingduration = TimeSpan.Zero;
        TimeSpan _meetingfinish = TimeSpan.Zero;

        private void Meetings_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            var selectedRow = e.Rows?.FirstOrDefault();

            // This is set before the form is initialised, because MeetingDetailsForm_OnBeforeLoad
            // reads it. With no row, the form shows a blank Meeting and is read-only.
            _meetingSelected = selectedRow != null;

            var item = selectedRow?.ToObject<Meeting>() ?? new() ;

            _meetingstart = item.Time.Start;
            _meetingduration = item.Time.Duration;
            _meetingfinish = item.Time.Finish;

            MeetingGrid.InitialiseEditorForm(MeetingDetailsForm, new[] { item });

            // A newly chosen meeting starts with no item selected. The item form gets a blank
            // MeetingItem and so becomes read-only.
            _meetingitemSelected = false;
            MeetingItemGrid.InitialiseEditorForm(MeetingItemDetailsForm, new[] { new MeetingItem() });

            // One model instance is shared by all meeting-level grids; the row is null when
            // nothing is selected. MeetingItemTasks takes only the meeting ID, and it is refreshed
            // when an item is selected, not here.
            MeetingModel model = new MeetingModel(selectedRow);

            MeetingItems.Model = model;
            MeetingItems.Refresh(false, true);

            MeetingAssignments.Model = model;
            MeetingAssignments.Refresh(false, true);

            MeetingItemTasks.MeetingID = item.ID;

            MeetingMotions.Model = model;
            MeetingMotions.Refresh(false,true);

            MeetingTasks.Model = model;
            MeetingTasks.Refresh(false, true);

            MeetingDocuments.Model = model;
            MeetingDocuments.Refresh(false,true);
        }
        
        private void MeetingDetailsForm_OnBeforeLoad(IDynamicEditorForm form)
        {
            form.ReadOnly = !_meetingSelected;
        }

        private void Meetings_OnCustomiseEditor(IDynamicEditorForm sender, Meeting[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (string.Equals(column.ColumnName, "Time"))
            {
                // The Time editor is locked whenever the form is read-only, that is, when no
                // meeting is selected.
                editor.Editable = sender.ReadOnly ? Editable.Locked : Editable.Yes;
            }
        }

        private Dictionary<string, object> Meetings_OnEditorValueChanged(IDynamicEditorForm sender, string name, object value)
        {
            // Any change saves the whole meeting, except for a time field whose new value equals
            // the cache. Example: if the cached start is 09:00 and Time.Start fires with 09:00
            // still set, nothing is saved. If the start is now 09:30, the meeting is saved, the
            // grid row is refreshed and the cache becomes 09:30. An empty dictionary is always
            // returned.
            if (MeetingDetailsForm.Items.FirstOrDefault() is Meeting meeting)
            {
                if(string.Equals(name, "Time.Start") && TimeSpan.Equals(meeting.Time.Start, _meetingstart))
                    return new Dictionary<string, object>();
                if (string.Equals(name, "Time.Duration") && TimeSpan.Equals(meeting.Time.Duration, _meetingduration))
                    return new Dictionary<string, object>();
                if (string.Equals(name, "Time.Finish") && TimeSpan.Equals(meeting.Time.Finish, _meetingfinish))
                    return new Dictionary<string, object>();
                
                var client = new ObmeLor.Clients.Client<Meeting>();
                client.Save(meeting);

                // The selected row is refilled and redrawn in place rather than reloading the
                // whole grid.
                if (MeetingGrid.SelectedRows.Any())
                {
                    var row = this.MeetingGrid.SelectedRows[0];
                    this.MeetingGrid.Data.FillRow(row, meeting);
                    this.MeetingGrid.InvalidateRow(row);
                }

                // The cache is updated only after a save, so the next comparison is made against
                // the saved values.
                _meetingstart = meeting.Time.Start;
                _meetingduration = meeting.Time.Duration;
                _meetingfinish = meeting.Time.Finish;
                
                
            }

            return new Dictionary<string, object>();
        }

        

        private void MeetingItemGrid_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // No selected row gives Guid.Empty. That marks no item as selected and sends the empty
            // ID to the item-level grids.
            var nodeID = e.Rows?.FirstOrDefault()?.Get<MeetingItem,Guid>(x => x.ID)  ?? System.Guid.Empty;

            _meetingitemSelected = nodeID != Guid.Empty;

            MeetingItemMotions.MeetingItemID = nodeID;
            MeetingItemMotions.Refresh(false, true);

            MeetingItemDocuments.MeetingItemID = nodeID;
            MeetingItemDocuments.Refresh(false,true);

            MeetingItemTasks.MeetingItemID = nodeID;
            MeetingItemTasks.Refresh(false,true);

            // The item is looked up by ID in the MeetingItems data. When no ID is given or no row
            // matches, a blank MeetingItem is used.
            var row = nodeID != Guid.Empty ? MeetingItems.Data?.Rows.FirstOrDefault(r => r.Get<MeetingItem, Guid>(x => x.ID) == nodeID) : null;
            var item = row != null ? row.ToObject<MeetingItem>() : new MeetingItem();

            MeetingItemGrid.InitialiseEditorForm(MeetingItemDetailsForm, new[] { item });
        }

        private void MeetingItemDetailsForm_OnBeforeLoad(IDynamicEditorForm form)
        {
            // Items can be edited only while both a meeting and one of its items are selected.
            form.ReadOnly = !_meetingSelected || !_meetingitemSelected;
        }

        private void MeetingItemGrid_OnCustomiseEditor(IDynamicEditorForm sender, MeetingItem[] items, DynamicGridColumn column, BaseEditor editor)
        {
        }

        private Dictionary<string, object> MeetingItemGrid_OnEditorValueChanged(object sender, string name, object value)
        {
            var obj = MeetingItemDetailsForm.Items.FirstOrDefault();

            if (obj is MeetingItem meetingitem)
            {
                // Every item change is saved at once. The row with the same ID is then refilled
                // and redrawn in the MeetingItems grid.
                Client.Save(meetingitem, "");
                var row = MeetingItems.Data.Rows.FirstOrDefault(r => r.Get<MeetingItem,Guid>(c => c.ID) == meetingitem.ID);
                MeetingItems.Data.FillRow(row, meetingitem);
                MeetingItems.InvalidateRow(row);

            }

            return new Dictionary<string, object>();
        }

        /// <summary>
        /// A change to an item's tasks, motions or documents reloads the matching meeting-level
        /// grid so it shows the change.
        /// </summary>
        private void MeetingItemTasks_OnOnChanged(object sender, EventArgs args)
        {
            MeetingTasks.Refresh(false,true);
        }

        private void MeetingItemMotions_OnOnChanged(object sender, EventArgs e)
        {
            MeetingMotions.Refresh(false,true);
        }

        private void MeetingItemDocuments_OnChanged(object sender, EventArgs args)
        {
            MeetingDocuments.Refresh(false,true);
        }

        private void MeetingDocuments_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // Clearing the selection clears the preview pane.
            var row = e.Rows?.FirstOrDefault()?.ToObject<MeetingItemDocument>();
            
            if (row == null)
            {
                DocumentSplitPanel.Detail = null;
                return;
            }

            IDocumentEditor editor = null;
            
            // The viewer is picked from the lower-cased extension. For example, "Minutes.DOCX"
            // gives ".docx" and an RTFEditorControl. The PDF viewer is created with saving and
            // buttons turned off.
            string extension = System.IO.Path.GetExtension(row.Document.FileName).ToLower();
            if (extension.Equals(".pdf"))
                editor = new PDFEditorControl { SaveAllowed = false, ButtonsVisible = false , Watermark = ""};
            else if(extension.Equals(".png") || extension.Equals(".bmp") || extension.Equals(".jpg") || extension.Equals(".jpeg"))
                editor = new ImageEditorControl();
            else if(extension.Equals(".xls") || extension.Equals(".xlsx"))
                editor = new SpreadsheetEditorControl();
            else if(extension.Equals(".doc") || extension.Equals(".docx") || extension.Equals(".rtf") || extension.Equals(".html") || extension.Equals(".htm") || extension.Equals(".txt"))
                editor = new RTFEditorControl();
                
            // An extension outside the listed ones shows no preview.
            if (editor != null)
            {
                DocumentSplitPanel.Detail = editor as FrameworkElement;
                editor.Document = row;
            }
            else
            {
                DocumentSplitPanel.Detail = null;
            }
        }
    }

    /// <summary>
    /// Lists MeetingItemKanban links for the meeting in Model, with a completion icon, an edit
    /// button that opens the linked kanbans, and a button that deletes the selected links.
    /// </summary>
    public class MeetingTaskGrid : DynamicDataGrid<MeetingItemKanban>
    {
        public MeetingModel Model { get; set; }

        protected override void Init()
        {
            base.Init();
            // The kanban ID and completion date are loaded even though hidden, because EditKanban
            // and StatusImage read them.
            HiddenColumns.Add(x => x.Kanban.ID);
            HiddenColumns.Add(x => x.Kanban.Completed);
            
            ActionColumns.Add(new DynamicImageColumn(StatusImage, null));

            AddButton("", Lucide.pencil, EditTask, DynamicGridButtonPosition.Left);
            AddButton("", Lucide.circle_x, DeleteTask, DynamicGridButtonPosition.Right);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // All options are cleared, and only column selection is turned back on.
            options.Clear();
            options.SelectColumns = true;
        }


        readonly ImageSource _status = ObmeLor.WPF.Lucide.check_circle;
        
        private ImageSource StatusImage(CoreRow arg)
        {
            // The check image is returned unless the row's kanban has an empty Completed date. A
            // null row also gets the check image.
            if (arg != null && CoreUtils.IsEmpty(arg.Get<MeetingItemKanban, DateTime>(c => c.Kanban.Completed)))
                return null;
            return _status;
        }
        protected override void Reload(Filters<MeetingItemKanban> criteria, Columns<MeetingItemKanban> columns, ref SortOrder<MeetingItemKanban> sort,
            System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // With no model, or a model whose ID is Guid.Empty, a None filter makes the grid load
            // no rows.
            Filter<MeetingItemKanban> filter =
                Model == null || Model.ID == Guid.Empty
                    ? new Filter<MeetingItemKanban>().None()
                    : Filter<MeetingItemKanban>.Where(x => x.Entity.Meeting.ID).IsEqualTo(Model?.ID);

            criteria.Add(filter);

            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override void DoDoubleClick(object sender, DynamicGridCellClickEventArgs args)
        {
            // The grid reloads only when the editor reports that something was saved.
            if (EditKanban())
                Refresh(false, true);
            
        }

        private bool EditTask(Button arg1, CoreRow[] arg2)
        {
            return EditKanban();
        }
        
        private bool EditKanban()
        {
            if (Model == null || Model.ID == Guid.Empty)
                return false;
            if (!SelectedRows.Any())
                return false;
            // The IDs of the linked Kanban records are collected, not the link rows' own IDs.
            // Those kanbans are then loaded and edited in a generic Kanban grid.
            Guid[] ids = SelectedRows.ToArray().Select(r =>
                r.Get<MeetingItemKanban, Guid>(x => x.Kanban.ID)).ToArray();
            
            var client = new Client<Kanban>();
            var kanbans = client.Load(Filter<Kanban>.Where(x => x.ID).InList(ids));
            var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(Kanban));
            return grid.EditItems(kanbans, null, false);
        }


        private bool DeleteTask(Button arg1, CoreRow[] arg2)
        {
            // 1 - Check the Model and that it has been saved
            if (Model == null || Model.ID == Guid.Empty)
                return false;
            // 2 - Check the Selected rows
            if (!SelectedRows.Any())
                return false;
            // 3 - Confirm the dialog
            if (MessageBox.Show(
                    $"This will unlink the selected task from this meeting, but leave the task active.\n\nDo You wish to continue?",
                    "Unlink Task", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return false;

            // The link rows' own IDs are used here. Each is wrapped in a MeetingItemKanban that
            // has only its ID set, so only the links are deleted, as the confirmation message
            // says.
            var ids = SelectedRows.ToArray().Select(r => r.Get<MeetingItemKanban, Guid>(x => x.ID)).ToArray()
                .Select(x => new MeetingItemKanban { ID = x }).ToArray();

            var client = new Client<MeetingItemKanban>();
            
            client.Delete(ids, "Removed from Meeting");
            
            return true;
            
        }
    }
}
