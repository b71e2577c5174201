/*
 * Lists delivery items filtered by a master job, a delivered-date range, a completed-packet rule
 * and an optional text search, with icon columns for packet issues, location, delivery documents
 * and setout documents. Each Reload first rebuilds a cache of unresolved-issue notes keyed by
 * manufacturing packet ID, and the issue icon and tooltip read that cache row by row. Clicking the
 * issue icon queries the server again for every packet of the row's job rather than using the
 * cache. The document and setout icons fetch their records on click and open them in a
 * DocumentEditor, and selected rows feed a data model filtered to their IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using Selnoto.Classes;

using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class DeliveredOnSiteGrid : DynamicDataGrid<DeliveryItem>, IMasterDetailControl<Job, DeliveryItem>, IDataModelSource
    {
        public DateTime StartDate { get; set; } = DateTime.MinValue;
        public DateTime EndDate { get; set; } = DateTime.MaxValue;
        public string Search { get; set; } = "";
        public Job? Master { get; set; }

        public Filter<DeliveryItem> MasterDetailFilter
        {
            get
            {
                // With no master, every item passes; a master whose ID is Guid.Empty matches
                // nothing rather than every item with an empty job link.
                if (Master == null)
                    return new Filter<DeliveryItem>().All();
                if (Master.ID == Guid.Empty)
                    return new Filter<DeliveryItem>().None();
                return FilterBuilder.IsEqualTo<DeliveryItem, Guid>(Filter<DeliveryItem>.Where(x => x.Job.ID), Master.ID);
            }
        }

        /// <summary>
        /// Icons are built once per grid and handed back by the image callbacks.
        /// </summary>
        private readonly ImageSource _docs = Lucide.pdf;
        private ImageSource _lifter = Lucide.forklift;
        private readonly ImageSource _setout = Lucide.pencil_ruler;
        private ImageSource _tick = Lucide.check_circle;
        /// <summary>Notes of unresolved issues, keyed by manufacturing packet id (see SetoutProblemImage).</summary>
        private Dictionary<Guid, string[]> _setoutProblems = new();
        private readonly ImageSource _speechBubble = Lucide.message_circle;

        public DeliveredOnSiteGrid()
        {
            // Each action column is paired with hidden columns holding the row values its
            // callbacks read, such as the job ID and number for the issue click.
            ActionColumns.Add(new DynamicImageColumn(SetoutProblemImage, SetoutProblemClick) { Position = DynamicActionColumnPosition.Position0, ToolTip = SetoutProblemToolTip });
            HiddenColumns.Add(x => x.Delivery.ID);
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.Job.JobNumber);

            ActionColumns.Add(new DynamicMapColumn<DeliveryItem>(this, x => x.Location) { Position = DynamicActionColumnPosition.Position0 });

            ActionColumns.Add(new DynamicImageColumn(DocumentsImage, DocumentsClick) { Position = DynamicActionColumnPosition.Position0, });
            HiddenColumns.Add(x => x.Documents);

            ActionColumns.Add(new DynamicImageColumn(SetoutImage, SetoutClick) { Position = DynamicActionColumnPosition.Position0 });
            HiddenColumns.Add(x => x.ManufacturingPacket.ID);
            HiddenColumns.Add(x => x.ManufacturingPacket.WaterMark);
            HiddenColumns.Add(x => x.ManufacturingPacket.Setout.ID);
        }

        /// <summary>Re-reads the notes of all unresolved issues per manufacturing packet — called before each reload.</summary>
        private void RefreshProblemCache()
        {
            _setoutProblems.Clear();
            // The outer IsEqualTo supplies MinValue for the Resolved column, so only packets whose
            // problem has no resolved date are fetched, and only their ID and notes.
            var rows = Client.Query<ManufacturingPacket>(
                FilterBuilder.IsEqualTo<ManufacturingPacket, DateTime>(Filter<ManufacturingPacket>.Where(x => x.Problem.Resolved), DateTime.MinValue),
                Columns.None<ManufacturingPacket>().Add(x => x.ID).Add(x => x.Problem.Notes)).Rows;
            foreach (var r in rows)
            {
                var id = r.Get<ManufacturingPacket, Guid>(x => x.ID, true);
                var notes = r.Get<ManufacturingPacket, string[]>(x => x.Problem.Notes, true);
                // Packets with null or empty notes are left out, so they show no issue icon.
                if (notes != null && notes.Length > 0)
                    _setoutProblems[id] = notes;
            }
        }

        private ImageSource? SetoutProblemImage(CoreRow? row)
        {
            if (row is null) return null;
            var setout = row.Get<DeliveryItem, Guid>(x => x.ManufacturingPacket.ID, true);
            // The cache is only as fresh as the last Reload.
            if (!_setoutProblems.ContainsKey(setout)) return null;
            return _speechBubble;
        }

        /// <summary>Hover: the issues on this packet (plain text). Click opens a window of the whole job's issues (see SetoutProblemClick).</summary>
        private FrameworkElement? SetoutProblemToolTip(DynamicActionColumn column, CoreRow? row)
        {
            // A null row is the header cell, which gets a generic hint instead of per-packet
            // notes.
            if (row is null) return column.TextToolTip("Issues — click to see all for this job");
            var setout = row.Get<DeliveryItem, Guid>(x => x.ManufacturingPacket.ID, true);
            if (!_setoutProblems.TryGetValue(setout, out var notes))
                return null;
            
            // Pluralises the count, so 1 note gives "1 issue on this packet:" and 3 give "3 issues
            // on this packet:".
            string header = $"{notes.Length} issue{(notes.Length == 1 ? "" : "s")} on this packet:";
            return column.TextToolTip(header + "\n" + NotesEditor.FormatNotes(notes) + "\n\n(Click to see all issues for this job)");
        }

        /// <summary>Opens a window listing every packet with unresolved issues for this job — called when the issue icon is clicked.</summary>
        private bool SetoutProblemClick(CoreRow? row)
        {
            if (row is null) return false;

            var jobId = row.Get<DeliveryItem, Guid>(x => x.Job.ID, true);
            var jobNumber = row.Get<DeliveryItem, string>(x => x.Job.JobNumber, true);
            if (jobId == Guid.Empty)
            {
                MessageWindow.ShowMessage("This delivery item has no job attached.", "Issues");
                return false;
            }

            // Reads as job ID equal to the row's job and Resolved equal to MinValue; the result is
            // then trimmed to packets with at least one note, matching the cache's rule.
            var issues = Client.Query<ManufacturingPacket>(
                FilterBuilder.IsEqualTo<ManufacturingPacket, DateTime>(
                    FilterBuilder.IsEqualTo<ManufacturingPacket, Guid>(Filter<ManufacturingPacket>.Where(x => x.Setout.Job.ID), jobId)
                        .And(x => x.Problem.Resolved),
                    DateTime.MinValue),
                Columns.None<ManufacturingPacket>().Add(x => x.ID).Add(x => x.Serial).Add(x => x.Title).Add(x => x.Setout.Number).Add(x => x.Problem.Notes)).Rows
                .Select(r => (Packet: r.Get<ManufacturingPacket, string>(x => x.Serial, true),
                              Title: r.Get<ManufacturingPacket, string>(x => x.Title, true),
                              Setout: r.Get<ManufacturingPacket, string>(x => x.Setout.Number, true),
                              Notes: r.Get<ManufacturingPacket, string[]>(x => x.Problem.Notes, true) ?? Array.Empty<string>()))
                .Where(x => x.Notes.Length > 0)
                .ToList();

            if (issues.Count == 0)
            {
                MessageWindow.ShowMessage("No outstanding issues for this job.", "Issues");
                return false;
            }

            // Counts notes, not packets: two packets with 2 and 3 notes give a total of 5 for the
            // window title.
            int total = issues.Sum(x => x.Notes.Length);
            var window = CreateIssuesWindow(jobNumber, issues, total);
            window.ShowDialog();
            return false; // no grid refresh needed
        }

        private static Window CreateIssuesWindow(string jobNumber, List<(string Packet, string Title, string Setout, string[] Notes)> issues, int totalNotes)
        {
            // Title example: one packet with three notes gives "(1 packet, 3 notes)". The window
            // is owned by the main window so it centres on it.
            var window = new Window
            {
                Title = $"Issues - Job {jobNumber} ({issues.Count} packet{(issues.Count == 1 ? "" : "s")}, {totalNotes} note{(totalNotes == 1 ? "" : "s")})",
                Width = 800,
                Height = 600,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            var panel = new System.Windows.Controls.DockPanel { LastChildFill = true };
            var closeButton = new System.Windows.Controls.Button { Content = "Close", Width = 80, Height = 30, Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right };
            closeButton.Click += (_, _) => window.Close();
            // The button is docked and added before the scroll viewer because LastChildFill gives
            // the remaining space to the last child; reversing the order would let the button fill
            // the window.
            System.Windows.Controls.DockPanel.SetDock(closeButton, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(closeButton);
            var stack = new System.Windows.Controls.StackPanel { Margin = new Thickness(10) };
            // One group box per packet, in the order the query returned them.
            foreach (var group in issues)
            {
                var groupBox = new System.Windows.Controls.GroupBox
                {
                    Header = $"Setout {group.Setout}   •   Packet {group.Packet}   •   {group.Title}",
                    Margin = new Thickness(0, 0, 0, 10),
                    Padding = new Thickness(5)
                };
                groupBox.Content = new System.Windows.Controls.TextBlock { Text = NotesEditor.FormatNotes(group.Notes), TextWrapping = TextWrapping.Wrap };
                stack.Children.Add(groupBox);
            }
            var scroll = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = stack };
            panel.Children.Add(scroll);
            window.Content = panel;
            return window;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            // The base configuration runs first so these settings are not overwritten.
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.EditRows = true;
            options.FilterRows = true;
            options.MultiSelect = true;
        }

        public ObmeLor.Core.CoreTable? Items { get; private set; }

        public event ObmeLor.Core.DataModelUpdateEvent? OnUpdateDataModel;

        public string SectionName => "Delivered On Site";

        public DataModel DataModel(Selection selection)
        {
            // Builds the model from the IDs of the selected rows only, through an InList filter on
            // DeliveryItem.ID.
            var values = ExtractValues<Guid>(x => x.ID, selection).ToArray();
            return new DeliveryItemDataModel(
                FilterBuilder.InList<DeliveryItem, Guid>(
                    Filter<DeliveryItem>.Where(x => x.ID), values));
        }


        private ImageSource? SetoutImage(CoreRow? arg)
        {
            if (arg is null) return null;

            // The icon appears only when the row's packet links to a valid setout.
            if(!arg.IsEntityLinkValid<DeliveryItem, SetoutLink>(x => x.ManufacturingPacket.Setout)) return null;
            
            return _setout;
        }

        private bool SetoutClick(CoreRow? arg)
        {
            if (arg is null) return false;

            // A missing link is treated as Guid.Empty, which skips the query and returns with no
            // message.
            var link = arg.EntityLinkID<DeliveryItem, SetoutLink>(x => x.ManufacturingPacket.Setout) ?? Guid.Empty;
            if (link != Guid.Empty)
            {
                var docs = Client.Query<SetoutDocument>(
                    FilterBuilder.IsEqualTo<SetoutDocument, Guid>(Filter<SetoutDocument>.Where(x => x.Entity.ID), link),
                    DocumentEditor.RequiredColumns<SetoutDocument>()).ToArray<SetoutDocument>();
                if (docs.Length == 0)
                {
                    MessageWindow.ShowMessage("The setout linked to this delivery has no documents.", "No documents");
                    return false;
                }
                // Saving is allowed only with the CanSaveFactoryFloorDrawings security token, and
                // the packet's watermark is passed on for display.
                var dlg = new DocumentEditor(docs) { SaveAllowed = Security.IsAllowed<CanSaveFactoryFloorDrawings>() };
                dlg.Watermark = arg.Get<DeliveryItem, string>(x => x.ManufacturingPacket.WaterMark, true);
                dlg.ShowDialog();
            }
            return false;
        }

        private bool DocumentsClick(CoreRow? arg)
        {
            if (arg is null) return false;

            DeliveryDocument[] docs;
            // The wait cursor covers only the query, not the time the dialog is open.
            using (new WaitCursor())
            {
                var id = arg.Get<DeliveryItem, Guid>(x => x.Delivery.ID, true);
                docs = Client.Query<DeliveryDocument>(
                    FilterBuilder.IsEqualTo<DeliveryDocument, Guid>(Filter<DeliveryDocument>.Where(x => x.Entity.ID), id),
                    DocumentEditor.RequiredColumns<DeliveryDocument>()).ToArray<DeliveryDocument>();
            }
            if (docs.Length > 0)
            {
                var dlg = new DocumentEditor(docs) { SaveAllowed = Security.IsAllowed<CanSaveFactoryFloorDrawings>() };
                dlg.ShowDialog();
            }
            else
                MessageBox.Show("No Documents Available!");
            return false;
        }
        private ImageSource? DocumentsImage(CoreRow? arg)
        {
            // The header cell always shows the icon; data rows show it only when the Documents
            // count is above zero.
            if (arg is null) return _docs;

            if (arg.Get<Delivery, int>(x => x.Documents, true) > 0)
                return _docs;
            return null;
        }


        protected override void Reload(Filters<DeliveryItem> criteria, Columns<DeliveryItem> columns, ref SortOrder<DeliveryItem>? sort, CancellationToken token, Action<CoreTable, Exception?>? action)
        {
            // The cache is rebuilt synchronously so the issue icons match the rows about to load.
            RefreshProblemCache();
            var criterion = this.MasterDetailFilter                
                .And(FilterBuilder.IsGreaterThanOrEqualTo<DeliveryItem>(Filter<DeliveryItem>.Where(x => x.DeliveredDate), StartDate.Date))
                .And(FilterBuilder.IsLessThan<DeliveryItem>(Filter<DeliveryItem>.Where(x => x.DeliveredDate), EndDate == DateTime.MaxValue ? DateTime.MaxValue : EndDate.AddDays(1)))
                .And(
                    FilterBuilder.IsNotEqualTo<DeliveryItem, DateTime>(
                        FilterBuilder.IsEqualTo<DeliveryItem, Guid>(Filter<DeliveryItem>.Where(x => x.ManufacturingPacket.ID), Guid.Empty)
                            .Or(x => x.ManufacturingPacket.Completed),
                        DateTime.MinValue));
            
            // The text search is applied only when Search is non-empty and matches across item,
            // job, location, packet, setout and shipment fields.
            if (!string.IsNullOrEmpty(this.Search))
                criterion = criterion.TextSearch(Search, 
                    x => x.Barcode,
                    x => x.Description,
                    x => x.Job.JobNumber,
                    x => x.Job.Name,
                    x => x.Location.Address,
                    x => x.ManufacturingPacket.Serial,
                    x => x.ManufacturingPacket.Title,
                    x => x.ManufacturingPacket.Setout.Number,
                    x => x.Reference,
                    x => x.Title,
                    x => x.ShipmentCode,
                    x => x.Shipment.Code
                );
            
            // Adds to the caller's filters instead of replacing them, so grid column filters still
            // apply.
            criteria.Add(criterion);
            // Any sort passed in is replaced, so rows always come back ordered by barcode.
            sort = new SortOrder<DeliveryItem>(x => x.Barcode);
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
