/*
 * Shows manufacturing packets as a board of columns: a "To Be Issued" column for packets with an
 * empty section, one column per visible section of the chosen factory (or of every factory), and a
 * "Completed" column when completed packets are included. Setup loads factories, sections,
 * templates, jobs, ITPs and open order items once into the shared Data object and restores the
 * saved user settings into the controls. Refresh then rebuilds the columns and queries the
 * packets, grouping them by section and handing each group to its column. The control handlers
 * update the filter fields, save the settings and refresh once IsReady is set, while JobChanging
 * and iCombo stop reloads during programmatic combo changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;
using UserControl = System.Windows.Controls.UserControl;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for ManufacturingPanel.xaml
    /// </summary>
    public partial class ManufacturingPanel : UserControl, IPanel<ManufacturingPacket>,
        IPropertiesPanel<ManufacturingPanelProperties, CanConfigureManufacturingPanels>
    {
        /// <summary>
        /// Setup copies this reference into Data.Properties, so it needs to be assigned before
        /// Setup runs for the columns to see it.
        /// </summary>
        public ManufacturingPanelProperties Properties { get; set; }

        public ManufacturingPanel()
        {
            InitializeComponent();
            
            // Setup later overwrites this with the saved IncludeCompleted setting.
            IncludeCompleted.IsChecked = false;
        }

        /// <summary>
        /// Gates the saving and refreshing in the factory, sort, view, checkbox and order-filter
        /// handlers. While it is false, selection changes made by Setup only update the fields. The
        /// job, ITP and search handlers do not check it.
        /// </summary>
        public bool IsReady { get; set; }
        
        /// <summary>
        /// Returns one entry keyed by the packet entity name with an empty row array, whatever is
        /// selected in the columns.
        /// </summary>
        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>
            {
                {
                    CoreUtils.EntityName(typeof(ManufacturingPacket)), new CoreRow[] { }
                }
            };
        }

        /// <summary>
        /// Kept in the same order as Columns.ColumnDefinitions, so a column's index in this list is
        /// also its grid column index.
        /// </summary>
        private readonly List<IManufacturingPanelColumn> _columns = new List<IManufacturingPanelColumn>();

        /// <summary>
        /// Guid.Empty means all factories; otherwise only that factory's sections get columns and
        /// count in the filter.
        /// </summary>
        private Guid CurrentFactory = Guid.Empty;
        /// <summary>
        /// Persisted by SaveSettings; the packet query itself picks its sort from
        /// SortBy.SelectedIndex.
        /// </summary>
        private bool SortByDueDate = true;

        /// <summary>
        /// Holds the last loaded or saved settings; SaveSettings and Export_Click carry
        /// ExportColumns forward from it.
        /// </summary>
        private ManufacturingSettings settings = new ManufacturingSettings();
        private readonly DispatcherTimer columnsizer = new DispatcherTimer();

        /// <summary>
        /// Appends the column at the right-hand end: its grid column is the current count, and its
        /// star width shares the space equally with the others. Every column after the first gets a
        /// 2-pixel left margin as a gap, and each column gets the same Data object.
        /// </summary>
        private void AddColumn<TColumn>(string title, Guid category, TColumn column)
            where TColumn : FrameworkElement, IManufacturingPanelColumn
        {
            column.Margin = new Thickness(_columns.Any() ? 2 : 0, 0, 0, 0);
            column.Title = title;
            column.Data = Data;
            column.Category = category;
            column.SetValue(Grid.ColumnProperty, _columns.Count);
            column.OnCollapsed += Column_OnCollapsed;
            Columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Columns.Children.Add(column);

            _columns.Add(column);
        }


        /// <summary>
        /// In the JobPanel view, job columns are created whose job selection drives the Job combo.
        /// Otherwise packet columns are created, compact in the Compact view, and any change they
        /// report triggers a full Refresh.
        /// </summary>
        private void CreateColumn(string title, Guid category)
        {
            if (ViewType == ManufacturingViewType.JobPanel)
            {
                var column = new ManufacturingPanelJobColumn();
                column.OnSelectJob += Column_OnSelectJob;
                AddColumn(title, category, column);
            }
            else
            {
                var column = new ManufacturingPanelColumn();
                column.CompactView = ViewType == ManufacturingViewType.Compact;
                column.OnChanged += Column_OnChanged;
                AddColumn(title, category, column);
            }
        }

        /// <summary>
        /// Setting the value raises Job_SelectionChanged. In the JobPanel view with a specific job,
        /// that handler switches View to its first entry, so picking a job leaves the job board and
        /// shows that job's packets.
        /// </summary>
        private void Column_OnSelectJob(Guid jobID)
        {
            Job.SelectedValue = jobID;
        }

        /// <summary>
        /// The sender must be one of _columns, because its index selects the matching
        /// ColumnDefinition. A collapsed column shrinks to its content (Auto), and an expanded one
        /// goes back to an equal star share.
        /// </summary>
        private void Column_OnCollapsed(object sender, bool collapsed)
        {
            int columnIndex = _columns.IndexOf((IManufacturingPanelColumn)sender);
            Columns.ColumnDefinitions[columnIndex].Width = collapsed
                ? new GridLength(0, GridUnitType.Auto)
                : new GridLength(1, GridUnitType.Star);
        }

        /// <summary>
        /// Reloads everything, including rebuilding the columns, not just the packets.
        /// </summary>
        private void Column_OnChanged(object sender, EventArgs e)
        {
            Refresh();
        }


        /// <summary>
        /// Rebuilds every column from scratch. The children, the list and the definitions are
        /// cleared together so the indices used by Column_OnCollapsed stay aligned. Columns follow
        /// the order of Data.Factories, then of Data.Sections within each factory. For example,
        /// with factories A and B and sections A:Cut, B:Weld (hidden) and A:Paint under "All
        /// Sections", the columns are To Be Issued, A:Cut and A:Paint.
        /// </summary>
        private void ReloadFactories()
        {
            columnsizer.IsEnabled = false;
            Columns.Children.Clear();

            _columns.Clear();
            Columns.ColumnDefinitions.Clear();

            // Category Guid.Empty collects packets whose stage has no section.
            CreateColumn("To Be Issued", Guid.Empty);

            foreach (var factory in Data.Factories)
            {
                if (CurrentFactory.Equals(Guid.Empty) || CurrentFactory.Equals(factory.ID))
                {
                    foreach (var section in Data.Sections)
                    {
                        // Sections are matched to the factory by ID, so the nested loop groups the
                        // columns by factory.
                        if (!section.Factory.ID.Equals(factory.ID)) continue;

                        if (!section.Hidden)
                        {
                            CreateColumn(section.Factory.Name + ":" + section.Name, section.ID);
                        }
                    }
                }
            }

            // CoreUtils.FullGuid is the key ReloadPackets gives to completed packets, so this
            // column receives them.
            if (bIncludeCompleted)
            {
                CreateColumn("Completed", CoreUtils.FullGuid);
            }
        }

        /// <summary>
        /// Thumbnail documents for the factory list, loaded in Setup.
        /// </summary>
        private ObmeLor.Core.Document[] FactoryImages = Array.Empty<Document>();

        /// <summary>
        /// Shared with every column through AddColumn, so the lookups loaded in Setup are visible
        /// to all of them.
        /// </summary>
        private readonly ManufacturingPanelData Data = new ();

        #region Refresh
        
        public event DataModelUpdateEvent OnUpdateDataModel;

        public void Heartbeat(TimeSpan time)
        {
        }

        /// <summary>
        /// Runs one QueryMultiple round trip for all lookup data, then a second query for factory
        /// thumbnails. Restoring the controls fires their selection handlers, which only update
        /// fields while IsReady is false.
        /// </summary>
        public void Setup()
        {
            // Settings must be loaded first, because the factory index, sort, view and filters
            // below are restored from them.
            var userConfig = new UserConfiguration<ManufacturingSettings>();
            settings = userConfig.Load();

            {
                // The "All Sections" entry at index 0 carries Guid.Empty, which CurrentFactory
                // treats as all factories.
                var imgs = new ObservableCollection<Tuple<string, ImageSource, Guid>>
                {
                    new Tuple<string, ImageSource, Guid>("All Sections", Lucide.factory, Guid.Empty)
                };

                // Order items are limited to those linked to a packet that is not yet completed.
                var query = Client.QueryMultiple(
                    new KeyedQueryDef<ManufacturingFactory>(Filter.All<ManufacturingFactory>(), 
                        ObmeLor.Core.Columns.None<ManufacturingFactory>()
                            .Add(x => x.ID)
                            .Add(x => x.Name)
                            .Add(x => x.Thumbnail.ID)),
                    new KeyedQueryDef<ManufacturingSection>(Filter.All<ManufacturingSection>(), 
                        ObmeLor.Core.Columns.None<ManufacturingSection>()
                            .Add(x => x.ID)
                            .Add(x => x.Name)
                            .Add(x => x.Hidden)
                            .Add(x => x.Factory.ID)
                            .Add(x => x.Factory.Name)),
                    
                    new KeyedQueryDef<ManufacturingTemplate>(Filter.All<ManufacturingTemplate>(), 
                        ObmeLor.Core.Columns.None<ManufacturingTemplate>()
                            .Add(x => x.ID)
                            .Add(x => x.Code)
                            .Add(x => x.Name)
                            .Add(x => x.Factory.ID)
                            .Add(x => x.Factory.Name)),
                    
                    new KeyedQueryDef<Job>(LookupFactory.DefineFilter<Job>(), 
                        ObmeLor.Core.Columns.None<Job>()
                            .Add(x => x.ID)
                            .Add(x => x.JobNumber)
                            .Add(x => x.Name), 
                        LookupFactory.DefineSort<Job>()),
                    
                    new KeyedQueryDef<JobITP>(LookupFactory.DefineFilter<JobITP>(), 
                        ObmeLor.Core.Columns.None<JobITP>()
                            .Add(x => x.ID)
                            .Add(x => x.Job.ID)
                            .Add(x => x.Code)
                            .Add(x => x.Description)),
                    
                    new KeyedQueryDef<PurchaseOrderItem>(CoreUtils.LinkValid(Filter<PurchaseOrderItem>.Where(x => x.Packet), Guid.Empty).And(x => x.Packet.Completed).IsEqualTo(DateTime.MinValue),
                        ObmeLor.Core.Columns.None<PurchaseOrderItem>()
                            .Add(x => x.ID)
                            .Add(x => x.ReceivedDate)
                            .Add(x => x.Consignment.EstimatedWarehouseArrival)
                            .Add(x => x.DueDate)
                            .Add(x => x.PurchaseOrder.Supplier.Code)
                            .Add(x => x.PurchaseOrder.PONumber)
                            .Add(x => x.Consignment.Number)
                            .Add(x => x.ConsignmentParcel.Description))
                );

                Data.Factories = query.GetArray<ManufacturingFactory>();
                Data.Sections = query.GetArray<ManufacturingSection>();
                Data.Templates = query.GetArray<ManufacturingTemplate>();
                Data.Jobs = query.GetArray<Job>();
                Data.ITPs = query.GetArray<JobITP>();
                Data.Properties = Properties;
                
                // Builds one label per order item as ID, received date and text. For example,
                // supplier ABC, PO 123, not received and consignment C1 with parcel "Box 2" gives
                // "ABC (123) ETA dd MMM yy : C1/Box 2", with the estimated date in that format.
                foreach (var orderitem in query.GetObjects<PurchaseOrderItem>())
                {
                    // The consignment's estimated warehouse arrival is preferred; the item's own
                    // due date is the fallback when that is empty.
                    var due = orderitem.Consignment.EstimatedWarehouseArrival;
                    if (CoreUtils.IsEmpty(due))
                    {
                        due = orderitem.DueDate;
                    }

                    // The parcel description is appended to the consignment number only when it
                    // has text.
                    var consignment = !string.IsNullOrWhiteSpace(orderitem.ConsignmentParcel.Description)
                        ? orderitem.Consignment.Number + "/" + orderitem.ConsignmentParcel.Description
                        : orderitem.Consignment.Number;
                        
                    // Once ReceivedDate is set, the label shows RCVD and the received date instead
                    // of ETA and the due date.
                    var arrivalType = CoreUtils.IsEmpty(orderitem.ReceivedDate) ? "ETA" : "RCVD";
                    Data.OrderItems.Add(new Tuple<Guid, DateTime, string>(orderitem.ID, orderitem.ReceivedDate,
                        $"{orderitem.PurchaseOrder.Supplier.Code} ({orderitem.PurchaseOrder.PONumber}) {arrivalType} {(CoreUtils.IsEmpty(orderitem.ReceivedDate) ? due : orderitem.ReceivedDate):dd MMM yy} {(string.IsNullOrWhiteSpace(consignment) ? "" : ": " + consignment)}"));

                }

                {
                    // Only factories with a valid thumbnail link are looked up; with none, the
                    // document query is skipped entirely.
                    var ids = Data.Factories
                        .Where(x => x.Thumbnail.IsValid())
                        .Select(x => x.Thumbnail.ID).ToArray();

                    FactoryImages = !ids.Any()
                        ? Array.Empty<Document>()
                        : Client.Query(Filter<Document>.Where(x => x.ID).InList(ids.ToArray())).ToArray<Document>();
                }

                // A saved "All Sections" (Guid.Empty) starts at 0; otherwise at 1, the first factory
                // after "All Sections", so a saved factory that is not found still falls back to a
                // factory entry if there is one.
                int iCurrentImage = settings.FactoryID == Guid.Empty ? 0 : 1;
                foreach (var Factory in Data.Factories)
                {
                    // A factory whose name is already listed, including one named "All Sections",
                    // is skipped, so only the first of two same-named factories gets an entry.
                    if (imgs.Any(x => x.Item1.Equals(Factory.Name))) continue;

                    var image = FactoryImages.FirstOrDefault(x =>
                        x.ID.Equals(Factory.Thumbnail.ID))?.Data;

                    // Falls back to the factory icon when there is no matching document or the
                    // image does not load.
                    ImageSource? thumb = ImageUtils.LoadImage(image);
                    thumb ??= Lucide.factory;

                    imgs.Add(new Tuple<string, ImageSource, Guid>(Factory.Name, thumb, Factory.ID));
                    // Points the restored selection at the saved factory's entry.
                    if (settings.FactoryID == Factory.ID)
                    {
                        iCurrentImage = imgs.Count - 1;
                    }
                }

                FactoryListBox.ItemsSource = imgs;
                // Guards against an index past the end. For example, a saved factory with no
                // factories loaded gives index 1 against one item, so "All Sections" is used. This
                // selection sets CurrentFactory through Factories_SelectionChanged.
                FactoryListBox.SelectedIndex = iCurrentImage < imgs.Count ? iCurrentImage : 0;

                // Index 1 restores the due-date sort; ReloadPackets sorts by due date for any
                // index other than 0.
                SortBy.SelectedIndex = settings.SortByDueDate ? 1 : 0;
                // The View combo's item order is assumed to match the ManufacturingViewType
                // values.
                View.SelectedIndex = (int)settings.ViewType;


                // The fields are set before the controls, because assigning IsChecked does not
                // raise the Click handlers that would otherwise copy them.
                bIncludeHeld = settings.IncludeHeld;
                IncludeHeld.IsChecked = bIncludeHeld;
                
                filterOrders = settings.FilterOrders;
                // This also raises FilterOrders_SelectionChanged, which reads the same value back
                // from the index.
                FilterOrders.SelectedIndex = (int) filterOrders;
                
                bIncludeCompleted = settings.IncludeCompleted;
                IncludeCompleted.IsChecked = bIncludeCompleted;

                // Keyed by job ID, with the FullGuid "All Jobs" entry added first and used as the
                // default selection.
                var jobs = new Dictionary<Guid, string>();
                jobs[CoreUtils.FullGuid] = "All Jobs";
                foreach (var job in Data.Jobs)
                {
                    jobs[job.ID] = $"{job.JobNumber}: {job.Name}";
                }

                // JobChanging stops Job_SelectionChanged from querying packets while the job list
                // is seeded. The ITP combo stays disabled until a specific job is chosen.
                JobChanging = true;
                Job.ItemsSource = jobs;
                Job.SelectedValue = CoreUtils.FullGuid;
                SelectedJob = CoreUtils.FullGuid;

                ITP.IsEnabled = false;
                JobChanging = false;
            }
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        /// <summary>
        /// Drives both the packet filter and whether ReloadFactories adds the Completed column.
        /// </summary>
        private bool bIncludeCompleted;
        private bool bIncludeHeld;

        private ManufacturingSettings.FilterOrdersOptions filterOrders;
        
        private ManufacturingViewType ViewType;

        /// <summary>
        /// Non-zero while Job_SelectionChanged refills the ITP combo, so the ITP selection handler
        /// does not reload for each programmatic change.
        /// </summary>
        private int iCombo = 0;
        /// <summary>
        /// True while code sets Job.SelectedValue itself, so the handlers skip reloading.
        /// </summary>
        private bool JobChanging = false;

        /// <summary>
        /// CoreUtils.FullGuid means all jobs; Guid.Empty is stored when the combo has no value.
        /// </summary>
        private Guid SelectedJob;

        /// <summary>
        /// Refills the ITP combo with "All ITPs" plus that job's ITPs, and enables it only for a
        /// specific job. Then, unless the view has to change or a reload is suppressed, packets are
        /// reloaded without rebuilding the columns.
        /// </summary>
        private void Job_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedJob = Job.SelectedValue != null ? (Guid)Job.SelectedValue : Guid.Empty;
            SelectedJob = selectedJob;

            var Itps = new Dictionary<Guid, string>();
            Itps[CoreUtils.FullGuid] = "All ITPs";
            if (SelectedJob == Guid.Empty || SelectedJob == CoreUtils.FullGuid)
            {
                // iCombo is set rather than incremented, so a nested change cannot leave it above
                // zero.
                iCombo = 1;
                ITP.ItemsSource = Itps;
                ITP.SelectedValue = CoreUtils.FullGuid;
                ITP.IsEnabled = false;
                iCombo = 0;
            }
            else
            {
                iCombo = 1;
                foreach (var ITP in Data.ITPs.Where(x => x.Job.ID == SelectedJob))
                {
                    Itps[ITP.ID] = $"{ITP.Code}: {ITP.Description}";
                }

                ITP.ItemsSource = Itps;
                ITP.SelectedValue = CoreUtils.FullGuid;
                ITP.IsEnabled = true;
                iCombo--;
            }

            // Job columns only make sense for all jobs. Choosing one job switches View to its
            // first entry, whose handler refreshes, so no reload is done here.
            if (selectedJob != CoreUtils.FullGuid && ViewType == ManufacturingViewType.JobPanel)
            {
                View.SelectedIndex = 0;
                return;
            }

            if (!JobChanging && iCombo == 0)
            {
                ReloadPackets();
            }
        }

        /// <summary>
        /// Reloads packets only, leaving the columns as they are, and does nothing while the job or
        /// ITP combo is being set by code.
        /// </summary>
        private void Unit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (JobChanging)
                return;

            if (iCombo > 0) return;
            ReloadPackets();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Maps a quality status to its upper-case label; any other value gives a single space.
        /// </summary>
        private string GetQualityStatus(QualityStatus status)
        {
            switch (status)
            {
                case QualityStatus.Passed:
                    return "PASSED";
                case QualityStatus.Skipped:
                    return "SKIPPED";
                case QualityStatus.Issues:
                    return "ISSUES";
                case QualityStatus.Failed:
                    return "FAILED";
                default:
                    return " ";
            }
        }

        /// <summary>
        /// Last packet query result, null until the first ReloadPackets. Export_Click reads its
        /// column names as default export fields.
        /// </summary>
        private CoreTable packets = null;

        /// <summary>
        /// Sort index 0 orders by setout number; otherwise by due date, then higher priority first,
        /// then setout number. Packets are grouped by section, except that any completed packet
        /// goes to the FullGuid group whatever its stage. For example, a completed packet in
        /// section S1 appears under Completed, not S1. Groups with no matching column, such as
        /// hidden sections, are not shown.
        /// </summary>
        private void ReloadPackets()
        {
            Filter<ManufacturingPacket> filter = GenerateFilter();

            Columns<ManufacturingPacket> columns = GenerateColumns();

            using (var profile = new Profiler(false, "ReloadPackets"))
            {
                packets = new Client<ManufacturingPacket>().Query(
                    filter,
                    columns,
                    SortBy.SelectedIndex == 0
                        ? new SortOrder<ManufacturingPacket>(i => i.Setout.Number)
                        : new SortOrder<ManufacturingPacket>(i => i.DueDate)
                            .ThenBy(i => i.Priority, SortDirection.Descending)
                            .ThenBy(i => i.Setout.Number)
                );

                Logger.Send(LogType.Information, ClientFactory.UserID, $"Retrieved {packets.Rows.Count} packets in {profile.Restart()}ms");

                var groups = packets.ToObjects<ManufacturingPacket>().GroupBy(x => !CoreUtils.IsEmpty(x.Completed) ? CoreUtils.FullGuid : x.Stage.SectionID)
                    .ToDictionary(x => x.Key, x => x);
                
                Logger.Send(LogType.Information, ClientFactory.UserID, $"Processed Kanbans in {profile.Restart()}ms");
                
                foreach (var column in _columns)
                {
                    // Columns with no packets in this result are cleared with an empty sequence
                    // rather than keeping old packets.
                    var packet = groups.GetValueOrDefault(column.Category) ?? Enumerable.Empty<ManufacturingPacket>();
                    
                    column.SetPackets(packet);
                }

                Logger.Send(LogType.Information, ClientFactory.UserID, $"Loaded Columns in {profile.Restart()}ms");
            }
        }

        /// <summary>
        /// The base filter keeps packets that are not archived and have an Approved value. Each
        /// option then adds a further condition, and the section and factory conditions are
        /// appended last.
        /// </summary>
        private Filter<ManufacturingPacket> GenerateFilter()
        {
            var filter = Filter<ManufacturingPacket>.Where(x => x.Archived).IsEqualTo(DateTime.MinValue)
                .And(x => x.Approved).IsNotEqualTo(null);
            
            if (!bIncludeCompleted)
            {
                filter = filter.And(x => x.Completed).IsEqualTo(DateTime.MinValue);
            }
            
            if (!bIncludeHeld)
            {
                filter = filter.And(x => x.OnHold).IsEqualTo(false);
            }
            
            switch (filterOrders)
            {
                // Keeps only packets linked to an order item whose ReceivedDate is still empty.
                case ManufacturingSettings.FilterOrdersOptions.OnlyOrdersReceived:
                {
                    var orderFilter = CoreUtils.LinkValid(Filter<ManufacturingPacket>.Where(x => x.OrderItem), Guid.Empty)
                        .And(x => x.OrderItem.ReceivedDate).IsEqualTo(DateTime.MinValue);
                    filter = filter.And(orderFilter);
                    break;
                }
                // Keeps packets with no order item link, or whose order item has a ReceivedDate.
                // Any other option adds no order condition.
                case ManufacturingSettings.FilterOrdersOptions.OnlyOrderAssets:
                {
                    var orderFilter = CoreUtils.NotLinkValid(Filter<ManufacturingPacket>.Where(x => x.OrderItem), Guid.Empty)
                        .Or(x => x.OrderItem.ReceivedDate).IsNotEqualTo(DateTime.MinValue);
                    filter = filter.And(orderFilter);
                    break;
                }
            }

            bool job = false;
            // if an ITP was selected, filter on that (a job must also have been selected)
            if (ITP.SelectedValue != null && !ITP.SelectedValue.Equals(CoreUtils.FullGuid))
            {
                filter = filter.And(x => x.ITP.ID).IsEqualTo((Guid)ITP.SelectedValue);
                job = true;
            }

            // The job filter is applied only when no specific ITP is chosen, since an ITP already
            // belongs to one job.
            if (!job && Job.SelectedValue != null && !Job.SelectedValue.Equals(CoreUtils.FullGuid))
            {
                filter = filter.And(x => x.Setout.Job.ID).IsEqualTo((Guid)Job.SelectedValue);
            }

            // Hidden sections are included here, so their packets are queried even though they
            // have no column.
            var sectionIDs = Data.Sections.Where(x => CurrentFactory.Equals(Guid.Empty) || x.Factory.ID.Equals(CurrentFactory))
                .Select(x => x.ID)
                .ToList();

            // Also keeps packets whose stage section is Guid.Empty, which feed the To Be Issued
            // column.
            var sectionFilter = Filter<ManufacturingPacket>
                .Where(x => x.Stage.SectionID)
                .IsEqualTo(Guid.Empty)
                .Or(x => x.Stage.SectionID)
                .InList(sectionIDs.ToArray());


            filter.Ands.Add(sectionFilter);
            // For a specific factory, a packet must also either use a template from that factory
            // or have a stage link. For example, an unissued packet whose template belongs to
            // another factory passes the section condition but is dropped here, so it does not
            // appear under To Be Issued.
            if (CurrentFactory != Guid.Empty)
            {
                var completedFilter = CoreUtils.LinkValid(Filter<ManufacturingPacket>
                        .Where(x => x.ManufacturingTemplate.Factory.ID)
                        .IsEqualTo(CurrentFactory)
                        .Or(x => x.Stage), Guid.Empty);
                filter.Ands.Add(completedFilter);
            }

            // text search
            if (!string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                // Matches the search text against job, setout, ITP, packet and template fields.
                filter = filter.TextSearch(SearchBox.Text, x => x.Setout.Job.JobNumber,
                    x => x.Setout.Job.Name,
                    x => x.Setout.Number,
                    x => x.Setout.Description,
                    x => x.Setout.Location,
                    x => x.ITP.Code,
                    x => x.ITP.Description,
                    x => x.Title,
                    x => x.Serial,
                    x => x.Location,
                    x => x.WaterMark,
                    x => x.ManufacturingTemplate.Code);
            }

            return filter;
        }

        /// <summary>
        /// Fixed field set for the board. Export_Click uses these names as default export fields
        /// when none are saved.
        /// </summary>
        private static Columns<ManufacturingPacket> GenerateColumns()
        {
            var columns = ObmeLor.Core.Columns.None<ManufacturingPacket>();
            columns.Add(x => x.ID);
            columns.Add(x => x.Approved);
            columns.Add(x => x.OnHold);
            columns.Add(x => x.Problem.Notes);
            columns.Add(x => x.Problem.Resolved);
            columns.Add(x => x.Problem.AssignedTo.ID);
            columns.Add(x => x.Priority);
            columns.Add(x => x.Distributed);
            columns.Add(x => x.BarcodeQty);
            columns.Add(x => x.Quantity);
            columns.Add(x => x.Title);
            columns.Add(x => x.Serial);
            columns.Add(x => x.WaterMark);
            columns.Add(x => x.EstimatedDate);
            columns.Add(x => x.Created);
            columns.Add(x => x.DueDate);
            columns.Add(x => x.Location);
            columns.Add(x => x.BarcodePrinted);
            columns.Add(x => x.Completed);
            columns.Add(x => x.Issued);
            columns.Add(x => x.Group);

            columns.Add(x => x.Setout.ID);
            columns.Add(x => x.Setout.Number);
            columns.Add(x => x.Setout.Description);
            columns.Add(x => x.Setout.Location);
            columns.Add(x => x.Setout.Job.ID);
            columns.Add(x => x.Setout.Group.ID);
            columns.Add(x => x.Setout.Group.Name);
            columns.Add(x => x.Setout.Group.Job.JobNumber);
            columns.Add(x => x.Setout.Group.OptimizationDocument.ID);
            
            columns.Add(x => x.OrderItem.ID);

            columns.Add(x => x.ManufacturingTemplate.ID);
            columns.Add(x => x.ITP.ID);
            columns.Add(x => x.Stage.ID);
            columns.Add(x => x.Stage.SectionID);
            columns.Add(x => x.Stage.Station);
            columns.Add(x => x.Stage.Time);
            columns.Add(x => x.Stage.PercentageComplete);
            columns.Add(x => x.Stage.Deleted);
            return columns;
        }

        #endregion

        #region Controls


        /// <summary>
        /// Builds a fresh settings object from the current fields and keeps the saved
        /// ExportColumns. It then replaces settings, so later exports see what was saved.
        /// </summary>
        private void SaveSettings()
        {
            // Save options!
            var userConfig = new UserConfiguration<ManufacturingSettings>();

            var options = new ManufacturingSettings
            {
                FactoryID = CurrentFactory,
                SortByDueDate = SortByDueDate,
                ViewType = ViewType,
                IncludeHeld = bIncludeHeld,
                FilterOrders = filterOrders,
                IncludeCompleted = bIncludeCompleted,
                ExportColumns = settings.ExportColumns
            };

            userConfig.Save(options);
            settings = options;
        }
        
        /// <summary>
        /// Deselection-only events are ignored. A new factory changes which section columns exist,
        /// so Refresh rebuilds the columns, not just the packets.
        /// </summary>
        private void Factories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;
            if (!(e.AddedItems[0] is Tuple<string, ImageSource, Guid> item)) return;

            CurrentFactory = item.Item3;
            if (IsReady)
                SaveSettings();
            if (IsReady)
                Refresh();

        }

        private void SortBy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;
            if (!(e.AddedItems[0] is ComboBoxItem item)) return;

            // Only an item whose content is exactly "Due Date" sets the flag.
            SortByDueDate = item.Content.Equals("Due Date");
            if (IsReady)
                SaveSettings();
            if (IsReady)
                Refresh();
        }

        /// <summary>
        /// The view index is cast straight to ManufacturingViewType. Entering the JobPanel view
        /// with a specific job resets the job to all jobs. JobChanging stops that change from
        /// reloading, because Refresh rebuilds the columns as job columns straight after.
        /// </summary>
        private void View_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;

            if (!(e.AddedItems[0] is ComboBoxItem)) return;

            ViewType = (ManufacturingViewType)View.SelectedIndex;

            if (IsReady) SaveSettings();
            if (ViewType == ManufacturingViewType.JobPanel && SelectedJob != CoreUtils.FullGuid)
            {
                SelectedJob = CoreUtils.FullGuid;
                JobChanging = true;
                Job.SelectedValue = SelectedJob;
                JobChanging = false;
            }

            if (IsReady) Refresh();
        }

        /// <summary>
        /// Refreshes on Enter, or on any key that leaves the box empty or only whitespace, so
        /// clearing the search restores the full board.
        /// </summary>
        private void SearchBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SearchBox.Text) || e.Key == Key.Enter)
            {
                Refresh();
            }
        }


        #endregion

        #region Menu Items

        /// <summary>
        /// Adds the standard manufacturing setup actions plus a "Template Groups" action that opens
        /// a modal master list of template groups.
        /// </summary>
        public void CreateToolbarButtons(IPanelHost host)
        {
            ManufacturingSetupActions.Standard(host);
            host.CreateSetupAction(new PanelAction()
            {
                Caption = "Template Groups",
                ImageSource = Lucide.pencil_ruler,
                OnExecute = action =>
                {
                    var dlg = new MasterList(typeof(ManufacturingTemplateGroup));
                    dlg.ShowDialog();
                },
            });
        }

        /// <summary>
        /// The same pattern applies to the checkbox and order-filter handlers: store the value,
        /// then save and rebuild only once IsReady is set.
        /// </summary>
        private void IncludeCompleted_Click(object sender, RoutedEventArgs e)
        {
            bIncludeCompleted = IncludeCompleted.IsChecked.GetValueOrDefault();
            if (IsReady)
            {
                SaveSettings();
                Refresh();
            }
        }

        private void IncludeHeld_Click(object sender, RoutedEventArgs e)
        {
            bIncludeHeld = IncludeHeld.IsChecked.GetValueOrDefault();
            if (IsReady)
            {
                SaveSettings();
                Refresh();
            }
        }

        private void FilterOrders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0) return;

            if (!(e.AddedItems[0] is ComboBoxItem)) return;

            // The combo's item order is assumed to match FilterOrdersOptions.
            filterOrders = (ManufacturingSettings.FilterOrdersOptions)FilterOrders.SelectedIndex;

            if (IsReady)
            {
                SaveSettings();
                Refresh();
            }
        }

        /// <summary>
        /// The dialog starts from the saved comma-separated fields, or from the columns of the last
        /// packet query when none are saved. The chosen fields are saved back before exporting. The
        /// export re-queries with the current filter but only the chosen fields, and uses the
        /// default lookup sort rather than the board's sort.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            IEnumerable<string> defaults = string.IsNullOrWhiteSpace(settings.ExportColumns)
                ? Array.Empty<string>()
                : settings.ExportColumns.Split(',');

            if (!defaults.Any())
            {
                defaults = packets.Columns.Select(x => x.ColumnName);
            }

            var form = new DynamicExportForm(typeof(ManufacturingPacket), defaults);
            if (!form.ShowDialog().GetValueOrDefault()) return;

            settings.ExportColumns = string.Join(",", form.Fields);
            new UserConfiguration<ManufacturingSettings>().Save(settings);

            var data = new Client<ManufacturingPacket>().Query(GenerateFilter(),
                ObmeLor.Core.Columns.None<ManufacturingPacket>().Add(form.Fields),
                LookupFactory.DefineSort<ManufacturingPacket>());
            
            ExcelExporter.DoExport<ManufacturingPacket>(data, $"Manufacturing {DateTime.Today:dd-MMM-yy}");
        }

        #endregion

        public string SectionName => "Manufacturing Packets";
        
        /// <summary>
        /// Packet IDs are gathered column by column into one ID-list filter. With Selection.None
        /// the list is empty.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            var packets = new List<Guid>();
            foreach (var column in _columns)
            {
                // None yields no IDs, Selected takes each column's selected packets, and any
                // other value takes every packet shown.
                var columnpackets = selection == Selection.None ? Enumerable.Empty<ManufacturingPacket>()
                    : selection == Selection.Selected ? column.GetSelectedPackets() : column.GetPackets();
                packets.AddRange(columnpackets.Select(r => r.ID));
            }
            return new ManufacturingPacketDataModel(Filter<ManufacturingPacket>.Where(x => x.ID).InList(packets.ToArray()));
        }

        /// <summary>
        /// Shows the wait cursor through the dispatcher, rebuilds the columns, then reloads the
        /// packets, logging how long each step took. The columns must exist before ReloadPackets,
        /// because packets are handed only to the columns in _columns.
        /// </summary>
        public void Refresh()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            });
            
            var timer = DateTime.Now;
            ReloadFactories();
            var duration = DateTime.Now - timer;
            Logger.Send(LogType.Information, ClientFactory.UserID, $"Refreshed Factories in {duration.TotalMilliseconds}ms");

            timer = DateTime.Now;
            ReloadPackets();
            duration = DateTime.Now - timer;
            Logger.Send(LogType.Information, ClientFactory.UserID, $"Refreshed Packets in {duration.TotalMilliseconds}ms");

            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = null;
            });
        }
    }
}
