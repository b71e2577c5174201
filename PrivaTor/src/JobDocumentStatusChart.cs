/*
 * Shows a pie chart of milestone counts for one chosen job, grouped by milestone type and by a
 * simplified status. Setup loads the job list and the milestone types, gives each type a palette
 * colour, and then builds the header combo boxes from Properties. Each header change writes its
 * value back into Properties and calls Refresh. Refresh queries the job's milestones through the
 * status and milestone filters, groups them and binds the groups to Pie and Legend, or shows a
 * message in their place. Properties must be assigned before Setup, and Refresh relies on the
 * dictionaries that Setup fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Syncfusion.Data.Extensions;
using Syncfusion.UI.Xaml.Charts;
using Syncfusion.Windows.Tools.Controls;
using Selnoto.Classes;
using PrivaTor.WidgetGroups;

namespace PrivaTor
{
    public partial class JobDocumentStatusChart : UserControl, IDashboardWidget<Projects, JobDocumentStatusChartProperties>,IRequiresCanView<JobDocumentSetMileStone>, IHeaderDashboard
    {
        #region Properties

        /// <summary>
        /// Base colour for each milestone type ID, filled in Setup; Refresh shades it per status
        /// for the pie slices and uses it unshaded for the legend.
        /// </summary>
        private Dictionary<Guid, Color> MileStoneColours { get; set; }

        /// <summary>
        /// Every milestone type keyed by ID; any chart group whose type ID is not found here is
        /// left out of the chart.
        /// </summary>
        private Dictionary<Guid, JobDocumentSetMileStoneType> MilestoneTypes { get; set; }
        /// <summary>
        /// Job ID and display text pairs for JobBox, with a Guid.Empty placeholder entry at index
        /// 0.
        /// </summary>
        private List<KeyValuePair<Guid, string>> JobLookups { get; set; }

        #endregion

        public JobDocumentStatusChartProperties Properties { get; set; }

        public event LoadSettings<JobDocumentStatusChartProperties> LoadSettings;
        public event SaveSettings<JobDocumentStatusChartProperties> SaveSettings;


        #region UI

        private ComboBox JobBox;
        private ComboBox ItemTypeBox;
        private ComboBoxAdv MilestoneBox;
        private ComboBoxAdv StatusTypeBox;
        
        public DashboardHeader Header { get; } = new();

        /// <summary>
        /// Needs JobLookups, MilestoneTypes and Properties to be set already, so it runs only at
        /// the end of Setup.
        /// </summary>
        private void SetupHeader()
        {
            JobBox = new ComboBox(){ Margin = new Thickness(5, 0, 0, 0) };
            JobBox.ItemsSource = JobLookups;
            JobBox.SelectedValuePath = "Key";
            JobBox.DisplayMemberPath = "Value";
            // The stored selection is applied before the handler is attached, so filling in the
            // initial values does not call Refresh.
            JobBox.SelectedValue = Properties.JobID;
            JobBox.SelectionChanged += JobBox_SelectionChanged;

            ItemTypeBox = new ComboBox(){ Margin = new Thickness(5, 0, 0, 0) };
            ItemTypeBox.ItemsSource = Enum.GetValues<ItemType>();
            ItemTypeBox.SelectedValue = Properties.ItemType;
            ItemTypeBox.SelectionChanged += ItemTypeBox_SelectionChanged;
            
            MilestoneBox = new ComboBoxAdv() { VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, IsEditable = false, AllowMultiSelect = true, Width = 150, DefaultText = "Select Milestones", Margin = new Thickness(5, 0, 0, 0) };
            var statusItems = MilestoneTypes.ToDictionary(x => x.Key, x => $"{x.Value.Code}: {x.Value.Description}");
            MilestoneBox.ItemsSource = statusItems;
            MilestoneBox.SelectedValuePath = "Key";
            MilestoneBox.DisplayMemberPath = "Value";
            // Maps the stored milestone IDs back to the same key/value entries the box shows;
            // FirstOrDefault yields a default pair with an empty key when an ID is not among the
            // loaded types.
            MilestoneBox.SelectedItems = Properties.MileStones.Select(x => statusItems.FirstOrDefault(y => x == y.Key)).ToObservableCollection();
            MilestoneBox.SelectionChanged += MileStoneBox_SelectionChanged;

            StatusTypeBox = new ComboBoxAdv() { VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, IsEditable = false, AllowMultiSelect = true, Width = 150, DefaultText = "Select Status", Margin = new Thickness(5,0,0,0) };
            StatusTypeBox.ItemsSource = Enum.GetValues<StatusType>();
            // GetStatusTypes also fills Properties.StatusTypes with every status when it is null,
            // so a fresh widget starts with all statuses selected.
            StatusTypeBox.SelectedItems = GetStatusTypes().ToObservableCollection();
            StatusTypeBox.SelectionChanged += StatusTypeBox_SelectionChanged;
            
            Header
                .BeginUpdate()
                .Add(JobBox)
                .Add(ItemTypeBox)
                .Add(StatusTypeBox)
                .Add(MilestoneBox)
                .EndUpdate();

        }

        

        public JobDocumentStatusChart()
        {
            InitializeComponent();
        }

        #endregion

        #region Setup

        public void Setup()
        {
           // Queries all jobs using the lookup column set and turns each row into its ID paired
           // with the formatted lookup text.
           JobLookups = new Client<Job>().Query(null, LookupFactory.DefineColumns<Job>())
                .Rows.Select(x=> new KeyValuePair<Guid, string>(x.Get<Guid>("ID"), LookupFactory.FormatLookup<Job>(x.ToDictionary("ID"), [])))
                .ToList();
            // Refresh treats Guid.Empty as no job chosen and shows a prompt instead of querying.
            JobLookups.Insert(0, new KeyValuePair<Guid, string>(Guid.Empty, "Select Job"));

            // Only solid brushes give a colour; any other brush is dropped from the palette.
            var pallete = new ChartColorModel().GetMetroBrushes().Select(x => (x as SolidColorBrush)?.Color).Where(x => x.HasValue).Select(x => x.Value).ToList();
            MilestoneTypes = new Client<JobDocumentSetMileStoneType>().Query(null, Columns.None<JobDocumentSetMileStoneType>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Description))
                .ToObjects<JobDocumentSetMileStoneType>()
                .ToDictionary(x => x.ID, x => x);

            var i = 0;
            // Colours are handed out in dictionary order and wrap around the palette; with 10
            // palette colours, the twelfth type gets index 11 % 10 = 1, the same colour as the
            // second type.
            MileStoneColours = MilestoneTypes.ToDictionary(x => x.Key, _ => pallete[i++ % pallete.Count]);
            
            SetupHeader();
        }
        #endregion
        #region Events
        
        private void MileStoneBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty selection leaves MileStones empty, which GetMileStoneFilter treats as no
            // milestone filter.
            Properties.MileStones = MilestoneBox.SelectedItems.Cast<KeyValuePair<Guid, string>>().Select(x => x.Key).ToArray();
            Refresh();
        }

        private void JobBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Properties.JobID = (Guid)JobBox.SelectedValue;
            Refresh();
        }

        private void ItemTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Properties.ItemType = (ItemType)ItemTypeBox.SelectedValue;
            Refresh();
        }

        private void StatusTypeBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Sorting keeps the array in enum order, which is the order the shades in Refresh
            // follow.
            Properties.StatusTypes = StatusTypeBox.SelectedItems
                .Cast<StatusType>()
                .OrderBy(x => x)
                .ToArray();
            Refresh();
        }
        #endregion

        public void Refresh()
        {
            // Without a job the query is skipped entirely.
            if (Properties.JobID == Guid.Empty)
            {
                ClearView("Please select a Job");   
                return;
            }
            
            var statusFilter = GetStatusFilter();
            var msFilter = GetMileStoneFilter();


            var columns = Columns.None<JobDocumentSetMileStone>()
                .Add(x => x.ID)
                .Add(x => x.Type.ID)
                .Add(x => x.Status);
            // Attachments is fetched only in Documents mode, because only then is it summed into
            // the slice counts.
            if (Properties.ItemType == ItemType.Documents)
                columns.Add(x => x.Attachments);
            
            var data = new Client<JobDocumentSetMileStone>().Query(
                Filter<JobDocumentSetMileStone>.Where(x => x.DocumentSet.Job.ID).IsEqualTo(Properties.JobID)
                    .And(statusFilter)
                    .And(msFilter),
                columns);

            if (!data.Rows.Any())
            {
                ClearView("No Data");   
                return;
            }
            
            // Raw statuses are collapsed by ConvertStatus before grouping, so Rejected and Failed
            // rows of one type share a single slice; groups are ordered by type ID, then by
            // StatusType order.
            var items = data.ToObjects<JobDocumentSetMileStone>()
                .GroupBy(x => new
                {
                    ID = x.Type.ID,
                    Status = ConvertStatus(x.Status),
                })
                .OrderBy(x => x.Key.ID)
                .ThenBy(x => x.Key.Status)
                .ToList();

            // An empty selection means no status filter, so every status needs a shade.
            var statusTypes = GetStatusTypes();
            if (statusTypes.Length == 0)
                statusTypes = Enum.GetValues<StatusType>();
            // Each status gets -0.5 + (n/count)*0.5 by its 1-based position n; with all four that
            // gives Failed -0.375, Incomplete -0.25, Submitted -0.125, Approved 0.
            var i = 0f;
                var statusShades = statusTypes
                .ToDictionary(x=>x, _ => -0.5f + ((++i)/statusTypes.Length)*0.5f);
            
            var models = items
                .Select(x =>
                {
                    // Groups whose type or colour is missing turn into null and are removed by the
                    // Where below.
                    if (!MilestoneTypes.TryGetValue(x.Key.ID, out var type))
                        return null;
                    if (!MileStoneColours.TryGetValue(x.Key.ID, out var colour))
                        return null;
                    return new JobDocumentItemViewModel
                    {
                        Group = $"{type.Code} : {x.Key.Status}",
                        Count = Properties.ItemType == ItemType.Documents ? x.Sum(c => c.Attachments) : x.Count(),
                        MileStoneCode = type.Code,
                        Status = x.Key.Status,
                        Colour = new SolidColorBrush(ImageUtils.AdjustBrightness(colour, statusShades[x.Key.Status]))
                    };
                })
                .Where(x => x != null)
                .Select(x => x!)
                .ToList();
            // The legend lists every milestone type with its unshaded colour, including types that
            // have no slice in this chart.
            Legend.ItemsSource = MilestoneTypes.Select(x =>
            {
                var color = MileStoneColours[x.Key];
                return new
                {
                    Key = x.Value.Code,
                    Value = new SolidColorBrush(color)
                };
            })
            .ToList();
                
            
            Pie.ItemsSource = models;
            ShowView();
        }


        #region Conversion

        /// <summary>
        /// Declaration order matters: sorting in the status handler and the shade positions in
        /// Refresh both follow it.
        /// </summary>
        public enum StatusType
        {           
            Failed,
            Incomplete,
            Submitted,
            Approved
        }

        public enum ItemType
        {
            Sets,
            Documents,
        }
        
        /// <summary>
        /// Reduces the milestone statuses to four chart categories; any status not listed, such as
        /// OnHold, falls through to Incomplete.
        /// </summary>
        private StatusType ConvertStatus(JobDocumentSetMileStoneStatus status)
        {
            switch (status)
            {
                case JobDocumentSetMileStoneStatus.Approved:
                    return StatusType.Approved;
                case JobDocumentSetMileStoneStatus.Submitted:
                    return StatusType.Submitted;
                case JobDocumentSetMileStoneStatus.Rejected:
                case JobDocumentSetMileStoneStatus.Failed:
                    return StatusType.Failed;
                case JobDocumentSetMileStoneStatus.Incomplete:
                case JobDocumentSetMileStoneStatus.NeedsRevision:
                case JobDocumentSetMileStoneStatus.Assigned:
                case JobDocumentSetMileStoneStatus.InProgress:
                default:
                    return StatusType.Incomplete;
            }
            
        }
        #endregion

        #region Properties Handling
        /// <summary>
        /// Lazily sets Properties.StatusTypes to all statuses in enum order the first time it is
        /// null, and returns the stored array after that.
        /// </summary>
        private StatusType[] GetStatusTypes()
        {
            return Properties.StatusTypes ??=  Enum.GetValues<StatusType>().OrderBy(x=>x).ToArray();
        }

        #endregion

        #region Charting
        /// <summary>
        /// Collapses the chart row and lets the message label fill the space; ShowView reverses
        /// this.
        /// </summary>
        private void ClearView(string message = "No Data")
        {
            NoDataLabel.Content = message;
            Pie.Visibility = Visibility.Hidden;
            ChartRow.Height = new GridLength(0);
            LabelRow.Height = new GridLength(1, GridUnitType.Star);
        }

        private void ShowView()
        {
            Pie.Visibility = Visibility.Visible;
            ChartRow.Height = new GridLength(1, GridUnitType.Star);
            LabelRow.Height = new GridLength(0);
        }

        #endregion

        #region Filters

        /// <summary>
        /// Expands the selected chart categories into raw milestone statuses, mirroring
        /// ConvertStatus, and ORs them together; an empty selection matches every row.
        /// </summary>
        private Filter<JobDocumentSetMileStone> GetStatusFilter()
        {
            var statusTypes = GetStatusTypes();
            if (statusTypes.Length == 0) return new Filter<JobDocumentSetMileStone>().All();

            var statusList = new List<JobDocumentSetMileStoneStatus>();
            
            if (statusTypes.Contains(StatusType.Incomplete))
            {
                statusList.Add(JobDocumentSetMileStoneStatus.Assigned);
                statusList.Add(JobDocumentSetMileStoneStatus.InProgress);
                statusList.Add(JobDocumentSetMileStoneStatus.NeedsRevision);
                statusList.Add(JobDocumentSetMileStoneStatus.OnHold);
                statusList.Add(JobDocumentSetMileStoneStatus.Incomplete);
            }
            if (statusTypes.Contains(StatusType.Approved))
            {
                statusList.Add(JobDocumentSetMileStoneStatus.Approved);
            }
            if (statusTypes.Contains(StatusType.Submitted))
            {
                statusList.Add(JobDocumentSetMileStoneStatus.Submitted);
            }
            if (statusTypes.Contains(StatusType.Failed))
            {
                statusList.Add(JobDocumentSetMileStoneStatus.Rejected);
                statusList.Add(JobDocumentSetMileStoneStatus.Failed);
            }

            if (statusList.Count == 0) return new Filter<JobDocumentSetMileStone>().None();
            
            // Each further status is ORed onto this filter; for Approved and Submitted the filter
            // is Status = Approved OR Status = Submitted.
            var filter = Filter<JobDocumentSetMileStone>.Where(x => x.Status).IsEqualTo(statusList[0]);
            for (var i = 1; i < statusList.Count; i++)
                filter.Or(x => x.Status).IsEqualTo(statusList[i]);

            return filter;
        }

        private Filter<JobDocumentSetMileStone> GetMileStoneFilter()
        {
            // With no milestones selected, every milestone type is included.
            if (Properties.MileStones.Length == 0) return new Filter<JobDocumentSetMileStone>().All();
            return Filter<JobDocumentSetMileStone>.Where(x => x.Type.ID).InList(Properties.MileStones);
        }
        #endregion
        /// <summary>
        /// The widget holds nothing that needs releasing, so shutdown does no work and leaves the
        /// cancel argument untouched.
        /// </summary>
        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
        }
    }
}
