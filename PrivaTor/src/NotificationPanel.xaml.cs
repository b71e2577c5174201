/*
 * Lists notifications for the employee linked to the signed-in user, in three folders (Inbox,
 * Sent, Archive) picked from a side list. The folder index decides the reload filter, the grid's
 * ColumnsTag and which action buttons can show. Selecting rows toggles the buttons through
 * NotificationUtils.MakeVisible and fetches the first row's description in the background, loading
 * it as HTML into the editor. Each button click hands at most one selected ID to a
 * NotificationUtils helper. Folder changes refresh the grid only once IsReady has been set; Setup
 * does the first load itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Selnoto.Classes;
using System.Windows.Media.Imaging;
using System.Linq.Expressions;
using PRS.Shared;
using System.Media;
using Syncfusion.Windows.Controls.RichTextBoxAdv;
using Syncfusion.Windows.Shared;
using Syncfusion.UI.Xaml.Spreadsheet;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{

    /// <summary>
    /// Interaction logic for NotificationPanel.xaml
    /// </summary>
    public partial class NotificationPanel : UserControl, IPanel<Notification>
    {

        /// <summary>
        /// These action buttons are edit buttons added to the grid by CreateButton. They start
        /// collapsed and are shown or hidden on every selection change.
        /// </summary>
        private readonly Button Archive;
        private readonly Button AttachToJob;
        private readonly Button CreateDelivery;
        private readonly Button CreatePickingList;
        private readonly Button CreateSetout;
        private readonly Button CreateTask;
        private readonly Button Forward;
        /// <summary>
        /// Built in code rather than in the XAML, then placed in row 0, column 1 of Layout.
        /// </summary>
        private readonly DynamicDataGrid<Notification> Notifications;
        private readonly Button Reopen;
        private readonly Button Reply;
        private readonly Button ViewEntity;
        private readonly Button ViewForm;
        private readonly Button ViewJob;

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        /// <summary>
        /// The list order is relied on: index 0 is Inbox, 1 is Sent and 2 is Archive. IsInbox,
        /// IsOutbox and IsArchive, plus the Reply, Archive and Reopen visibility checks, all
        /// compare against these indices. Item1 becomes the grid's ColumnsTag.
        /// </summary>
        List<Tuple<string, ImageSource>> folders = new List<Tuple<string, ImageSource>>()
        {
            new Tuple<string, ImageSource>("Inbox", Lucide.inbox),
            new Tuple<string, ImageSource>("Sent", Lucide.upload),
            new Tuple<string, ImageSource>("Archive", Lucide.archive)
        };

        /// <summary>
        /// Loaded once when the panel is constructed; null when no employee is linked to the
        /// current user, which empties every folder.
        /// </summary>
        private readonly Employee me = new Client<Employee>().Load(Filter<Employee>.Where(x => x.User.ID).IsEqualTo(ClientFactory.UserGuid)).FirstOrDefault();

        public NotificationPanel()
        {
            InitializeComponent();

            Notifications = new DynamicDataGrid<Notification>();
            // The selection handler reads Job and EntityType from the selected row, so these
            // columns are only hidden from view and are still part of each row.
            Notifications.HiddenColumns.Add(x => x.Sender.ID);
            Notifications.HiddenColumns.Add(x => x.Employee.ID);
            Notifications.HiddenColumns.Add(x => x.Job.ID);
            Notifications.HiddenColumns.Add(x => x.EntityType);
            Notifications.HiddenColumns.Add(x => x.EntityID);
            Notifications.HiddenColumns.Add(x => x.Closed);

            // Multi-select is allowed, but most action buttons are shown only when exactly one row
            // is selected.
            Notifications.Reconfigure((options) =>
            {
                options.RecordCount = true;
                options.FilterRows = true;
                options.SelectColumns = true;
                options.MultiSelect = true;
            });

            Notifications.SetValue(Grid.RowProperty, 0);
            Notifications.SetValue(Grid.ColumnProperty, 1);
            Notifications.Margin = new Thickness(0);
            Notifications.OnReload += Notifications_OnReload;
            Notifications.OnSelectItem += Notifications_OnSelectItem;
            Notifications.OnValidate += Notifications_OnValidate;
            Notifications.OnCreateItem += Notifications_OnCreateItem;

            Reply = CreateButton("Reply", null, ReplyClick);
            Forward = CreateButton("Forward", null, ForwardClick);
            ViewForm = CreateButton("View Form", null, ViewFormClick);
            ViewEntity = CreateButton("View Item", null, ViewEntityClick);
            AttachToJob = CreateButton("Attach To Job", null, AttachToJobClick);
            ViewJob = CreateButton("View Job", null, ViewJobClick);
            CreateTask = CreateButton("Create Task", null, CreateTaskClick);
            CreateSetout = CreateButton("Create Setout", null, CreateSetoutClick);
            CreatePickingList = CreateButton("Create Picking List", null, CreatePickingListClick);
            CreateDelivery = CreateButton("Create Delivery", null, CreateDeliveryClick);
            Archive = CreateButton("Archive", null, ArchiveClick);
            // Archive and Reopen start with a left margin of 10. MakeVisible later passes 10 or 0,
            // depending on whether any create button came before them.
            Archive.Margin = new Thickness(10, Archive.Margin.Top, Archive.Margin.Right, Archive.Margin.Bottom);
            Reopen = CreateButton("Reopen", null, ReopenClick);
            Reopen.Margin = new Thickness(10, Reopen.Margin.Top, Reopen.Margin.Right, Reopen.Margin.Bottom);

            Layout.Children.Add(Notifications);
            Folders.ItemsSource = folders;
        }

        private void Notifications_OnCreateItem(object sender, object item)
        {
            // Items that are not notifications are left untouched.
            if (!(item is Notification notification))
                return;

            // New notifications record the current employee as sender; with none linked the sender
            // stays blank and validation refuses the save.
            notification.Sender.ID = me?.ID ?? Guid.Empty;
        }

        /// <summary>
        /// Every item in the batch is checked, so a multi-item save can report the same message
        /// once per offending item.
        /// </summary>
        private void Notifications_OnValidate(object sender, Notification[] items, List<string> errors)
        {
            foreach (var item in items)
            {
                if (!item.Sender.IsValid())
                    errors.Add("[Sender] may not be blank!");
                if (!item.Employee.IsValid())
                    errors.Add("[Employee] may not be blank!");
            }
        }


        /// <summary>
        /// Every caller here passes a null image. Buttons are fixed at 100 wide and stay collapsed
        /// until a selection shows them.
        /// </summary>
        private Button CreateButton(string caption, BitmapImage? umage, DynamicGridButtonClickEvent action)
        {
            var button = Notifications.AddEditButton(caption, umage, action);
            button.Width = 100;
            button.Visibility = System.Windows.Visibility.Collapsed;
            return button;
        }

        private void Notifications_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // singleRow is false both for no rows (null Rows) and for several rows. The first row
            // is still used, so with a multi-selection the editor shows the first notification
            // while single-row buttons stay hidden.
            var singleRow = e.Rows?.Length == 1;
            var row = e.Rows?.FirstOrDefault();
            if (row != null)
            {
                bool isJobValid = CoreUtils.IsEntityLinkValid<Notification, JobLink>(row, c => c.Job);
                string type = row.Get<Notification, string>(c => c.EntityType);

                // Reply is offered in Inbox and Archive but not in Sent.
                NotificationUtils.MakeVisible(Reply, 0, 5, singleRow, Folders.SelectedIndex == 0 || Folders.SelectedIndex == 2);
                NotificationUtils.MakeVisible(Forward, 5, 10, singleRow);
                NotificationUtils.MakeVisible(ViewForm, 0, 5, singleRow, NotificationUtils.IsDigitalForm(type));
                NotificationUtils.MakeVisible(ViewEntity, 0, 10, singleRow, !string.IsNullOrWhiteSpace(type));
                var entityType = NotificationUtils.GetEntityType(type);
                // The caption comes from the entity type's caption. When the stored type name
                // resolves to no type, the format yields just "View ".
                ViewEntity.Content = string.Format("View {0}", entityType != null ? CoreUtils.GetCaption(entityType, true) : null);
                NotificationUtils.MakeVisible(AttachToJob, 0, 10, singleRow, !isJobValid);
                // View Job is not offered when the linked entity is itself a Job.
                NotificationUtils.MakeVisible(ViewJob, 0, 10, singleRow, isJobValid, !string.Equals(type, CoreUtils.EntityName(typeof(Job))));
                // firstButton ends up true if MakeVisible returns true for any of the four create
                // buttons. Each call sits left of the ||, so all four calls run even once
                // firstButton is already true; swapping the operands would skip the later calls.
                bool firstButton = NotificationUtils.MakeVisible(CreateTask, 0, 5, singleRow, !string.Equals(type, CoreUtils.EntityName(typeof(Kanban))));
                firstButton = NotificationUtils.MakeVisible(CreateSetout, 0, 5, singleRow, isJobValid, !string.Equals(type, CoreUtils.EntityName(typeof(Setout)))) || firstButton;
                firstButton = NotificationUtils.MakeVisible(CreatePickingList, 0, 5, singleRow, isJobValid, !string.Equals(type, CoreUtils.EntityName(typeof(PickingList)))) || firstButton;
                firstButton = NotificationUtils.MakeVisible(CreateDelivery, 0, 5, singleRow, !string.Equals(type, CoreUtils.EntityName(typeof(Delivery)))) || firstButton;
                // Archive and Reopen ignore singleRow and depend only on the folder. Their left
                // margin is 10 when a create button precedes them, otherwise 0.
                NotificationUtils.MakeVisible(Archive, firstButton ? 10 : 0, 5, Folders.SelectedIndex == 0);
                NotificationUtils.MakeVisible(Reopen, firstButton ? 10 : 0, 5, Folders.SelectedIndex == 2);

                
                // Only the Description column of the selected ID is queried, asynchronously. The
                // callback marshals back through Dispatcher.Invoke before touching the editor.
                new Client<Notification>().Query(Filter<Notification>.Where(x => x.ID).IsEqualTo(row.Get<Notification, Guid>(c => c.ID)), Columns.None<Notification>().Add(x => x.Description), null, CoreRange.All, delegate (CoreTable? table, Exception? error)
                {

                    // The "background:NoColor;" fragment is stripped before loading. A failed
                    // query, a missing row or a null description all fall back to an empty string,
                    // so the editor is cleared rather than left stale.
                    string txt = table?.Rows.FirstOrDefault()?.Get<Notification, string>(x => x.Description)?.Replace("background:NoColor;","") ?? "";

                    // Encoding.ASCII replaces any non-ASCII character with '?' before the editor
                    // parses the HTML.
                    MemoryStream ms = new MemoryStream(Encoding.ASCII.GetBytes(txt));
                    Dispatcher.Invoke(() => Editor.Load(ms, FormatType.Html));

                });
            }
            else
            {
                // With nothing selected, every button is hidden and the editor is cleared
                // synchronously, with no query made.
                NotificationUtils.MakeVisible(Reply, 0, 0, false);
                NotificationUtils.MakeVisible(Forward, 0, 0, false);
                NotificationUtils.MakeVisible(ViewForm, 0, 0, false);
                NotificationUtils.MakeVisible(ViewEntity, 0, 0, false);
                NotificationUtils.MakeVisible(AttachToJob, 0, 0, false);
                NotificationUtils.MakeVisible(ViewJob, 0, 0, false);
                NotificationUtils.MakeVisible(CreateTask, 0, 0, false);
                NotificationUtils.MakeVisible(CreateSetout, 0, 0, false);
                NotificationUtils.MakeVisible(CreatePickingList, 0, 0, false);
                NotificationUtils.MakeVisible(CreateDelivery, 0, 0, false);
                NotificationUtils.MakeVisible(Archive, 0, 0, false);
                NotificationUtils.MakeVisible(Reopen, 0, 0, false);
                MemoryStream ms = new MemoryStream(Encoding.ASCII.GetBytes(""));
                Editor.Load(ms, FormatType.Html);
            }
        }

        /// <summary>
        /// Runs through Dispatcher.Invoke, so it can be called off the UI thread. It reloads the
        /// whole grid only while Inbox is showing; the other folders pick up the change on their
        /// next refresh.
        /// </summary>
        public void AddNotification(Notification notification)
        {
            Dispatcher.Invoke(() =>
            {
                if (IsInbox)
                {
                    Notifications.Refresh(false, true);
                }
            });
        }

        private bool IsInbox
        {
            get
            {
                return Folders.SelectedIndex == 0;
            }
        }

        private bool IsOutbox
        {
            get
            {
                return Folders.SelectedIndex == 1;
            }
        }

        private bool IsArchive
        {
            get
            {
                return Folders.SelectedIndex == 2;
            }
        }

        private void Notifications_OnReload(object sender, Filters<Notification> criteria, Columns<Notification> columns, ref SortOrder<Notification>? sortby)
        {
            // The fallback matches only the empty ID. With no linked employee, or a folder index
            // outside 0 to 2, the grid therefore comes up empty.
            Filter<Notification> filter = Filter<Notification>.Where(x => x.ID).IsEqualTo(Guid.Empty);
            if (me != null)
            {
                if (IsInbox)
                {
                    // Inbox holds notifications addressed to this employee whose Closed is still
                    // DateTime.MinValue, which is used here to mean not closed. Archive, below, is
                    // the same set with Closed set.
                    filter = Filter<Notification>.Where(x => x.Employee.ID).IsEqualTo(me.ID).And(x => x.Closed).IsEqualTo(DateTime.MinValue);
                }
                else if (IsOutbox)
                {
                    // Sent shows everything this employee sent, whether or not the recipient has
                    // closed it.
                    filter = Filter<Notification>.Where(x => x.Sender.ID).IsEqualTo(me.ID);
                }
                else if (IsArchive)
                {
                    filter = Filter<Notification>.Where(x => x.Employee.ID).IsEqualTo(me.ID).And(x => x.Closed).IsNotEqualTo(DateTime.MinValue);
                }
            }

            criteria.Add(filter);

            // Any incoming sort order is replaced, so the list is always newest first by Created.
            sortby = new SortOrder<Notification>(x => x.Created, SortDirection.Descending);
        }

        private void Folders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsReady)
            {
                using (new WaitCursor())
                {
                    // ColumnsTag is set before Refresh so that the reload runs with the newly
                    // chosen folder's tag.
                    Notifications.ColumnsTag = folders[Folders.SelectedIndex].Item1;
                    Notifications.Refresh(true, true);
                }

            }

        }

        public void CreateToolbarButtons(IPanelHost host)
        {

            // Caption and icon depend on the CanManageEvents permission. Both variants open the
            // same MasterList dialog, whose EventGrid is scoped to App.EmployeeID.
            host.CreateSetupAction(Security.IsAllowed<CanManageEvents>() ? "Events" : "Event Subscriptions", Security.IsAllowed<CanManageEvents>() ? Lucide.pencil : Lucide.mail_open, (action) =>
            {
                new MasterList(typeof(Event), null, null, false, null, new EventGrid { EmployeeID = App.EmployeeID }).ShowDialog();
            });

        }

        public void Setup()
        {
            // Forces Inbox and loads it directly. If IsReady is already true, the selection change
            // also triggers its own refresh.
            Folders.SelectedIndex = 0;
            Notifications.ColumnsTag = folders[Folders.SelectedIndex].Item1;
            Notifications.Refresh(true);
        }

        public void Shutdown(CancelEventArgs cancel)
        {

        }

        public void Refresh()
        {
            Notifications.Refresh(false, true);
        }

        public string SectionName => "Notifications";

        public DataModel DataModel(Selection selection)
        {

            // The model is built from the IDs of the rows in the given selection. An empty
            // selection yields an InList filter over an empty array.
            Guid[] IDS = Notifications.ExtractValues(c => c.ID, selection).ToArray();
            return new BaseDataModel<Notification>(Filter<Notification>.Where(x => x.ID).InList(IDS));
        }

        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>();
        }

        /// <summary>
        /// Takes only the first selected ID, so every helper receives at most one ID, and an empty
        /// array when nothing is selected.
        /// </summary>
        private Guid[] SelectedIDs
        {
            get
            {
                return Notifications.ExtractValues(x => x.ID, Selection.Selected).Take(1).ToArray();
            }
        }

        private bool ViewFormClick(Button sender, CoreRow[] rows)
        {
            return NotificationUtils.ViewForm(SelectedIDs);
        }

        private bool ViewEntityClick(Button sender, CoreRow[] rows)
        {
            return NotificationUtils.ViewEntity(SelectedIDs);
        }


        private bool WriteNewClick(Button sender, CoreRow[] rows)
        {
            return new NotificationForm().ShowDialog() == true;
        }

        private bool ReplyClick(Button sender, CoreRow[] rows)
        {
            // Reply and Forward differ only in the subject prefix and the third argument. The last
            // argument is true only when the Sent folder is showing.
            return NotificationUtils.ReplyOrForward(SelectedIDs, "RE:", true, Folders.SelectedIndex == 1);
        }

        private bool ForwardClick(Button sender, CoreRow[] rows)
        {
            return NotificationUtils.ReplyOrForward(SelectedIDs, "FW:", false, Folders.SelectedIndex == 1);
        }

        private bool CreateTaskClick(Button sender, CoreRow[] rows)
        {
            // Passes the current employee's ID alongside the selected notification.
            return NotificationUtils.CreateTask(SelectedIDs, me.ID);
        }

        private bool AttachToJobClick(Button sender, CoreRow[] rows)
        {
            return NotificationUtils.AttachToJob(SelectedIDs);
        }

        private bool ViewJobClick(Button sender, CoreRow[] rows)
        {
            return NotificationUtils.ViewJob(SelectedIDs);
        }

        private bool CreateSetoutClick(Button sender, CoreRow[] rows)
        {
            return NotificationUtils.CreateSetout(SelectedIDs);
        }

        private bool CreatePickingListClick(Button sender, CoreRow[] rows)
        {
            return NotificationUtils.CreatePickingList(SelectedIDs, me.ID);
        }

        private bool CreateDeliveryClick(Button sender, CoreRow[] rows)
        {
            return NotificationUtils.CreateDelivery(SelectedIDs);
        }

        private bool ArchiveClick(Button sender, CoreRow[] rows)
        {
            return NotificationUtils.Archive(SelectedIDs);
        }

        private bool ReopenClick(Button sender, CoreRow[] rows)
        {
            return NotificationUtils.Reopen(SelectedIDs);
        }

        public void Heartbeat(TimeSpan time)
        {
        }
    }
}
